/*
 * Decides whether a Context passes. Each criterion held in the inherited Context fields that isn't
 * at its neutral value counts as one comparison, and Allow checks how many of them the candidate
 * meets. Criteria come from a constructor or from a filter XML element, where missing or
 * unparseable attributes fall back to neutral defaults. Configuration builds one Filter per
 * element and sorts the filters into include and exclude lists by Restriction.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Talrelor.Lib.Logging {
	/// <summary>The Filter defines the qualities the Context of a LogEntry gets to have
	/// before it will be logged</summary> 
	internal class Filter : Context {
		FilterRestriction restriction;
		/// <summary>
		/// This is non-null only when the category holds * or ?, and Allow then matches the
		/// category by regex instead of by string equality.
		/// </summary>
		Wildcard wildCategory;

		/// <summary>Constructs a default Filter</summary> 
		public Filter( ) {
			this.restriction = FilterRestriction.Include;
			this.wildCategory = null;
		}

		/// <summary>Constructs a Filter with the specified parameters</summary> 
		public Filter( LogLevel level, string category )
			: this( ) {
			this.level = level;
			this.category = category;
			if( category.Contains( "*" ) || category.Contains( "?" ) ) {
				this.wildCategory = new Wildcard( category );
			}
			else {
				this.wildCategory = null;
			}
		}
		/// <summary>Constructs a Filter from the specified Xml element</summary> 
		public Filter( XElement element )
			: this( GetAttribute( element, "level", LogLevel.None ),
				GetAttribute( element, "category", string.Empty ) ) {
			restriction = GetAttribute( element, "restriction", FilterRestriction.Include );
			appDomainName = GetAttribute( element, "appDomainName", string.Empty );
			machineName = GetAttribute( element, "machine", string.Empty );
			processID = GetAttribute( element, "processID", 0 );
			processName = GetAttribute( element, "processName", string.Empty );
			threadName = GetAttribute( element, "threadName", string.Empty );
		}

		/// <summary>
		/// Returns defaultValue when the attribute is missing or its text can't be converted. Enums
		/// are parsed case-sensitively, so a level attribute whose casing differs from the member
		/// name falls back to LogLevel.None. Other types go through Convert.ChangeType with the
		/// current culture.
		/// </summary>
		private static T GetAttribute<T>( XElement element, string name, T defaultValue ) {
			XAttribute att = element.Attribute( name );
			if( att == null ) {
				return defaultValue;
			}
			T value;
			try {
				if( typeof( T ).IsEnum ) {
					value = (T)Enum.Parse( typeof( T ), att.Value, false );
				}
				else {
					value = (T)Convert.ChangeType( att.Value, typeof( T ) );
				}
			}
			catch {
				return defaultValue;
			}
			return value;
		}

		public enum FilterRestriction {
			Include = 0, Exclude = 1
		}


		/// <summary>Include or Exclude Context based on filtering parameters</summary> 
		public FilterRestriction Restriction {
			get { return this.restriction; }
			internal set { this.restriction = value; }
		}

		/// <summary>Evaluates the parameters of the candidate to see if they meet the filter restrictions</summary> 
		public bool Allow( Context candidate ) {
			int compared = 0; // total things we are testing against
			int matched = 0; // how many of those things are met
			bool levelOk = level == LogLevel.None; // no level criterion means any level is ok

			// Each criterion is skipped while it holds its neutral value (None, an empty string or
			// 0), so a filter with only level set compares one thing. Level matches when the
			// candidate is at or above the filter level.
			if( level != LogLevel.None ) {
				++compared;
				if( candidate.Level >= level ) {
					++matched;
					levelOk = true;
				}
			}
			if( category != string.Empty ) {
				++compared;
				if( wildCategory != null ) {
					if( wildCategory.IsMatch( candidate.Category ) ) {
						++matched;
					}
				}
				else if( category == candidate.Category ) {
					++matched;
				}
			}
			if( machineName != string.Empty ) {
				++compared;
				if( machineName == candidate.MachineName ) {
					++matched;
				}
			}
			if( processID != 0 ) {
				++compared;
				if( processID == candidate.ProcessID ) {
					++matched;
				}
			}
			if( processName != string.Empty ) {
				++compared;
				if( processName == candidate.ProcessName ) {
					++matched;
				}
			}
			if( threadName != string.Empty ) {
				++compared;
				if( threadName == candidate.ThreadName ) {
					++matched;
				}
			}
			if( appDomainName != string.Empty ) {
				++compared;
				if( appDomainName == candidate.AppDomainName ) {
					++matched;
				}
			}
			// can't allow level = None or Off through 
			if( restriction == FilterRestriction.Exclude ) {
				if( candidate.Level >= LogLevel.Info ) {
					if( ( !levelOk ) || ( matched < compared ) || ( candidate.Level > level ) ) {
						return true;
					}
				}
			}
			// Include passes only when every compared criterion matched, and Exclude passes when
			// at least one did not. With nothing compared (0 == 0), an Include filter passes
			// everything and an Exclude filter blocks whatever reaches this line.
			return restriction == FilterRestriction.Include ? matched == compared : !( matched == compared );
		}

		/// <summary>Returns a copy of this filter</summary> 
		public new Filter Clone( ) {
			return new Filter( ) {
				restriction = this.restriction,
				appDomainID = this.appDomainID,
				appDomainName = this.appDomainName,
				category = this.category,
				wildCategory = this.wildCategory,
				level = this.level,
				machineName = this.machineName,
				processID = this.processID,
				processName = this.processName,
				threadID = this.threadID,
				threadName = this.threadName
			};
		}

		/// <summary>
		/// Resetting the runtime fields to their neutral values makes Allow ignore machine,
		/// process, thread and app domain, so only level and category remain in play.
		/// </summary>
		internal void _Clear( ) {
			this.appDomainID = 0;
			this.appDomainName = string.Empty;
			this.machineName = string.Empty;
			this.processID = 0;
			this.processName = string.Empty;
			this.threadID = 0;
			this.threadName = string.Empty;
		}

		/// <summary>
		/// Escapes the pattern, turns the escaped ? into . and * into a lazy .*?, and anchors both
		/// ends. For example, "Db*" becomes ^Db.*?$ and matches both "Db" and "DbPool", while "A?"
		/// needs exactly two characters.
		/// </summary>
		private class Wildcard : System.Text.RegularExpressions.Regex {
			/// <summary>Allows use of the *, ? as wildcards</summary> 
			public Wildcard( string pattern )
				: base( "^" + System.Text.RegularExpressions.Regex.Escape( pattern ).
				Replace( "\\?", "." ).Replace( "\\*", ".*?" ) + "$" ) {
			}
		}
	}
}
