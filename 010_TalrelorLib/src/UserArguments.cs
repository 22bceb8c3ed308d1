/*
 * Parses an argument array into an ordered dictionary: each key is a lower-cased name, and each
 * value is an ArrayList of the values given for it. Entries starting with a slash become options,
 * whose value follows ':' or '='. Other entries become bare words, stored with a marker value. The
 * indexers and GetArray read these lists. ToString walks the entries in insertion order to rebuild
 * a command line.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;


namespace Talrelor.Lib
{	
    /// <summary> 
    /// This class serves to encapsulate the command-line arguments pretty
    /// thoroughly.  When combined with the WindowsFormClosingCatcher it removes all
    /// of the messy plumbing out of the main class of the application.
    /// </summary>
	public class UserArguments : OrderedDictionary
    {	
        /// <summary>
        /// Environment.GetCommandLineArgs puts the executable path first, which matches the
        /// constructor treating element zero as the program name.
        /// </summary>
        public UserArguments() : this(Environment.GetCommandLineArgs())
        {            
        }

        /// <summary>
        /// Marks bare words. An option given without a value stores string.Empty instead, so both
        /// indexers and ToString can tell the two cases apart.
        /// </summary>
        private readonly string EMPTY = "\0";

        /// <summary>
        /// Create a list of keys from the command line provided. Repeated
        /// command line options are collected under the same key.
        /// </summary>
        /// <example>
        /// This is an example of how to use the UserArguments class with
        /// command line parsing.
        /// <code>
        /// class MyMainClass 
        /// {
        ///		static void Main(string [] args) 
        ///		{
        ///			UserArguments userArgs = new UserArguments(args);
        ///			string fileName = userArgs["file"];
        ///			Console.WriteLine("fileName is " + fileName);
        ///			string username = userArgs.Contains("user") ? userArgs["user"] : "yourdefaulthere";
        ///			Console.WriteLine("username is " + username);
        ///		}
        /// }
        /// // Usage of this command line would be: MyClass.exe /file=path/to/file.txt /user:someone
        /// // notice that the option delimiter can be an '=' or a ':'
        /// </code>
        /// </example>
        /// <param name="args">
        /// The arguments that got passed along as options.
        /// </param>
        public UserArguments(string[] args) 
        {
            // Strips one optional leading and one optional trailing quote character, so 'abc' or
            // "abc" becomes abc.
            Regex quoteRegex = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Group 1 is "?" or a run of word characters and hyphens; group 2 is everything after
            // the first ':' or '='. Because [\w-]* can match nothing, a match is found for any
            // input. For example, "user:someone" gives name "user" and value "someone".
            Regex optionRegex = new Regex(@"(\?|[\w-]*)(?:[\:=](.+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            string name;
            string option;
            string arg;
            Match match;
                                    
            // args must hold at least one element. Element zero is kept as the program name and is
            // never parsed.
            programFileName = args[0];
            for (int i=1; i < args.Length; i++) 
            {
                arg = args[i];
                // Reset on each pass so that a skipped entry cannot reuse the previous name or
                // value.
                name = null;
                option = null;

                if (!string.IsNullOrEmpty(arg))
                {
                    if (arg[0] == '/') 
                    {
                        // The slash test happens before trimming, so an entry with a leading space
                        // is treated as a bare word.
                        arg = arg.Substring(1);
                        match = optionRegex.Match(arg.Trim());         
               
                        if (match.Success) 
                        {
                            name = match.Groups[1].Value;
                            // Without a delimiter, group 2 is string.Empty, so "/verbose" stores
                            // an empty value rather than the bare-word marker.
                            option = match.Groups[2].Value;
                            // A nameless option is keyed by position. For example, "/=x" at index
                            // 1 becomes key "$arg2" with value "x".
                            if (name.Equals(string.Empty)) name = "$arg" + (i+1);
                        }

                    } else {
                        // A bare word becomes its own key, unquoted and lower-cased.
                        name = quoteRegex.Replace(arg.Trim(),@"$1").ToLower();
                        option = EMPTY;
                    }
                    if (name != null) 
                    {             
                        // Keys are stored lower-cased so that Contains, both indexers and GetArray
                        // can match names regardless of case.
                        string nkey = name.ToLowerInvariant();
                        // A repeated name appends to the existing list and keeps its first
                        // position. For example, "/f=a /f=b" gives key f with values [a, b].
                        if(Contains(nkey)) 
                        {                            
                            ((ArrayList)base[nkey]).Add(option);
                        } 
                        else 
                        {
                            Add(nkey, new ArrayList(new string [] {option}));                           
                        }
                    }
                }
            }
        }

	    /// <summary>  
	    /// Access elements by an ordinal number. For an option the last value
	    /// given is returned; for a bare argument the argument itself is returned.
	    /// </summary>
        /// <example>
        /// This example demonstrates how to get arguments that are passed blind.
        /// <code>
        /// class MyMainClass 
        /// {
        ///		static void Main(string [] args) 
        ///		{
        ///			UserArguments userArgs = new UserArguments(args);
        ///			string arg1= userArgs[0];
        ///			string arg2 = userArgs[1];
        ///			string arg3 = userArgs[2];
        ///			Console.WriteLine("arg1 is {0}\narg2 is {1}\narg3 is {2}", arg1, arg2, arg3);
        ///		}
        /// }
        /// // Usage of this command line would be: MyClass.exe param0 param1 param2
        /// // You can mix and match these with these example like:
        /// // MyClass.exe param0 /param=value param1
        /// </code>
        /// </example>
        /// <value>
        /// The argument at that position, or null.
        /// </value>
        public string this[int offset] 
        {
            // offset counts distinct keys in insertion order, not raw argument positions, so a
            // repeated option occupies one slot. An option returns its last value; a bare word
            // returns its stored lower-cased key.
            get
            {
                // New Method returns ONLY the args values!
                if (offset >= 0 && offset < Keys.Count)
                {                    
                    ArrayList valueList = (ArrayList)base[offset];
                    if (valueList.Count > 0)
                    {
                        string value = (string)valueList[valueList.Count-1];
                        if (value.Equals(EMPTY))
                        {
                            // Keys is copied to an array because the key collection is not indexed
                            // by position.
                            string [] keys = new string[Keys.Count];
                            Keys.CopyTo(keys,0);
                            return keys[offset];
                        }
                        else
                            return value;
                    }
                }
		        // Out-of-range offsets, including negative ones, yield null.
		        return null;		
	        }	
        }	


        /// <summary>
        /// You can access the parsed command line options by their strings.
        /// </summary>
        /// <value>
        /// The option being accessed or null.
        /// </value>
        public string this[string argnam] 
        {
            get 
            {
                // Matching ignores case, but a bare word returns argnam exactly as the caller
                // passed it, not the stored key.
                if (Contains(argnam.ToLowerInvariant())) 
                {
                    // New Method returns ONLY the args values!
                    ArrayList valueList = (ArrayList)base[argnam.ToLowerInvariant()];
                    if (valueList.Count > 0)
                    {
                        string value = (string)valueList[valueList.Count-1];
                        // For repeated options the last value wins, so "/user:a /user:b" returns
                        // "b".
                        return value.Equals(EMPTY)?argnam:(string)valueList[valueList.Count-1];
                    }
                }
                return null;
            }

        }        

        /// <summary>
        /// Lower-cases the name so membership tests agree with how keys were stored.
        /// </summary>
        public bool Contains(string argNam)
        {
            bool found = base.Contains(argNam.ToLowerInvariant());
            return found;
        }

        /// <summary>
        /// The name of the program being executed.
        /// </summary>
        /// <value>
        /// That name.
        /// </value>
        public string ProgramFileName
        {
            get { return programFileName; }
        }

        /// <summary>
        /// Get the array in a particular command offset.
        /// </summary>
        /// <example>
        /// It would be things like COMMAND FILE1 FILE2 FILE3 ...
        /// so you would want an array to have FILE1 FILE2 and FILE3 associated
        /// with the command.
        /// </example>
        /// <param name="argnam">
        /// Name of the array in question.
        /// </param>
        /// <returns>
        /// The array passed or null.
        /// </returns>
        public string[] GetArray(string argnam)
        {
            // Returns a copy of every value in the order given, so changing the array leaves the
            // dictionary untouched. Entries from bare words contain the marker string.
            if(Contains(argnam.ToLower()))
            {
                ArrayList valueList = (ArrayList) base [argnam.ToLower()];
                string[] stringArray = new string[valueList.Count];
                valueList.CopyTo(stringArray);
                return (stringArray);
            }
            else
                return null;
        }

        /// <summary>
        /// Set only by the constructor, from element zero of the arguments.
        /// </summary>
        string programFileName;
        public override string ToString()
        {
            System.Text.StringBuilder stb = new System.Text.StringBuilder();
            stb.Append(this.programFileName);
            // Values are emitted grouped under their key, so interleaved input such as "/f=a x
            // /f=b" comes out as "prog /f=a /f=b x".
            System.Collections.IDictionaryEnumerator enumerator = this.GetEnumerator();
            while(enumerator.MoveNext())
            {
                string key = (string) enumerator.Key;

                // Casting to the base type uses its object indexer, which returns the whole list;
                // the string indexer here would return only the last value.
                ArrayList al = (ArrayList)((System.Collections.Specialized.OrderedDictionary)this)[key];
                for (int i=0; i < al.Count; i++)
                {
                    if (al[i].Equals(EMPTY))
                    {
                        stb.Append(" ");
                        stb.Append(key);
                    }
                    else
                    {
                        stb.Append(" /");
                        stb.Append(key);
                        // An option stored with an empty value is written back as a bare "/key".
                        if (!al[i].Equals(string.Empty))
                        {
                            stb.Append("=");
                            string value = (string)al[i];
                            // Only values with a leading or trailing space are quoted, so inner
                            // spaces pass through unquoted.
                            if(value.StartsWith(" ") || value.EndsWith(" ")) 
                            {
                                stb.Append("\"");
                                stb.Append((string)al[i]);
                                stb.Append("\"");
                            }
                            else
                                stb.Append((string)al[i]);
                        }
                    }
                }
            }
            return stb.ToString();
        }
    }
}
