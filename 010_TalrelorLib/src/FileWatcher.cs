using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace Talrelor.Lib
{
    /// <summary>
    /// A filewatcher.
    /// </summary>
    public class FileWatcher : IDisposable, System.ComponentModel.ISupportInitialize
    {
        /// <summary>
        /// The Default Threshold
        /// </summary>
        public const int DefaultThreshold = 100; // ms

        private const int CriticalTimeout = 200; // ms
        private Dictionary<string, SelralinDateTime> events;
        private FileSystemWatcher watcher;
        private bool disposed;
        private int threshold;
        private FileSystemEventHandler onChangedHandler;
        private FileSystemEventHandler changedHandlers;
        private FileSystemEventHandler onCreatedHandler;
        private FileSystemEventHandler createdHandlers;
        private FileSystemEventHandler onDeletedHandler;
        private FileSystemEventHandler deletedHandlers;
        private RenamedEventHandler onRenamedHandler;
        private RenamedEventHandler renamedHandlers;
        private static object sync;

        /// <summary>
        /// Initializes static members of the <see cref="FileWatcher"/> class.
        /// </summary>
        static FileWatcher()
        {
            sync = new object();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileWatcher"/> class.
        /// </summary>
        public FileWatcher()
            : this("", "*.*")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileWatcher"/> class.
        /// </summary>
        /// <param name = "path">The directory to monitor, in standard or Universal
        /// naming convention (UNC) notation.</param>
        public FileWatcher(string path)
            : this(path, "*.*")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileWatcher"/> class.
        /// </summary>
        /// <param name = "path">The directory to monitor, in standard or Universal
        /// naming convention (UNC) notation.</param>
        /// <param name = "filter">The type of files to watch. For example, "*.txt"
        /// watches for changes to all text files.</param>
        public FileWatcher(string path, string filter)
        {
            if (string.IsNullOrEmpty(path))
                watcher = new FileSystemWatcher() { Filter = filter };
            else
                watcher = new FileSystemWatcher(path, filter);
            events = new Dictionary<string, SelralinDateTime>();
            threshold = DefaultThreshold;

            disposed = false;
        }

        /// <summary>
        /// Releases all the resources used by the <see cref="FileWatcher"/> object.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                if (watcher != null)
                {
                    watcher.Dispose();
                    watcher = null;
                }
            
                disposed = true;
            }
        }

        /// <summary>
        /// Occurs when a file or directory in the specified <see cref="Path"/> is changed.
        /// </summary>
        public event FileSystemEventHandler Changed
        {
            add
            {
                if (changedHandlers == null)
                {
                    onChangedHandler = new FileSystemEventHandler(OnChanged);
                    watcher.Changed += onChangedHandler;
                }
                changedHandlers += value;
              }

            remove
            {
                changedHandlers -= value;
                if (changedHandlers == null)
                {
                    watcher.Changed -= onChangedHandler;
                    onChangedHandler = null;
                }
            }
        }

        /// <summary>
        /// Occurs when a file or directory in the specified <see cref="Path"/> is created.
        /// </summary>
        public event FileSystemEventHandler Created
        {
            add
            {
                if (createdHandlers == null)
                {
                    onCreatedHandler = new FileSystemEventHandler(OnCreated);
                    watcher.Created += onCreatedHandler;
                }
                createdHandlers += value;
            }

            remove
            {
                createdHandlers -= value;
                if (createdHandlers == null)
                {
                    watcher.Created -= onCreatedHandler;
                    onCreatedHandler = null;
                }
            }
        }

        /// <summary>
        /// Occurs when a file or directory in the specified <see cref="Path"/> is deleted.
        /// </summary>
        public event FileSystemEventHandler Deleted
        {
            add
            {
                if (deletedHandlers == null)
                {
                    onDeletedHandler = new FileSystemEventHandler(OnDeleted);
                    watcher.Deleted += onDeletedHandler;
                }
                deletedHandlers += value;
            }

            remove
            {
                deletedHandlers -= value;
                if (deletedHandlers == null)
                {
                  watcher.Deleted -= onDeletedHandler;
                    onDeletedHandler = null;
                }
            }
        }

        /// <summary>
        /// Occurs when the instance of <see cref="FileWatcher"/> is unable to continue
        /// monitoring changes or when the internal buffer overflows.
        /// </summary>
        public event ErrorEventHandler Error
        {
            add
            {
                watcher.Error += value;
            }

            remove
            {
                watcher.Error -= value;
            }
        }

        /// <summary>
        /// Occurs when a file or directory in the specified <see cref="Path"/> is renamed.
        /// </summary>
        public event RenamedEventHandler Renamed
        {
            add
            {
                if (renamedHandlers == null)
                {
                    onRenamedHandler = new RenamedEventHandler(OnRenamed);
                    watcher.Renamed += onRenamedHandler;
                }
                renamedHandlers += value;
            }

            remove
            {
                renamedHandlers -= value;
                if (renamedHandlers == null)
                {
                    watcher.Renamed -= onRenamedHandler;
                    onRenamedHandler = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="FileWatcher"/> is enabled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public bool EnableRaisingEvents
        {
            get { return watcher.EnableRaisingEvents; }
            set { watcher.EnableRaisingEvents = value; }
        }

        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        public string Filter
        {
            get { return watcher.Filter; }
            set { watcher.Filter = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include subdirectories.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [include sub directories]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeSubdirectories
        {
            get { return watcher.IncludeSubdirectories; }
            set { watcher.IncludeSubdirectories = value; }
        }

        /// <summary>
        /// Gets or sets the size of the internal buffer.
        /// </summary>
        /// <value>The size of the internal buffer.</value>
        public int InternalBufferSize
        {
            get { return watcher.InternalBufferSize; }
            set { watcher.InternalBufferSize = value; }
        }

        /// <summary>
        /// Gets or sets the notify filter.
        /// </summary>
        /// <value>The notify filter.</value>
        public NotifyFilters NotifyFilter
        {
            get { return watcher.NotifyFilter; }
            set { watcher.NotifyFilter = value; }
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path
        {
            get { return watcher.Path; }
            set { watcher.Path = value; }
        }

        /// <summary>
        /// Gets or sets the site.
        /// </summary>
        /// <value>The site.</value>
        public ISite Site
        {
            get { return watcher.Site; }
            set { watcher.Site = value; }
        }

        /// <summary>
        /// Gets or sets the synchronizing object.
        /// </summary>
        /// <value>The synchronizing object.</value>
        public ISynchronizeInvoke SynchronizingObject
        {
            get { return watcher.SynchronizingObject; }
            set { watcher.SynchronizingObject = value; }
        }

        /// <summary>
        /// Gets or sets the threshold.
        /// </summary>
        /// <value>The threshold.</value>
        public int Threshold
        {
            get
            {
                return threshold;
            }
            set
            {
                threshold = value;
            }
        }

        /// <summary>
        /// Begins the init.
        /// </summary>
        public void BeginInit()
        {
            watcher.BeginInit();
        }

        /// <summary>
        /// Ends the init.
        /// </summary>
        public void EndInit()
        {
            watcher.EndInit();
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            OnChanged(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.IO.FileSystemWatcher.Changed"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.IO.FileSystemEventArgs"/> that contains the event data.</param>
        protected void OnChanged(FileSystemEventArgs e)
        {
            bool newEvent = false;
            FileSystemEventHandler handlers = null;

            if (Monitor.TryEnter(sync, CriticalTimeout))
            {
                try
                {
                    handlers = changedHandlers;
                    if (handlers != null)
                    {
                        newEvent = this.IsNewEvent("C" + e.FullPath);
                    }
                }
                finally
                {
                    Monitor.Exit(sync);
                }
            }

            if (newEvent)
            {                
                if ((watcher.SynchronizingObject != null) && watcher.SynchronizingObject.InvokeRequired)
                    watcher.SynchronizingObject.BeginInvoke(handlers, new object[] { this, e });
                else
                    handlers(this, e);
            }
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            OnCreated(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.IO.FileSystemWatcher.Created"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.IO.FileSystemEventArgs"/> that contains the event data.</param>
        protected void OnCreated(FileSystemEventArgs e)
        {
            FileSystemEventHandler handlers = null;

            if (Monitor.TryEnter(sync, CriticalTimeout))
            {
                try
                {
                    bool newEvent;

                    if (createdHandlers != null)
                    {
                        newEvent = this.IsNewEvent("N" + e.FullPath);

                        if (newEvent)
                            handlers = createdHandlers;
                    }
                }
                finally
                {
                    Monitor.Exit(sync);
                }
            }

            if (handlers != null)
            {
                if ((watcher.SynchronizingObject != null) && watcher.SynchronizingObject.InvokeRequired)
                    watcher.SynchronizingObject.BeginInvoke(handlers, new object[] { this, e });
                else
                    handlers(this, e);
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            OnDeleted(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.IO.FileSystemWatcher.Deleted"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.IO.FileSystemEventArgs"/> that contains the event data.</param>
        protected void OnDeleted(FileSystemEventArgs e)
        {
            FileSystemEventHandler handlers = null;

            if (Monitor.TryEnter(sync, CriticalTimeout))
            {
                try
                {
                    bool newEvent;

                    if (deletedHandlers != null)
                    {
                        newEvent = this.IsNewEvent("D" + e.FullPath);

                        if (newEvent)
                            handlers = deletedHandlers;
                    }
                }
                finally
                {
                    Monitor.Exit(sync);
                }
            }

            if (handlers != null)
            {
                if ((watcher.SynchronizingObject != null) && watcher.SynchronizingObject.InvokeRequired)
                    watcher.SynchronizingObject.BeginInvoke(handlers, new object[] { this, e });
                else
                    handlers(this, e);
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            OnRenamed(e);
        }

        /// <summary>
        /// Raises the <see cref="E:System.IO.FileSystemWatcher.Renamed"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.IO.RenamedEventArgs"/> that contains the event data.</param>
        protected void OnRenamed(RenamedEventArgs e)
        {
            RenamedEventHandler handlers = null;

            if (Monitor.TryEnter(sync, CriticalTimeout))
            {
                try
                {
                    bool newEvent;

                    if (renamedHandlers != null)
                    {
                        newEvent = this.IsNewEvent("R" + e.FullPath);

                        if (newEvent)
                            handlers = renamedHandlers;
                    }
                }
                finally
                {
                    Monitor.Exit(sync);
                }
            }

            if (handlers != null)
            {
                if ((watcher.SynchronizingObject != null) && watcher.SynchronizingObject.InvokeRequired)
                    watcher.SynchronizingObject.BeginInvoke(handlers, new object[] { this, e });
                else
                    handlers(this, e);
            }
        }

        private bool IsNewEvent(string key)
        {
            bool res = false;

            if (events.ContainsKey(key))
            {
                SelralinDateTime now = SelralinDateTime.Now;

                SelralinTimeSpan elapsed = now.Subtract(events[key]);

                res = elapsed.TotalMilliseconds > threshold;

                events[key] = now;
            }
            else
            {
                events.Add(key, SelralinDateTime.Now);

                res = true;
            }

            return res;
        }
        /// <summary>
        /// Synchronously waits for a file system change to occur.
        /// </summary>
        /// <param name = "changeType">A bitwise combination of the enumeration values that
        /// determines the type of file system change to wait for.</param>
        /// <returns>A <see cref="WaitForChangedResult"/> that contains information about the
        /// file system change that occurred.</returns>
        public WaitForChangedResult WaitForChanged(WatcherChangeTypes changeType)
        {
            return watcher.WaitForChanged(changeType);
        }

        /// <summary>
        /// Synchronously waits for a file system change to occur.
        /// </summary>
        /// <param name = "changeType">A bitwise combination of the enumeration values that
        /// determines the type of file system change to wait for.</param>
        /// <param name = "timeout">The time (in milliseconds) to wait before timing out.</param>
        /// <returns>A <see cref="WaitForChangedResult"/> that contains information about the
        /// file system change that occurred.</returns>
        public WaitForChangedResult WaitForChanged(WatcherChangeTypes changeType, int timeout)
        {
            return watcher.WaitForChanged(changeType, timeout);
        }
    }
}
