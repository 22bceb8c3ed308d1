/*
 * Records where a log entry came from. App domain and process values are read once per AppDomain
 * by the static constructor and copied into every instance, while thread ID, thread name and
 * machine name are read each time an instance is constructed, so a Context describes the thread
 * that created it. Level and category are supplied by the caller or left at None and empty. Filter
 * derives from this class and reuses these fields as match criteria, and LogEntry forwards its
 * runtime properties to one Context instance.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Serialization;

namespace Talrelor.Lib.Logging {
	/// <summary>Runtime information used to classify LogEntries</summary>
	[Serializable]
	[DataContract( Name="logContext", Namespace=Talrelor.Lib.Logging.Resources.Namespace )]
	internal class Context {
		/// <summary>
		/// These values don't change for the life of the AppDomain, so caching them avoids a
		/// Process lookup for every instance.
		/// </summary>
		private static readonly int ctxDomainID;
		private static readonly string ctxDomainName;
		private static readonly int ctxProcessID;
		private static readonly string ctxProcessName;

		///<summary>Global AppDomain ID</summary
		[DataMember]
		protected int appDomainID;
		///<summary>Global AppDomain Name</summary
		[DataMember]
		protected string appDomainName;
		///<summary>Category to group log messages by</summary
		[DataMember]
		protected string category;
		///<summary>Log Level</summary>
		[DataMember]
		protected LogLevel level;
		///<summary>Name of executing machine</summary
		[DataMember]
		protected string machineName;
		///<summary>ID of executing OS Process </summary
		[DataMember]
		protected int processID;
		///<summary>Name of executiong OS Process </summary
		[DataMember]
		protected string processName;
		///<summary>ID of executing OS Thread </summary
		[DataMember]
		protected int threadID;
		///<summary>OS Thread Name </summary
		[DataMember]
		protected string threadName;

		static Context( ) {
			var domain = AppDomain.CurrentDomain;

			ctxDomainID = domain.Id;
			ctxDomainName = domain.FriendlyName;
			// The Process object holds an OS handle, so it is disposed as soon as the ID and name
			// have been copied out.
			using( var process = Process.GetCurrentProcess( ) ) {
				ctxProcessID = process.Id;
				ctxProcessName = process.ProcessName;
			}
		}

		/// <summary>Constucts a Context object with all parameters will a default value</summary > 
		public Context( ) {
			this.appDomainID = ctxDomainID;
			this.appDomainName = ctxDomainName;
			this.processID = ctxProcessID;
			this.processName = ctxProcessName;
			// These come from the constructing thread, so a Context made on a worker thread
			// records that worker. Thread.Name is null unless the thread was given a name.
			this.threadID = Thread.CurrentThread.ManagedThreadId;
			this.threadName = Thread.CurrentThread.Name;
			this.category = string.Empty;
			// None and an empty category are the values that Filter.Allow treats as unconstrained,
			// and Filter's constructors chain through here.
			this.level = LogLevel.None;
			this.machineName = Environment.MachineName;
		}
		/// <summary>Constucts with the specified values</summary > 
		public Context( LogLevel level, string category )
			: this( ) {
			// This runs after the parameterless constructor, so only level and category are
			// overridden and all runtime fields still describe the current thread.
			this.level = level;
			this.category = category;
		}

		/// <summary>Global AppDomain ID</summary
		public int AppDomainID {
			get { return this.appDomainID; }
			internal set { this.appDomainID = value; }
		}

		/// <summary>Global AppDomain Name</summary
		public string AppDomainName {
			get { return this.appDomainName; }
			internal set { this.appDomainName = value; }
		}

		/// <summary>Category to group log messages by</summary
		public string Category {
			get { return this.category; }
			internal set { this.category = value; }
		}

		/// <summary>Log Level</summary>
		public LogLevel Level {
			get { return this.level; }
			internal set { this.level = value; }
		}

		/// <summary>Name of executing machine</summary
		public string MachineName {
			get { return this.machineName; }
			internal set { this.machineName = value; }
		}

		/// <summary>ID of executing OS Process </summary
		public int ProcessID {
			get { return this.processID; }
			internal set { this.processID = value; }
		}
		/// <summary>Name of executiong OS Process </summary
		public string ProcessName {
			get { return this.processName; }
			internal set { this.processName = value; }
		}
		/// <summary>ID of executing OS Thread </summary
		public int ThreadID {
			get { return this.threadID; }
			internal set { this.threadID = value; }
		}

		/// <summary>OS Thread Name </summary
		public string ThreadName {
			get { return this.threadName; }
			internal set { this.threadName = value; }
		}

		/// <summary> Creates a clone of this Context</summary> 
		public Context Clone( ) {
			// The parameterless constructor first refills every runtime field from the current
			// thread and process. The initializer then overwrites each listed field with this
			// instance's value.
			return new Context( ) {
				appDomainID = this.appDomainID,
				appDomainName = this.appDomainName,
				category = this.category,
				level = this.level,
				machineName = this.machineName,
				processID = this.processID,
				processName = this.processName,
				threadID = this.threadID,
				threadName = this.threadName
			};
		}
	}
}
