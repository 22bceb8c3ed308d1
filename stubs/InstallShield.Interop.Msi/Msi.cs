/*
 * Stand-in for InstallShield's managed MSI interop class InstallShield.Interop.Msi, which no
 * registry serves. It holds only the members Talrelor.Deployment.MsiSupport calls. Instead of an
 * msi.dll session, each handle owns an in-memory set of installer properties, directory target
 * paths and run modes. A host plays the installer's part in two steps: OpenHandle(properties,
 * modes) registers a session and returns its handle, which the host then passes to a custom
 * action method taking an int. Message records are formatted ([n] replaced by field n) and
 * written to Console.Out, as an installer writes them to its log.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace InstallShield.Interop
{
    /// <summary>Entry point of the MSI interop: gives the session behind a custom-action handle.</summary>
    public class Msi
    {
        private static readonly Dictionary<int, Install> Sessions = new Dictionary<int, Install>();
        private static int _lastHandle;

        /// <summary>Message types sent with Install.ProcessMessage.</summary>
        public enum InstallMessage
        {
            Info = 0x04000000,
            ActionStart = 0x08000000
        }

        /// <summary>Run modes asked with Install.GetMode.</summary>
        public enum RunMode
        {
            Scheduled = 16,
            Rollback = 17,
            Commit = 18
        }

        /// <summary>
        /// Host side: registers a session holding the given properties and run modes and returns
        /// the handle that the custom action receives.
        /// </summary>
        public static int OpenHandle(IDictionary<string, string> properties, params RunMode[] modes)
        {
            lock (Sessions)
            {
                var handle = ++_lastHandle;
                Sessions[handle] = new Install(properties, modes);
                return handle;
            }
        }

        /// <summary>Gives the session behind a handle; an unknown handle gets a new empty session.</summary>
        public static Install CustomActionHandle(int handle)
        {
            lock (Sessions)
            {
                Install install;
                if (!Sessions.TryGetValue(handle, out install))
                    Sessions[handle] = install = new Install(null, null);
                return install;
            }
        }

        /// <summary>One installer session: properties, target paths, run modes and progress.</summary>
        public class Install : IDisposable
        {
            private readonly Dictionary<string, string> _properties;
            private readonly Dictionary<string, string> _targetPaths = new Dictionary<string, string>();
            private readonly HashSet<RunMode> _modes;

            internal Install(IDictionary<string, string> properties, IEnumerable<RunMode> modes)
            {
                _properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
                _modes = modes == null ? new HashSet<RunMode>() : new HashSet<RunMode>(modes);
            }

            /// <summary>Returns the property's value, or "" when it is not set (as MsiGetProperty does).</summary>
            public string GetProperty(string name)
            {
                string value;
                return _properties.TryGetValue(name, out value) ? value : string.Empty;
            }

            /// <summary>Sets a property; an empty or null value removes it.</summary>
            public void SetProperty(string name, string value)
            {
                if (string.IsNullOrEmpty(value))
                    _properties.Remove(name);
                else
                    _properties[name] = value;
            }

            /// <summary>Returns the directory's target path: the one set, else the property of that name.</summary>
            public string GetTargetPath(string directory)
            {
                string path;
                return _targetPaths.TryGetValue(directory, out path) ? path : GetProperty(directory);
            }

            /// <summary>Sets the directory's target path and the directory property alike.</summary>
            public void SetTargetPath(string directory, string path)
            {
                _targetPaths[directory] = path;
                SetProperty(directory, path);
            }

            /// <summary>No progress bar is shown here; the call is accepted and dropped.</summary>
            public void ResetProgressBar(int totalTicks, bool fillForward, bool executionPhase)
            {
            }

            /// <summary>No progress bar is shown here; the call is accepted and dropped.</summary>
            public void IncrementProgressBar(int ticks)
            {
            }

            /// <summary>Writes the record, formatted by its field-0 template, to the log (Console.Out).</summary>
            public int ProcessMessage(InstallMessage type, Record record)
            {
                Console.Out.WriteLine("{0}: {1}", type, record.Format());
                return 0;
            }

            /// <summary>True when the session runs in the given mode.</summary>
            public bool GetMode(RunMode mode)
            {
                return _modes.Contains(mode);
            }

            /// <summary>Closing the handle keeps the session, as an installer keeps it after a custom action.</summary>
            public void Dispose()
            {
            }
        }

        /// <summary>A message record of numbered string fields; field 0 is the format template.</summary>
        public class Record : IDisposable
        {
            private readonly string[] _fields;

            public Record(int fieldCount)
            {
                _fields = new string[fieldCount + 1];
            }

            public void SetString(int field, string value)
            {
                _fields[field] = value;
            }

            /// <summary>
            /// Replaces each [n] in field 0 with field n; without a template the fields are
            /// listed as "n: value", as the installer does.
            /// </summary>
            internal string Format()
            {
                if (!string.IsNullOrEmpty(_fields[0]))
                    return Regex.Replace(_fields[0], @"\[(\d+)\]", m =>
                    {
                        var i = int.Parse(m.Groups[1].Value);
                        return i < _fields.Length ? _fields[i] ?? string.Empty : string.Empty;
                    });

                var parts = new List<string>();
                for (var i = 1; i < _fields.Length; i++)
                    if (_fields[i] != null)
                        parts.Add(i + ": " + _fields[i]);
                return string.Join(" ", parts);
            }

            public void Dispose()
            {
            }
        }
    }
}
