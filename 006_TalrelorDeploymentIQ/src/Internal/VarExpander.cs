/*
 * Replaces bracketed variable tokens in a path with values from registered callbacks, looked up by
 * upper-cased name. Angle brackets are first turned into square ones, so <X> and [X] are treated
 * alike. Each callback's result is itself expanded before substitution, and tokens with no
 * registered callback are left in place. Vars is one static registry for the whole process, filled
 * by callers before expanding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.IQ.Internal
{
    public class VarExpander
    {
        public delegate string Expander();

        static VarExpander()
        {
            Vars = new Dictionary<string, Expander>();
        }

        public static Dictionary<string, Expander> Vars { get; private set; }

        public static string ExpandVars(string textToSearch)
        {
            // Null or empty input yields an empty string, never null.
            if (string.IsNullOrEmpty(textToSearch))
                return string.Empty;
            var result = textToSearch.Replace('<', '[');
            result = result.Replace('>', ']');
            bool inBracket = false;
            string token = null;

            // The loop walks the normalized text while replacements go into a separate copy, so
            // substituted values are not rescanned by this loop.
            string textBeingProcessed = result;
            foreach (var c in result)
            {
                switch (c)
                {
                    case '[':
                        inBracket = true;
                        token = string.Empty;
                        break;
                    case ']':
                        // A closing bracket without an opening one, or an empty pair such as [],
                        // makes the whole input invalid.
                        if (!inBracket || string.IsNullOrEmpty(token))
                            throw new InvalidDataException("Invalid data: " + result);
                        if (Vars.ContainsKey(token.ToUpper()))
                        {
                            try
                            {
                                var tokenValue = Vars[token.ToUpper()]();
                                tokenValue = ExpandVars(tokenValue);
                                // The replacement matches the token as written and replaces every
                                // occurrence, e.g. [root]\[root] with ROOT mapped to C: becomes
                                // C:\C:.
                                textBeingProcessed = textBeingProcessed.Replace(string.Format("[{0}]", token), tokenValue);
                            }
                            catch (KeyNotFoundException)
                            {
                            }
                        }
                        inBracket = false;
                        break;
                    default:
                        // An opening bracket inside a token starts the token over, so [a[b] looks
                        // up only B.
                        if (inBracket)
                            token += c;
                        break;
                }
            }
            return textBeingProcessed;
        }
    }
}
