/*
 * Holds one log record: a generated ID, a creation timestamp, the Context describing where and at
 * what level it was logged, a message and optional properties. The runtime properties all read and
 * write through the single Context object, so an entry built from a caller-supplied Context shares
 * that object. MakeHeader and MakeProperties render the fixed fields and the properties with a
 * given delimiter, and ToString joins header, message and properties using a single space.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Collections;
using System.Linq;

namespace Talrelor.Lib.Logging {
	/// <summary>LogEntry: Context info + message + Properties (Runtime information is readonly)</summary>
	[Serializable]
	[DataContract( Name = "logEntry", Namespace = Talrelor.Lib.Logging.Resources.Namespace )]
	public class LogEntry {
		/// <summary>Auto-generated ID, in case there are any collisions (used for serialization)</summary
		[DataMember]
		private Guid entryID;
		/// <summary>Time the LogEntry was created (used for serialization)</summary
		[DataMember]
		private SelralinDateTime entryDttm;
		/// <summary>Information that defines the context (used for serialization)</summary
		[DataMember]
		private Context context;
		/// <summary>User-defined information related to the context (used for serialization)</summary
		[DataMember]
		private string message;
		/// <summary>User-defined information related to the context (used for serialization)</summary
		[DataMember]
		private PropertyDictionary properties;
		/// <summary>Whether the header is written in front of the message (used for serialization)</summary
		[DataMember]
		private bool withHeader;

		/// <summary>
		/// Constructs a default LogEntry
		/// </summary>
		public LogEntry( ) {
			// Entries made this way have an empty ID and no Context, and the context-backed
			// properties need a context before they can be read.
			this.entryID = Guid.Empty;
			this.entryDttm = SelralinDateTime.Now;
			this.message = null;
			this.context = null;
			this.properties = null;
			this.withHeader = true;
		}

		/// <summary>
		/// Constructs a LogEntry with no properties
		/// </summary>
		public LogEntry( LogLevel level, string category, string message )
			: this( new Context( level, category ), message, null ) {
		}

		/// <summary>
		/// Constructs a LogEntry with properties
		/// </summary>
		public LogEntry( LogLevel level, string category, string message, PropertyDictionary properties )
			: this( new Context( level, category ), message, properties ) {
		}

		/// <summary>
		/// Every constructor except the parameterless one ends here, so each such entry gets a
		/// fresh Guid and the current time. Context and properties are kept by reference.
		/// </summary>
		internal LogEntry( Context context, string message, PropertyDictionary properties ) {
			this.message = message;
			this.entryID = Guid.NewGuid( );
			this.entryDttm = SelralinDateTime.Now;
			this.context = context;
			this.properties = properties;
			this.withHeader = true;
		}

		/// <summary>
		/// Chains to the main constructor and then turns the header off, so ToString renders only
		/// the message and properties.
		/// </summary>
		internal LogEntry( bool noHeader, Context context, string message, PropertyDictionary properties )
			: this( context, message, properties ) {
			this.withHeader = false;
		}

		/// <summary>
		/// The (global) AppDomainID for the application generating the LogEntry
		/// </summary>
		public int AppDomainID {
			// These setters change the Context object itself, so any other holder of the same
			// Context sees the new value.
			get { return this.context.AppDomainID; }
			internal set { this.context.AppDomainID = value; }
		}

		/// <summary>
		/// The (global) AppDomainName for the application generating the LogEntry
		/// </summary>
		public string AppDomainName {
			get { return this.context.AppDomainName; }
			internal set { this.context.AppDomainName = value; }
		}

		/// <summary>
		/// The Category for the LogEntry, used to group or categorize LogEntries
		/// </summary>
		public string Category {
			get { return this.context.Category; }
			internal set { this.context.Category = value; }
		}

		internal Context Context {
			get { return this.context; }
		}

		/// <summary>
		/// The EntryID is a unique value for the LogEntry, used to ensure no collisions
		/// during translation to persistent storage
		/// </summary>
		public Guid EntryID {
			get { return this.entryID; }
		}

		/// <summary>
		/// The time the LogEntry was created, with millisecond resolution.
		/// </summary>
		public SelralinDateTime EntryDttm {
			get { return this.entryDttm; }
		}

		/// <summary>
		/// The LogLevel for the message, used for selective logging
		/// </summary>
		public LogLevel Level {
			get { return this.context.Level; }
			internal set { this.context.Level = value; }
		}

		/// <summary>
		/// The NetName for the machine on which the LogEntry was created.
		/// </summary>
		public string MachineName {
			get { return this.context.MachineName; }
			internal set { this.context.MachineName = value; }
		}

		/// <summary>
		/// The message (user-defined) for the LogEntry
		/// </summary>
		public string Message {
			get { return this.message; }
		}

		/// <summary>
		/// The OS ProcessID for the executing process.
		/// </summary>
		public int ProcessID {
			get { return this.context.ProcessID; }
			internal set { this.context.ProcessID = value; }
		}

		/// <summary>
		/// The name of the executing process, as defined by the OS.
		/// </summary>
		public string ProcessName {
			get { return this.context.ProcessName; }
			internal set { this.context.ProcessName = value; }
		}

		internal PropertyDictionary Properties {
			get { return this.properties; }
		}

		/// <summary>
		/// The ThreadID, as defined by the OS.
		/// </summary>
		public int ThreadID {
			get { return this.context.ThreadID; }
			internal set { this.context.ThreadID = value; }
		}

		/// <summary>
		/// The ThreadName, as defined by the OS.
		/// </summary>
		public string ThreadName {
			get { return this.context.ThreadName; }
			internal set { this.context.ThreadName = value; }
		}

		internal string MakeHeader( string delimeter ) {
			// The process, app domain and thread IDs are joined by slashes, for example
			// "4120/1/9".
			var id = string.Format( "{0}/{1}/{2}", context.ProcessID, context.AppDomainID, context.ThreadID );
			var buffer = new StringBuilder( );
			// The ff specifier keeps two fractional digits, so the time is written to hundredths
			// of a second.
			buffer.Append( ( (DateTime)entryDttm ).ToString( "yyyy-MM-dd HH:mm:ss.ff" ) );
			buffer.Append( delimeter );
			// A null, empty or whitespace-only delimiter selects fixed-width columns for plain
			// text. Any visible delimiter writes the fields unpadded, so with "," the header reads
			// time,category,level,id.
			var isText = String.IsNullOrEmpty( delimeter ) || delimeter.Trim( ).Length == 0;
			if( isText ) {
				// Pads to 12 characters and then cuts to 12, so every category fills exactly 12:
				// "DB" gains ten spaces and "DATABASE_POOL" becomes "DATABASE_POO". Level is
				// padded to 6 and the ID to 12, but neither is truncated.
				buffer.Append( String.Format( "{0,-12}", context.Category ).Substring( 0, 12 ) );
				buffer.Append( delimeter );
				buffer.Append( String.Format( "{0,-6}", context.Level.ToString( ) ) );
				buffer.Append( delimeter );
				buffer.Append( String.Format( "{0,-12}", id ) );
			}
			else {
				buffer.Append( context.Category );
				buffer.Append( delimeter );
				buffer.Append( context.Level.ToString( ) );
				buffer.Append( delimeter );
				buffer.Append( id );
			}
			return buffer.ToString( );
		}

		internal string MakeProperties( string delimeter ) {
			var buffer = new StringBuilder( );
			// Expects properties to be non-null and every key and value to be a string, and any
			// other type throws InvalidCastException. Each pair is prefixed by the delimiter, so
			// key id with value 42 and a " " delimiter becomes " {id:42}".
			foreach( DictionaryEntry item in properties ) {
				buffer.Append( delimeter );
				buffer.Append( '{' );
				buffer.Append( (string)item.Key );
				buffer.Append( ':' );
				buffer.Append( (string)item.Value );
				buffer.Append( '}' );
			}
			return buffer.ToString( );
		}

		/// <summary>
		/// string representation of debug context.
		/// </summary>
		public override string ToString( ) {
			var buffer = new StringBuilder( );
			if( withHeader && context != null ) {
				// A single space counts as blank in MakeHeader, so ToString always uses the
				// fixed-width layout. The message follows the padded ID with no extra separator.
				buffer.Append( MakeHeader( " " ) );
			}
			buffer.Append( message );
			// MakeProperties is skipped when there are no properties, which keeps its non-null
			// requirement.
			if( properties != null ) {
				buffer.Append( MakeProperties( " " ) );
			}
			return buffer.ToString( );
		}
	}
}
