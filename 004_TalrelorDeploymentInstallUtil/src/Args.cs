/*
 * Turns a raw argument array into case-insensitive named switches and an ordered list of
 * positional words. A word starting with "-", "--" or "/" is a switch; its value follows "=" in
 * the same word, otherwise the value is "true". A bare word after a switch does not become that
 * switch's value: "Registrar /force32bit svc.exe" gives FORCE32BIT=true and unnamed [Registrar,
 * svc.exe]. Keys are stored upper-cased, so lookups should go through the indexer or Remove, which
 * upper-case too.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talrelor.Deployment.InstallUtil
{
    internal class Args
    {
        private readonly Dictionary<string, string> _namedArgs = new Dictionary<string, string>();
        private readonly List<string> _unnamedArgs = new List<string>();

        public Args(IEnumerable<string> args)
        {
            var splitter = new Regex(@"^-{1,2}|^/|=", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Drops at most one quote character from each end of a value, so a value wrapped in
            // quotes is stored without them.
            var remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var option = (string)null;

            foreach (var arg in args)
            {
                // A count of 3 keeps any later "=" inside the value: "/a=b=c" splits to "", "a",
                // "b=c".
                var parts = splitter.Split(arg, 3);
                switch (parts.Length)
                {
                    case 1:
                        // A switch still waiting for a value is closed as "true" before this word
                        // is kept as positional.
                        if (option != null)
                        {
                            _namedArgs[option.ToUpper()] = "true";
                            option = null;
                        }

                        _unnamedArgs.Add(parts[0]);
                        break;

                    case 2:
                        if (option != null) _namedArgs[option.ToUpper()] = "true";
                        option = parts[1];
                        break;

                    case 3:
                        if (option != null) _namedArgs[option.ToUpper()] = "true";
                        option = parts[1];
                        parts[2] = remover.Replace(parts[2], "$1");
                        _namedArgs[option.ToUpper()] = parts[2];
                        option = null;
                        break;
                }
            }

            // In case we got a trailing switch
            if (option != null)
            {
                _namedArgs[option.ToUpper()] = "true";
            }
        }

        public Dictionary<string, string> NamedArgs { get { return _namedArgs; } }
        public List<string> UnnamedArgs { get { return _unnamedArgs; } }

        public string this[string paramName]
        {
            // Returns null for an absent key, so callers test whether a switch is present with !=
            // null.
            get { return _namedArgs.ContainsKey(paramName.ToUpper()) ? _namedArgs[paramName.ToUpper()] : null; }
            set { _namedArgs[paramName.ToUpper()] = value; }
        }

        public bool Remove(string key)
        {
            return _namedArgs.Remove(key.ToUpper());
        }
    }
}
