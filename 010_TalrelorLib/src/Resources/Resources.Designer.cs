/*
 * Strongly typed access to Resources.resx, in the form Visual Studio's resource generator
 * writes: a ResourceManager over the embedded Talrelor.Lib.Resources.Resources.resources and one
 * property per string the library reads.
 */
namespace Talrelor.Lib.Resources {
    using System;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {

        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources() {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("Talrelor.Lib.Resources.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        internal static CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// Looks up the XML list of culture names and long date patterns (ArrayOfDateFormatPattern).
        /// </summary>
        internal static string I_DateFormats {
            get { return ResourceManager.GetString("I_DateFormats", resourceCulture); }
        }

        /// <summary>
        /// Looks up the XML list of .NET time zone ids and Oracle zone names (ArrayOfTimeZoneName).
        /// </summary>
        internal static string I_TimeZoneNames {
            get { return ResourceManager.GetString("I_TimeZoneNames", resourceCulture); }
        }

        /// <summary>
        /// Looks up the copyright text.
        /// </summary>
        internal static string UNIFI_COPYRIGHT_TEXT {
            get { return ResourceManager.GetString("UNIFI_COPYRIGHT_TEXT", resourceCulture); }
        }
    }
}
