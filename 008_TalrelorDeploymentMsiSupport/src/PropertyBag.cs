/*
 * Persists string key/value pairs to one XML file under the machine-wide common application data
 * folder, so a value written in one custom action can be read back in another step or process. A
 * single static dictionary caches the file contents. It is loaded lazily on first read or write,
 * updated in memory, and then rewritten to the file in full after every change. ProxyDictionary
 * converts the dictionary to a list of key/value records, because XmlSerializer cannot serialize
 * IDictionary. PurgeProperties empties both the cache and the file, so later reads return empty
 * strings until something is stored again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.MsiSupport
{
    /// <summary>
    /// Keeps a record of MSI Properties between two custom actions when msi transactions are enabled.
    /// These properties might be deleted and uninstall may no longer function correctly. 
    /// PropertyBag is the way to allow data transfer in a transaction-MSI (rollback before commit).
    /// Scheduled CA gets properties through this PropertyBag (MSI Deferred CA runs in Elevated mode).
    /// </summary>
    /// <remarks>See http://wix.sourceforge.net/FAQ.html for more information about deferred custom actions</remarks>
    public class PropertyBag
    {
        #region Propterties

        /// <summary>
        /// Builds the folder path from the common application data folder and creates the folder
        /// when it is missing. Creation errors are swallowed and the path is returned anyway, so
        /// any failure shows up at the later file access instead.
        /// </summary>
        private static string ProgramDataDirUNIFI
        {
            get
            {
                string dir = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), "Talrelor\\UNIFI");
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                    }
                    catch
                    {
                    }
                }
                return dir;
            }
        }
        #endregion

        #region Fields

        /// <summary>
        /// The file name is combined with the folder path on every load, save and purge, so all
        /// three always touch the same file.
        /// </summary>
        private const string FileName = "TorraRiaPropertyBag.xml";
        /// <summary>
        /// Process-wide cache shared by every caller, and null until the first load. Each
        /// SetProperty or RecordProperty rewrites the whole file from this dictionary, so whatever
        /// it holds becomes the file's full contents.
        /// </summary>
        private static Dictionary<string, string> _props;

        #endregion

        #region Methods

        /// <summary>Gets a property of the specified name.</summary>
        public static string GetProperty (string name)
        {
            // The file is read only on the first access. After that, values come from memory, so
            // changes another process makes to the file are not seen.
            if (_props == null) {
                LoadProperties();
                if (_props == null)
                    _props = new Dictionary<string, string>();
            }
            
            // Not returning null avoids null reference exceptions
            string ret = string.Empty;

            // A missing key gives an empty string rather than null, so callers can test with
            // string.IsNullOrEmpty.
            if (_props.ContainsKey(name))
                ret = _props[name];
            else
                Logger.Debug("PropertyBag value not found: '{0}'", name);
            return ret;
        }

        public static void PurgeProperties()
        {
            // The cache is reset to an empty dictionary, not to null, so the next GetProperty does
            // not reload the file even if it still exists.
            _props = new Dictionary<string, string>();
            string fileName = Path.Combine (ProgramDataDirUNIFI, FileName);
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
                Logger.Debug("Purged temp properties file: " + fileName);

            }

        }
        /// <summary>
        /// Unlike GetProperty and SetProperty, this always reloads from the file first, then
        /// merges. For example, a file holding A=1 merged with {A=2, B=3} ends up as A=2, B=3.
        /// </summary>
        public static void RecordProperties(Dictionary<string, string> props)
        {
            LoadProperties();
            foreach (var prop in props)
            {
                // An incoming value overwrites the stored one under the same key, and stored keys
                // absent from props are kept.
                _props[prop.Key] = prop.Value;
            }
            SavePropsToFile();
        }
 
        /// <summary>Sets the specified property.</summary>
        public static void SetProperty (string name, string value)
        {
            if (_props == null) {
                LoadProperties();
                if (_props == null) _props = new Dictionary<string, string>();
            }
            // The write goes through to the file at once, so the value survives even if the
            // process ends straight after.
            _props[name] = value;
            SavePropsToFile();
        }

        #region file-stuff

        /// <summary>
        /// There are three outcomes: no file gives an empty dictionary, a readable file replaces
        /// the cache, and an unreadable file also gives an empty dictionary.
        /// </summary>
        private static void LoadProperties()
        {
            XmlSerializer x = new XmlSerializer(typeof(ProxyDictionary<string, string>));
            string fileName = Path.Combine(ProgramDataDirUNIFI, FileName);
            if (!File.Exists(fileName))
            {
                _props = new Dictionary<string, string>();
            }
            else
            {
                try
                {
                    using (TextReader reader = new StreamReader(fileName))
                    {
                        // If the XML holds the same key twice, ToDictionary throws
                        // ArgumentException, and that file is treated as corrupt like any parse
                        // error.
                        _props = ((ProxyDictionary<string, string>)x.Deserialize(reader)).ToDictionary();
                    }
                }
                catch (Exception ex)
                {
                    _props = new Dictionary<string, string>();
                    // The bad file is renamed rather than left in place, so the next load finds no
                    // file and starts clean. The renamed copy stays for inspection.
                    if (File.Exists(fileName + "_CORRUPTED"))
                        File.Delete(fileName + "_CORRUPTED");
                    File.Move(fileName, fileName + "_CORRUPTED");
                    Logger.Error("Error loading PropertyBag: " + ex.Message + " " + ex.StackTrace);
                }
            }
        }

        private static void SavePropsToFile()
        {
            XmlSerializer x = new XmlSerializer(typeof(ProxyDictionary<string, string>));
            // StreamWriter truncates any existing file, so the file only ever holds the latest
            // full snapshot of _props.
            using (TextWriter writer = new StreamWriter(Path.Combine(ProgramDataDirUNIFI, FileName)))
            { 
                x.Serialize(writer, new ProxyDictionary<string, string>(_props));
            }
        }

        #endregion

        #endregion

        #region Inner types

        /// <summary>
        /// Works in two modes. Built with a dictionary, it serves that dictionary's pairs for
        /// serialization. Built empty by XmlSerializer during deserialization, it collects the
        /// pairs read from the XML into _list.
        /// </summary>
        public class ProxyDictionary<K, V>
        {
            #region Other

            private Collection<KeyAndValue> _list;
            private IDictionary<K, V> _original;

            #endregion

            #region ctor

            public ProxyDictionary(IDictionary<K, V> original)
            {
                Original = original;
            }

            public ProxyDictionary()
            {
            }

            #endregion

            #region Properties

            [XmlElement]
            public Collection<KeyAndValue> KeysAndValues
            {
                // XmlSerializer fills a collection exposed only by a getter by adding items to the
                // instance the getter returns, which is why _list is created here on demand.
                get
                {


                    if (_list == null)
                    {
                        _list = new Collection<KeyAndValue>();
                    }

                    if (Original == null)
                    {
                        return _list;
                    }
                    else
                    {
                        // The list is cleared before it is rebuilt from Original, so repeated
                        // reads never duplicate entries.
                        _list.Clear();
                        foreach (KeyValuePair<K, V> pair in Original)
                        {
                            _list.Add(new KeyAndValue {Key = pair.Key, Value = pair.Value});
                        }
                        return _list;
                    }
                }
            }
            
            /// <summary>
            /// Kept out of the XML, so only the key/value list is written.
            /// </summary>
            [XmlIgnore]
            public IDictionary<K, V> Original
            {
                get { return _original; }
                set { _original = value; }
            }

            #endregion

            public Dictionary<K, V> ToDictionary()
            {
                return KeysAndValues.ToDictionary(key => key.Key, value => value.Value);
            }

            #region Inner Types

            /// <summary>
            /// Needs public settable properties and an implicit parameterless constructor so
            /// XmlSerializer can create and fill one record per pair.
            /// </summary>
            public class KeyAndValue
            {
                #region Properties

                public K Key { get; set; }
                public V Value { get; set; }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}
