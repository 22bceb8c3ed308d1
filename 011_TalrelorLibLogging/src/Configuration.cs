/*
 * Loads the application's configuration file as XML and reads logging keys from its appSettings,
 * plus filters and metrics types from a SelralinLogging section. A file watcher keeps all of this
 * current by reloading when the file's last-write time changes. The constructor loads once
 * synchronously. Later reloads go through Refresh, which takes the shared SyncRoot lock, pauses
 * the watcher, calls DoRefresh to load and parse, then invokes the change handler. Set writes
 * appSettings values back under the same lock and reparses, and readers give up after
 * CriticalTimeout milliseconds rather than block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using System.Threading;
using Talrelor.Lib.Xml;

namespace Talrelor.Lib.Logging {
	/// <summary>Log Configuration information</summary>
	internal class Configuration : IDisposable, ILoggerConfiguration {

		/// <summary>Key into configuration settings for Buffered sink setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.Buffered"</remarks>
		public const string BufferedSetting = "Talrelor.Lib.Logging.Buffered";
		/// <summary>Key into configuration settings for Delimeter setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.Delim"</remarks>
		public const string DelimSetting = "Talrelor.Lib.Logging.Delim";
		/// <summary>Key into configuration settings for File setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.File"</remarks>
		public const string FileSetting = "Talrelor.Lib.Logging.File";
		/// <summary>Key into configuration settings for Level setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.Level"</remarks>
		public const string LevelSetting = "Talrelor.Lib.Logging.Level";
		/// <summary>Key into configuration settings for Rotate Files setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.MaxFiles"</remarks>
		public const string MaxFilesSetting = "Talrelor.Lib.Logging.MaxFiles";
		/// <summary>Key into configuration settings for Rotate File Size setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.MaxFileSize.MB"</remarks>
		public const string MaxFileSizeSetting = "Talrelor.Lib.Logging.MaxFileSize.MB";
		/// <summary>Key into configuration settings for Log Path setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.Path"</remarks>
		public const string PathSetting = "Talrelor.Lib.Logging.Path";
		/// <summary>Key into configuration settings for Queue Path setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.Queue"</remarks>
		public const string QueueSetting = "Talrelor.Lib.Logging.Queue";
		/// <summary>Key into configuration settings for Sink Type setting</summary>
		/// <remarks>Read from Config string as "Talrelor.Lib.Logging.Sink"</remarks>
		public const string SinkSetting = "Talrelor.Lib.Logging.Sink";

		/// <summary>Default string to use for field seperation.</summary> 
		public const string DefaultDelimeter = " ";

		/// <summary>Default prefix used for message queues created by the logging system.</summary> 
		public const string DefaultQueuePrefix = "SelralinLogger-";

		const string LogCategory = "LOGGING";

		/// <summary>
		/// Every Monitor.TryEnter on SyncRoot waits this many milliseconds. When the wait expires,
		/// the work that needs the lock is skipped.
		/// </summary>
		internal const int CriticalTimeout = 1000;
		/// <summary>
		/// The lock is static, so every Configuration instance in the AppDomain serialises its
		/// reads, reloads and writes on this one object.
		/// </summary>
		internal static readonly object SyncRoot = new object( );

		/* instance members below */
		string path;
		FileWatcher watcher; // monitor file system for configuration updates
		XElement root;  // loaded configuration file (atuo 'reloads')
		/// <summary>
		/// Called after a reload that succeeded and left a loaded document. Dispose clears it, so
		/// later watcher callbacks notify no one.
		/// </summary>
		ConfigurationHandler handler;
		bool isDisposed;
		string filename;
		string sinkName;
		string delimeter;
		LogLevel defaultLevel;
		/// <summary>
		/// filters holds every parsed filter in file order, and includes and excludes split those
		/// same Filter objects by Restriction.
		/// </summary>
		List<Filter> filters;
		List<Filter> includes;
		List<Filter> excludes;
		/// <summary>
		/// Stays null when the provider element is absent or when Assembly.GetType finds no type of
		/// that name.
		/// </summary>
		Type metProvider;
		List<Type> metListeners;
		Type metRepository;

		/// <summary>Default constructor</summary>
		public Configuration( )
			: this( null ) {
		}

		/// <summary>Constructor with configuration change handler</summary>
		public Configuration( ConfigurationHandler handler ) {
			this.root = null;
			this.filters = new List<Filter>( );
			this.includes = new List<Filter>( );
			this.excludes = new List<Filter>( );
			this.metListeners = new List<Type>( );
			this.filename = null;
			this.delimeter = DefaultDelimeter;

			// go ahead and load the current configuration (if it exists)
			this.path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			// The path is the AppDomain's configuration file, and the watcher is aimed at its
			// folder and file name.
			var folder = System.IO.Path.GetDirectoryName( this.path );
			var name = System.IO.Path.GetFileName( this.path );

			// set up the filters
			try {
				// A failure here is only traced. The configuration is still loaded once below, but
				// it won't reload when the file changes.
				this.watcher = new FileWatcher( folder, name );
				this.watcher.Changed += this.Refresh;
				// Only last-write changes raise events, and Refresh also ignores every change type
				// except Changed and Created.
				this.watcher.NotifyFilter = NotifyFilters.LastWrite;
				this.watcher.EnableRaisingEvents = true;
			}
			catch( Exception ex ) {
				// keep calm and soldier on
				Debug.WriteLine( "Error watching [" + System.IO.Path.Combine( folder, name ) + "]" );
				Debug.WriteLine( Lib.Xml.XmlFactory.Encode( ex ) );
			}

			this.handler = handler;
			// The initial load follows the same path as a file change, using a synthetic Changed
			// event. Because the handler is already set, it is called for this first load when the
			// file exists and parses.
			Refresh( this, new FileSystemEventArgs( WatcherChangeTypes.Changed, folder, name ) );

			this.isDisposed = false;
		}

		/// <summary>
		/// The finalizer runs the same cleanup without touching the watcher, which is finalizable
		/// itself and may already be finalized (stopping it then throws, and kills the process).
		/// </summary>
		~Configuration( ) {
			this.watcher = null;
			this.Dispose( );
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary>
		public void Dispose( ) {
			// The flag makes repeat calls, including the finalizer's, do nothing. Events are
			// switched off before disposal so that no callback starts while the watcher is torn
			// down.
			if( !this.isDisposed ) {
				this.handler = null;
				if( this.watcher != null ) {
					this.watcher.EnableRaisingEvents = false;
					this.watcher.Dispose( );
					this.watcher = null;
				}
				this.isDisposed = true;
				System.GC.SuppressFinalize( this );
			}
		}

		/// <summary>
		/// Gives the applications's default log level
		/// </summary>
		public LogLevel DefaultLevel {
			get { return this.defaultLevel; }
			set { this.defaultLevel = value; }
		}

		/// <summary>
		/// Delimeter used to seperate logging fields
		/// </summary>
		public string Delimeter {
			get { return this.delimeter; }
			set { this.delimeter = value; }
		}

		/// <summary>The exclude filters defined in the configuration file.</summary> 
		public List<Filter> Excludes {
			get { return this.excludes; }
		}

		/// <summary>
		/// Gives the filename specified in configuration
		/// </summary>
		public string Filename {
			get { return filename; }
			set { filename = value; }
		}

		/// <summary>All the filters (included and excluded)</summary> 
		public List<Filter> _Filters {
			get { return this.filters; }
		}

		/// <summary>The include filters defined in the configuration file.</summary> 
		public List<Filter> Includes {
			get { return this.includes; }
		}

		/// <summary>Collection of IMetricsListener types</summary>
		public List<Type> MetricsListeners {
			get { return this.metListeners; }
		}

		/// <summary>IMetricsProvider Type to instantiate</summary>
		public Type MetricsProvider {
			get { return this.metProvider; }
		}

		/// <summary>IMetricsRepository Type to instantiate</summary>
		public Type MetricsRepository {
			get { return this.metRepository; }
		}

		/// <summary>
		/// The Logger controls where log messages go, such N queue, console, rest-service
		/// until called again, with new parameters
		/// </summary>
		public string SinkName {
			get { return sinkName; }
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary>
		public string Get( string key ) {
			// Returns null both for a missing key and while no file has been loaded.
			return this.Get( key, null );
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary>
		public bool Get( string key, bool defaultValue ) {
			// Missing, blank or non-boolean text gives defaultValue. Boolean.TryParse accepts only
			// true or false in any casing, so "1" or "yes" also give the default.
			string t = this.Get( key, null );
			if( !String.IsNullOrWhiteSpace( t ) ) {
				bool value;
				if( Boolean.TryParse( t, out value ) ) {
					return value;
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary>
		public int Get( string key, int defaultValue ) {
			// "42" gives 42, while blank, missing, non-numeric or out-of-range text gives
			// defaultValue.
			string t = this.Get( key, null );
			if( !string.IsNullOrWhiteSpace( t ) ) {
				int value;
				if( int.TryParse( t, out value ) ) {
					return value;
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary>
		public string Get( string key, string defaultValue ) {
			// With no loaded document this returns null rather than defaultValue, and the typed
			// overloads then substitute their own defaults.
			if( root == null ) {
				return null;
			}
			string value = null;
			// If the lock isn't obtained within CriticalTimeout, value stays null and defaultValue
			// is returned.
			if( Monitor.TryEnter( SyncRoot, CriticalTimeout ) ) {
				try {
					var appSettings = root.Elements( "appSettings" );
					if( appSettings != null ) {
						// The key comparison is exact and case-sensitive. The first add element
						// with that key and a value attribute wins, and later duplicates are
						// ignored.
						value = appSettings.Elements( "add" )
							.Where( e => (
								e.Attribute( "key" ) != null
								&& e.Attribute( "key" ).Value == key
								&& e.Attribute( "value" ) != null
							) )
							.Select( e => e.Attribute( "value" ).Value )
							.FirstOrDefault( );
					}
				}
				finally {
					Monitor.Exit( SyncRoot );
				}
			}
			return value ?? defaultValue;
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary>
		public Dictionary<string, string> GetSettings( ) {
			var settings = new Dictionary<string, string>( );
			IEnumerable<XElement> adds;

			if( this.root != null ) {
				if( Monitor.TryEnter( SyncRoot, CriticalTimeout ) ) {
					try {
						// Keeps only keys that start with the library prefix, compared ignoring
						// case. Keys and values are trimmed, and pairs with an empty side are
						// dropped. A key repeated in the file makes Dictionary.Add throw
						// ArgumentException.
						adds = this.root.Elements( "appSettings" ).Elements( "add" )
							.Where( e => (
								e.Attribute( "key" ) != null
								&& e.Attribute( "key" ).Value.StartsWith( "Talrelor.Lib.Logging.", StringComparison.InvariantCultureIgnoreCase )
								&& e.Attribute( "value" ) != null
						   ) );

						if( adds != null && adds.Count( ) > 0 ) {
							foreach( var item in adds ) {
								string key = item.Attribute( "key" ).Value.Trim( );
								string value = item.Attribute( "value" ).Value.Trim( );
								if( !key.Equals( string.Empty ) && !value.Equals( string.Empty ) ) {
									settings.Add( key, value );
								}
							}
						}
					}
					finally {
						Monitor.Exit( SyncRoot );
					}
				}
			}

			// Defaults fill in keys the file lacks, even when no file was loaded or the lock
			// wasn't obtained: Level becomes Error, and MaxFiles and MaxFileSize.MB both become
			// 100. These checks are case-sensitive, so a file key with different casing is kept
			// alongside the default.
			if( !settings.ContainsKey( LevelSetting ) ) {
				settings.Add( LevelSetting, LogLevel.Error.ToString( ) );
			}
			if( !settings.ContainsKey( MaxFilesSetting ) ) {
				settings.Add( MaxFilesSetting, 100.ToString( ) );
			}
			if( !settings.ContainsKey( MaxFileSizeSetting ) ) {
				settings.Add( MaxFileSizeSetting, 100.ToString( ) );
			}

			return settings;
		}

		/// <summary>
		/// Raised anytime the the configuration file is refreshed
		/// </summary>
		void Refresh( object sender, FileSystemEventArgs e ) {
			// A null event is treated as a change, while Deleted and Renamed events return without
			// reloading.
			if( e != null ) {
				switch( e.ChangeType ) {
				case WatcherChangeTypes.Changed:
				case WatcherChangeTypes.Created:
					break;
				default:
					return; // only interested in Changed or Created
				}
			}
			bool changed = false;
			var watcher = this.watcher;
			// If another thread holds SyncRoot past the timeout, this event is dropped and changed
			// stays false, so the handler isn't called.
			if( Monitor.TryEnter( SyncRoot, CriticalTimeout ) ) {
				if( watcher != null ) {
					// Events are paused so that the watcher raises nothing while the file is being
					// read. The finally block resumes them even when DoRefresh throws.
					watcher.EnableRaisingEvents = false;
				}
				try {
					changed = DoRefresh( );
				}
				finally {
					Monitor.Exit( SyncRoot );
					if( watcher != null && !this.isDisposed ) {
						watcher.EnableRaisingEvents = true;
					}
				}
			}
			// The handler runs outside the lock, only after DoRefresh reports success and only
			// when a document is held. That document may come from an earlier load if the file has
			// since disappeared.
			if( changed ) {
				if( root != null ) {
					if( this.handler != null ) {
						this.handler( this );
					}
				}
			}
		}

		/// <summary>
		/// important, don't call this from the FSW thread
		/// </summary>
		bool DoRefresh( ) {
			// A missing file counts as success and leaves root and every parsed value as they
			// were.
			if( !File.Exists( path ) ) {
				return true;
			}

			bool loaded = false;
			int attempt = 0;
			Exception lastException = null;
			// Tries at most three loads. After failure n the thread sleeps n*n*25 ms, which gives
			// 25, 100 and then 225 ms.
			while( !loaded && attempt < 3 ) {
				if( !( loaded = Load( out lastException ) ) ) {
					++attempt;
					System.Threading.Thread.Sleep( attempt * attempt * 25 );
					Debug.WriteLine( "Attempting to load configuration again", LogCategory );
				}
			}

			// Parsing happens only after a successful load, so a failed reload keeps the previous
			// root, filters, level and sink.
			if( loaded && root != null ) {
				ParseCustomSection( );
			}
			else if( lastException != null ) {
				Debug.WriteLine( "Error reloading configuration", LogCategory );
				Debug.WriteLine( Lib.Xml.XmlFactory.Encode( lastException ) );
			}
			else {
				Debug.WriteLine( "Error reloading configuration after 3 attempts", LogCategory );
			}
			return loaded;
		}

		bool Load( out Exception lastException ) {
			try {
				// root is replaced only when the whole file parses, and on an exception the
				// earlier document is kept.
				root = XElement.Load( path, LoadOptions.None );
			}
			catch( Exception ex ) {
				lastException = ex;
				return false;
			}
			lastException = null;
			return true;
		}

		void ParseCustomSection( ) {

			// clear all collections before parsing
			this.filters.Clear( );
			// The collections are rebuilt on every reload, so filters removed from the file
			// disappear. They are cleared and refilled in place, so the lists handed out by
			// Includes, Excludes and MetricsListeners show the new contents.
			this.includes.Clear( );
			this.excludes.Clear( );
			this.metListeners.Clear( );
			// The delimiter is re-read on every reload, and a missing key restores the
			// single-space default.
			this.delimeter = Get( DelimSetting, DefaultDelimeter );

			var logConfig = this.root.Element( "SelralinLogging" );
			if( logConfig != null ) {
				// filters
				var filterElements = logConfig.Elements( "filter" );
				if( filterElements != null ) {
					foreach( var item in filterElements ) {
						// Each filter element becomes one Filter. Bad attribute values take
						// Filter's defaults instead of failing the reload.
						var f = new Filter( item );
						this.filters.Add( f );
						if( f.Restriction == Filter.FilterRestriction.Include ) {
							this.includes.Add( f );
						}
						else {
							this.excludes.Add( f );
						}
					}
				}

				// metrics parsing
				var metricElement = logConfig.Element( "metrics" );
				if( metricElement != null ) {
					// Metrics are read only when an enabled attribute exists and isn't "false" in
					// any casing, so an absent attribute disables them.
					if( metricElement.Attribute( "enabled" ) != null
					&& metricElement.Attribute( "enabled" ).Value.ToLower( ) != "false" ) {

						// provider
						var provider = metricElement.Element( "provider" );
						if( provider != null ) {
							if( provider.Attribute( "assembly" ) != null && provider.Attribute( "type" ) != null ) {
								var assemblyName = provider.Attribute( "assembly" ).Value;
								// Exceptions from loading the provider's assembly aren't caught
								// here, so they leave ParseCustomSection. Assembly.GetType returns
								// null for an unknown type name.
								var assembly = GenericFactory.LoadAssembly( assemblyName );
								var typeName = provider.Attribute( "type" ).Value;
								this.metProvider = assembly.GetType( typeName );
							}
						}

						// listener
						var listeners = metricElement.Elements( "listener" );
						if( listeners != null ) {
							foreach( var item in listeners ) {
								if( item.Attribute( "assembly" ) != null && item.Attribute( "type" ) != null ) {
									try {
										var assemblyName = item.Attribute( "assembly" ).Value;
										var assembly = GenericFactory.LoadAssembly( assemblyName );
										var typeName = item.Attribute( "type" ).Value;
										// An unknown type name adds a null entry because
										// Assembly.GetType returns null. Only
										// TypeInitializationException is caught and traced, and
										// other exceptions propagate out of the reload.
										this.metListeners.Add( assembly.GetType( typeName ) );
									}
									catch( TypeInitializationException ex ) {
										Debug.WriteLine( "Failed to load Metrics listener: " + ex.Message );
									}
								}
							}
						}
					}
				}
			}

			bool hasExplicitLevel = false;
			// When UserArguments supplies a loglevel value, it takes precedence over the file's
			// Level key.
			var clp = new UserArguments( );
			string tmp = clp["loglevel"];
			// if the user didn't supply a commandline value, get it from the config file.
			if( tmp == null ) {
				tmp = Get( LevelSetting );
			}
			// With no value anywhere, the level is None and is not explicit. Any value at all
			// counts as explicit, even one that can't be parsed. Parsing ignores case and accepts
			// names or numbers, so "error" gives Error, while "loud" gives Debug.
			if( tmp == null ) {
				this.defaultLevel = LogLevel.None;
			}
			else {
				LogLevel l = LogLevel.Debug;

				// ignore the case
				if( Enum.TryParse( tmp, true, out l ) ) {
					this.defaultLevel = l;
				}
				else {
					this.defaultLevel = LogLevel.Debug;
				}
				hasExplicitLevel = true;
			}

			// The sink name follows the same precedence, command line first, and is stored
			// lower-cased.
			tmp = clp["logsink"];
			if( tmp != null ) {
				this.sinkName = tmp.ToLower( );
			}
			else {
				tmp = Get( SinkSetting );
				if( tmp != null ) {
					this.sinkName = tmp.ToLower( );
				}
			}
			// When no sink setting exists anywhere, console is chosen only if a level was given
			// explicitly. Otherwise sinkName keeps whatever value it already had.
			if( this.sinkName == null ) {
				if( hasExplicitLevel ) {
					this.sinkName = "console";
				}
			}
		}

		/// <summary>
		/// <inheritdoc/>
		/// </summary> 
		public void Set( Dictionary<string, string> settings ) {

			// Events stay off for the whole update so that the save below doesn't start a Refresh.
			// Set calls DoRefresh directly, so the change handler is not invoked for these writes.
			var watcher = this.watcher;
			if( watcher != null ) {
				watcher.EnableRaisingEvents = false;
			}

			if( Monitor.TryEnter( SyncRoot, CriticalTimeout ) ) {
				try {
					// Reloads first so that the edits apply to the file's current content.
					DoRefresh( );

					// Blank keys are skipped. An existing add element is updated in place, a
					// missing value attribute is added, and a new key appends an add element,
					// creating appSettings when none exists.
					foreach( var key in settings.Keys ) {
						if( string.IsNullOrWhiteSpace( key ) || root == null ) {
							continue;
						}

						var appSettings = root.Elements( "appSettings" ).FirstOrDefault( );
						if( appSettings == null ) {
							appSettings = new XElement( "appSettings" );
							root.Add( appSettings );
						}

						var appSetting = appSettings.Elements( "add" ).Where( e => e.Attribute( "key" ) != null && e.Attribute( "key" ).Value == key ).FirstOrDefault( );
						if( appSetting == null ) {
							appSettings.Add( new XElement( "add", new XAttribute( "key", key ), new XAttribute( "value", settings[key] ) ) );
							continue;
						}

						var attValue = appSetting.Attribute( "value" );
						if( attValue == null ) {
							appSetting.Add( new XAttribute( "value", settings[key] ) );
							continue;
						}

						attValue.Value = settings[key];
					}

					// The file is saved once after all keys are applied, and nothing is written if
					// the lock wasn't obtained.
					if( root != null ) {
						this.SaveConfiguration( root );
					}
				}
				finally {
					Monitor.Exit( SyncRoot );
				}
			}

			// Reparses so that the saved values reach defaultLevel, sinkName, delimeter and the
			// filter lists.
			if( Monitor.TryEnter( SyncRoot, CriticalTimeout ) ) {
				try {
					this.DoRefresh( );
				}
				finally {
					Monitor.Exit( SyncRoot );
				}
			}

			if( watcher != null ) {
				watcher.EnableRaisingEvents = true;
			}
		}

		void SaveConfiguration( XElement root ) {
			if( File.Exists( path ) ) {
				var fi = new FileInfo( path );
				// The read-only bit is known to be set at this point, so XOR clears it and the
				// file stays writable afterwards.
				if( ( fi.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly ) {
					// Remove the readonly attribute from the file
					fi.Attributes = fi.Attributes ^ FileAttributes.ReadOnly;
				}
			}
			int attempt = 0;
			bool saved = false;
			Exception lastException = null;
			// Uses the same three-attempt backoff as loading. A final failure is only traced, and
			// Set isn't told of it.
			while( !saved && attempt < 3 ) {
				try {
					root.Save( path, SaveOptions.None );
					saved = true;
					break;
				}
				catch( Exception ex ) {
					++attempt;
					lastException = ex;
					System.Threading.Thread.Sleep( attempt * attempt * 25 );
					Debug.WriteLine( "Attempting to save configuration again", LogCategory );
				}
			}
			if( !saved && lastException != null ) {
				Debug.WriteLine( "Error saving configuration", LogCategory );
				Debug.WriteLine( Lib.Xml.XmlFactory.Encode( lastException ) );
			}
		}
	}
}
