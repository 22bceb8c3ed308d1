/*
 * Looks up localised strings in embedded .resources by resource ID, in the thread's current
 * culture. An ID is either a bare key, looked up in the translator's default resources, or
 * "Key,Namespace,BaseName", looked up in the resources named Namespace.BaseName, found in a loaded
 * assembly that embeds them or else in the assembly named Namespace (for example
 * "VerifyFiles_FileNotFound,Talrelor.Deployment.Resources,Resources" reads
 * Talrelor.Deployment.Resources.Resources in Talrelor.Deployment.Resources.dll). The culture is
 * switched for the whole thread with SetCulture.
 */
namespace Talrelor.Lib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Threading;

    /// <summary>
    /// Resource string translator with thread-wide culture switching.
    /// </summary>
    public class Translator
    {
        /// <summary>
        /// Resources used for bare keys when no other default is given: this library's own.
        /// </summary>
        private const string LibNamespace = "Talrelor.Lib.Resources";
        private const string DefaultBaseName = "Resources";

        /// <summary>
        /// One ResourceManager per full base name, shared by all translators.
        /// </summary>
        private static readonly Dictionary<string, ResourceManager> managers = new Dictionary<string, ResourceManager>();

        private readonly string rootResID;
        private readonly string defaultNamespace;
        private readonly string defaultBaseName;

        /// <summary>
        /// A translator whose bare keys are looked up in Talrelor.Lib's resources.
        /// </summary>
        public Translator()
            : this(null, LibNamespace)
        {
        }

        /// <summary>
        /// A translator rooted at a resource ID. A "Key,Namespace,BaseName" ID makes Key the
        /// root and Namespace.BaseName the default resources for bare keys.
        /// </summary>
        public Translator(string resID)
            : this(resID, LibNamespace)
        {
        }

        /// <summary>
        /// A translator rooted at a resource ID whose bare keys are looked up in the resources
        /// resourceNamespace.Resources, unless the root ID names its own resources.
        /// </summary>
        public Translator(string resID, string resourceNamespace)
        {
            defaultNamespace = resourceNamespace;
            defaultBaseName = DefaultBaseName;
            rootResID = resID;

            string[] parts = resID == null ? new string[0] : resID.Split(',');
            if (parts.Length == 3)
            {
                rootResID = parts[0].Trim();
                defaultNamespace = parts[1].Trim();
                defaultBaseName = parts[2].Trim();
            }
        }

        /// <summary>
        /// The root resource key, without namespace or base name.
        /// </summary>
        public string RootResID
        {
            get { return rootResID; }
        }

        /// <summary>
        /// Name of the culture lookups and formatting currently use.
        /// </summary>
        public static string CurrentCultureName
        {
            get { return Thread.CurrentThread.CurrentCulture.Name; }
        }

        /// <summary>
        /// Switches the current thread's culture and UI culture.
        /// </summary>
        /// <exception cref="NotSupportedException">The culture name is not known.</exception>
        public static void SetCulture(string cultureName)
        {
            CultureInfo culture;
            try
            {
                culture = new CultureInfo(cultureName);
            }
            catch (CultureNotFoundException ex)
            {
                throw new NotSupportedException("Culture '" + cultureName + "' is not supported", ex);
            }
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Looks up one resource ID with a default translator.
        /// </summary>
        public static string GetOneString(string resID)
        {
            return new Translator().GetString(resID);
        }

        /// <summary>
        /// Returns the string for a resource ID in the current culture, or "{!resID!}" when the
        /// resources hold no such key.
        /// </summary>
        /// <exception cref="MissingManifestResourceException">The resources are not found.</exception>
        public string GetString(string resID)
        {
            string key = resID;
            string ns = defaultNamespace;
            string baseName = defaultBaseName;

            string[] parts = resID.Split(',');
            if (parts.Length == 3)
            {
                key = parts[0].Trim();
                ns = parts[1].Trim();
                baseName = parts[2].Trim();
            }

            string text = GetManager(ns + "." + baseName, ns).GetString(key, Thread.CurrentThread.CurrentCulture);
            return text ?? "{!" + resID + "!}";
        }

        /// <summary>
        /// Finds the ResourceManager for a full base name: in a loaded assembly that embeds
        /// BaseName.resources, or else in the assembly named assemblyName.
        /// </summary>
        private static ResourceManager GetManager(string fullBaseName, string assemblyName)
        {
            lock (managers)
            {
                ResourceManager manager;
                if (managers.TryGetValue(fullBaseName, out manager))
                    return manager;

                Assembly holder = null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!assembly.IsDynamic && assembly.GetManifestResourceInfo(fullBaseName + ".resources") != null)
                    {
                        holder = assembly;
                        break;
                    }
                }
                if (holder == null)
                {
                    try
                    {
                        holder = Assembly.Load(assemblyName);
                    }
                    catch (IOException ex)
                    {
                        throw new MissingManifestResourceException("No assembly holds the resources " + fullBaseName, ex);
                    }
                }

                manager = new ResourceManager(fullBaseName, holder);
                managers.Add(fullBaseName, manager);
                return manager;
            }
        }
    }
}
