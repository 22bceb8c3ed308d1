/*
 * Writes log lines through a TextWriterTraceListener to a text file and moves on to numbered files
 * once the file grows past a byte limit. The constructor expands path tokens, then picks the file
 * to resume in by finding the newest matching file and its trailing number. Every write goes
 * through WriteLine(string), which under a lock counts writes and checks the file size on every
 * hundredth one. A roll closes the current writer, opens the next free numbered file, writes a
 * notice on each side and deletes the oldest files beyond the file limit. The fields fileName,
 * currentFileIndex, fileInfo and writer describe the active file and change together on each roll.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
    
namespace Talrelor.Lib.Logging
{
	/// <summary>
	/// An implementation of the Sink design pattern to write log entries to a common log file
	/// </summary>
	public class TextFileSink: SinkBase
	{	
		public const int DefaultMaxFiles = 100;
		public const int DefaultMaxFileSizeInMb = 100;
		/// <summary>
		/// Sizes use decimal megabytes: the default limit of 100 becomes 100 * 1000000 =
		/// 100,000,000 bytes.
		/// </summary>
		const int MB = 1000000;

        /// <summary>
        /// Set once by the static constructor from the entry assembly's file name; a program named
        /// Tool gets Talrelor\logs\Tool.log under the common application data folder.
        /// </summary>
        public static readonly string DefaultFileName;
        /// <summary>
        /// File searches in GetFirstFilename and CleanOldFiles match only this extension, whatever
        /// extension the configured path has.
        /// </summary>
        public static readonly string DefaultFileExt = ".log";

        protected FileStream stream;
        protected string fileName;
		
		/// <summary>
		/// The TraceListener-derived object that performs the write operations
		/// </summary>
		private TextWriterTraceListener writer;		
		/// <summary>
		/// The expanded configured path; rolled names are built from its directory, name and
		/// extension, so it stays fixed after construction.
		/// </summary>
		private readonly string baseFileName;
		private FileInfo fileInfo;
		/// <summary>
		/// Number of the active rolled file, 0 meaning the unnumbered base file; each roll advances
		/// it past any index whose file already exists.
		/// </summary>
		private int currentFileIndex;
		/// <summary>
		/// Counts writes so that the file size is checked only on every hundredth write instead of
		/// on each line.
		/// </summary>
		private int writeCount;
		private int maxFiles;
		private long maxFileSize;
		private bool isDisposed;
		/// <summary>
		/// Guards writer and the roll state; WriteLine(string) holds it for both the size check and
		/// the write.
		/// </summary>
		private readonly object sync;

        static TextFileSink()
        {
            // The default log name comes from the entry assembly, or from the calling assembly
            // when there is no entry assembly.
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            if (asm == null)  // unit tests this is null
                asm = System.Reflection.Assembly.GetCallingAssembly();

            DefaultFileName = ExpandFilename($"$CommonApplicationData$\\Talrelor\\logs\\{Path.GetFileNameWithoutExtension(asm.CodeBase)}{DefaultFileExt}", false);
        }
        /// <summary>
        /// Creates a new instance of the TextFileSink class.
        /// </summary>
        /// <remarks>
        /// Default maximum file size is 100 MBytes and default maximum number of archive files is 100.
        /// </remarks>
        /// <param name="fileName">The full path to a log file</param>
        public TextFileSink(string fileName)
            : this(fileName, DefaultMaxFileSizeInMb, DefaultMaxFiles)
        {
        }
        /// <summary>
		/// Creates a new instance of the TextFileSink class.
		/// </summary>
		/// <remarks>
		/// Default maximum number of archive files is 100.
		/// </remarks>
		/// <param name="fileName">The full path to a log file</param>
		/// <param name="maxFileSizeInMb">The maximum log file size in Mbytes.</param>
		[Obsolete("Use the TextFileSink(string,int,int) constructor instead")]
		public TextFileSink(string fileName, int maxFileSizeInMb) : this(fileName, maxFileSizeInMb, DefaultMaxFiles)
		{
		}
		
		/// <summary>
		/// Creates a new instance of the TextFileSink class.
		/// </summary>
		/// <param name="fileName">The full path to a log file</param>
		/// <param name="maxFileSizeInMb">The maximum log file size in Mbytes.</param>
        /// <param name="maxFiles">The maximum number of archive files to keep on disk</param>
		public TextFileSink(string fileName, int maxFileSizeInMb, int maxFiles)
			: this(fileName, maxFileSizeInMb, maxFiles, false)
		{
		}

        /// <summary>
        /// If opening the file fails, the error goes to Debug output and writer stays null, so
        /// later writes fail and are reported on the console instead of throwing to the caller.
        /// </summary>
        protected TextFileSink(string path, int maxFileSizeInMb, int maxFiles, bool useStream)
		{
			Name = "textfilesink";
			this.maxFiles = maxFiles;
            // Set before GetFirstFilename below, which reads it: a limit of zero keeps the given
            // path and skips the search for numbered files.
            this.maxFileSize = (long)maxFileSizeInMb * MB;
            string fullPath = ExpandFilename(path, false);
			
			this.baseFileName = fullPath;
			// Also sets currentFileIndex from the newest existing file, so later rolls continue
			// the numbering.
			this.fileName = GetFirstFilename(fullPath);
			
			// Tracks the size of the active file for the periodic checks; it is replaced whenever
			// the log rolls.
			this.fileInfo = new FileInfo(fileName);
	
            this.sync = new object();
            this.isDisposed = false;
			this._UnitTesting = false;
            try
			{
                if (useStream)
                {
                    // Append keeps earlier content when resuming in an existing file, and
                    // ReadWrite sharing lets other readers and writers open the file meanwhile.
                    stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				    this.writer = new TextWriterTraceListener(stream);
                }
                else
                {
                    this.writer = new TextWriterTraceListener(fileName);
				}
			}
			catch(Exception e)
			{
                System.Diagnostics.Debug.WriteLine("Failed to create TextFileSink for [" + fileName + "]", SelralinLogger.DefaultCategory);
                System.Diagnostics.Debug.WriteLine(Talrelor.Lib.Xml.XmlFactory.Encode(e), SelralinLogger.DefaultCategory);
			}
		}

        /// <summary>
        /// Expands Environment variables in the filename
        /// </summary>
        /// <param name="filename">Filename to be expanded</param>
        /// <param name="showAppDomain">If true, the AppDomain ID will be part of the filename</param>
        /// <returns>The expanded filename</returns>
        private static string ExpandFilename(string filename, bool showAppDomain)
        {
            // Any exception ends the token handling but keeps the replacements done so far; a name
            // with no $...$ pair gets here through the Substring call below and is returned
            // unchanged, apart from being made absolute.
            try
            {

                if (filename.Contains("$SessionStartDateTime$"))
                {
                    // The current time text is cut at its first '.', then '/' becomes '-', ':'
                    // becomes '.' and spaces become '@', and the result is wrapped in braces to
                    // give text usable in a file name.
                    string dtStr = SelralinDateTime.Now.ToString();
                    dtStr = dtStr.Split('.')[0];
                    dtStr = dtStr.Replace("/", "-");
                    dtStr = dtStr.Replace(":", ".");
                    dtStr = dtStr.Replace(" ", "@");
                    dtStr = "{" + dtStr + "}";
                    filename = filename.Replace("$SessionStartDateTime$", dtStr);
                }
                // Characters not allowed in file names are replaced so the AppDomain's friendly
                // name can be embedded in the path.
                string friendlyName = CleanFilename(AppDomain.CurrentDomain.FriendlyName);

                if (filename.Contains("$ID$"))
                {
                    // The default AppDomain, Id 1, adds nothing: app$ID$.log becomes app.log there
                    // and app_Worker.log in a domain named Worker.
                    if (AppDomain.CurrentDomain.Id == 1)
                        filename = filename.Replace("$ID$", "");
                    else
                        filename = filename.Replace("$ID$", "_" + friendlyName);
                }
                else
                {
                    if (showAppDomain && AppDomain.CurrentDomain.Id != 1)
                    { // if filename does not contain $ID$ enhance it by appdomain (first appdomain not included)
                        // The domain name goes before the last dot, so app.log becomes
                        // app_Worker.log; without a dot it is appended.
                        int extLoc = filename.LastIndexOf(".");
                        if (extLoc != -1)
                            filename = filename.Insert(extLoc, "_" + friendlyName);
                        else
                            filename = filename + "_" + friendlyName;
                    }
                }
                
                // Only the first $...$ pair is examined; if its text names an
                // Environment.SpecialFolder, such as $CommonApplicationData$, it is replaced by
                // that folder's path, otherwise the name is left as it is.
                int i1 = filename.IndexOf("$", 0);
                int i2 = filename.IndexOf("$", i1 + 1);
                string folderName = filename.Substring(i1 + 1, i2 - i1 - 1);

                Environment.SpecialFolder us;
                if (Enum.TryParse(folderName, out us))
                {
                    filename = filename.Replace("$" + folderName + "$", Environment.GetFolderPath(us));
                }
            }
            catch 
            {
            }

            // Relative names are resolved against the current directory.
            if (!Path.IsPathRooted(filename))
                filename = Path.GetFullPath(filename);

            return filename;
        }
        private static string CleanFilename(string fileName)
        {
            // Change illegal filename chars to underline
            string illegals = new string(Path.GetInvalidFileNameChars());

            StringBuilder sb = new System.Text.StringBuilder(fileName);
            for (int i = 0; i < sb.Length; i++)
                if (illegals.IndexOf(sb[i]) >= 0)
                    sb[i] = '_';

            return sb.ToString();
        }
        /// <summary>
        /// Chooses the file to write to at startup: a new or under-limit file is resumed, while a
        /// full one is followed by the next number.
        /// </summary>
        private string GetFirstFilename(string path)
		{
			// If directory does not exist, create it to prevent exceptions throw by the TextWriterTraceListener calls
            string d = Path.GetDirectoryName(path);
            if (!String.IsNullOrEmpty(d) && !Directory.Exists(d))
                    Directory.CreateDirectory(d);
			
			if (maxFileSize == 0) 
			{
				return path;
			}
			
            // Matches the base name followed by anything and .log, so app.log, app1.log and
            // app12.log all count.
            string[] fileNames = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "*" + DefaultFileExt);
			if (fileNames != null && fileNames.Length > 0)
			{
                FileInfo fi;
                // The most recently written match is taken as the file last in use.
                if (fileNames.Length == 1)
                    fi = new FileInfo(fileNames[0]);
                else
                    fi = (from fn in fileNames select new FileInfo(fn)).OrderBy(e => e.LastWriteTimeUtc).Last();

                string fn1 = Path.GetFileNameWithoutExtension(path);
                string fn2 = Path.GetFileNameWithoutExtension(fi.FullName);

                int m;
                // The text after the base name must be a number: for app7.log against app.log it
                // is 7, while for app.log itself it is empty, so the index becomes 0.
                if (fn2.Length > fn1.Length &&
                    Int32.TryParse(fn2.Substring(fn1.Length), out m))
				{
					currentFileIndex = m;
				}
				else
				{
					currentFileIndex = 0;
				}
				
                string filename;

                // With a 100 MB limit, if app7.log holds 120,000,000 bytes the index becomes 8 and
                // app8.log is used; if it holds less, writing resumes in app7.log.
                if (fi.Length < maxFileSize)
				{
                    filename = fi.FullName;
				} 
				else
				{
                    filename = Path.Combine(Path.GetDirectoryName(path), fn1 + (++currentFileIndex) + DefaultFileExt);
				}
                return filename;
			}
			else
			{
				// With no earlier files, logging starts in the configured path itself.
				this.currentFileIndex = 0;
				return path;
			}
		}
		
        ~TextFileSink()
        {
            Dispose();
        }

        /// <summary>
        /// Releases resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // isDisposed makes repeated calls, including the one from the finalizer, release
            // resources only once.
            if (!isDisposed)
            { // Finalize or Close or direct Dispose
                Dispose(true);

                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

		/// <summary>
        /// Releases resources used by this instance.
		/// </summary>
        protected override void Dispose(bool disposing)
        {
            // The null checks let Dispose follow Close, which has already released and cleared
            // both fields.
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
			if (writer != null)
			{
                writer.Dispose();
                writer = null;
			}
			base.Dispose(disposing);
		}

        internal string Filename {
            get {
                return fileName;
            }
        }

        /// <summary>
        /// Close this sink, releasing all resources
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
                stream = null;
            }
            if (writer != null)
            {
                writer.Close();
                writer.Dispose();
                writer = null;
            }
        }

        /// <summary>
        /// Determine whether or not this sink has the same configuration as that sink
        /// </summary>
        /// <param name="configuration">The configuration of the sink to compare to</param>
        /// <returns>A value indicating whether or not the properties of the sink or equal the properties of the argument sink</returns>
        public override bool EqualsConfiguration(ILoggerConfiguration configuration)
        {
            if (base.EqualsConfiguration(configuration))
            {
                Configuration configuration1 = configuration as Configuration;
                // Both paths are made absolute and lowercased, so relative forms or differing case
                // of the same path still match. The configured name may be the file the sink
                // resumed in (SelralinLogger keeps that) or its base name.
                if (configuration1 != null && (System.IO.Path.GetFullPath(this.fileName).ToLower().Equals(System.IO.Path.GetFullPath(configuration1.Filename).ToLower())
                    || System.IO.Path.GetFullPath(this.baseFileName).ToLower().Equals(System.IO.Path.GetFullPath(ExpandFilename(configuration1.Filename, false)).ToLower())))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the name of the file being written, which the roll notices report; subclasses may
        /// return another name.
        /// </summary>
        protected virtual string GetActiveLogFile()
        {
            return this.fileName;
        }

        /// <summary>
        /// Provides a dictionary for the sink to retrieve name value pairs from in order to configure certain properties.
        /// </summary>
        /// <param name="settings">A dictionary of settings that the sink might need</param>
        public override void Set(Dictionary<string, string> settings)
        {
            // Each limit falls back to its default when its key is missing or not an integer, so
            // an empty dictionary restores 100 files and 100,000,000 bytes. The new limits apply
            // from the next size check; the open file is kept.
            bool configured = false;

            int i;
            if (settings.ContainsKey("Talrelor.Lib.Logging.MaxFiles"))
            {
                if (int.TryParse(settings["Talrelor.Lib.Logging.MaxFiles"], out i))
                {
                    this.maxFiles = i;
                    configured = true;
                }
            }

            if (!configured)
            {
                this.maxFiles = TextFileSink.DefaultMaxFiles;
            }

            configured = false;
            if (settings.ContainsKey("Talrelor.Lib.Logging.MaxFileSize.MB"))
            {
                if (int.TryParse(settings["Talrelor.Lib.Logging.MaxFileSize.MB"], out i))
                {
                    // A value of 5, for example, gives 5,000,000 bytes.
                    this.maxFileSize = (long)i * MB;
                    configured = true;
                }
            }

            if (!configured)
            {
                this.maxFileSize = (long)TextFileSink.DefaultMaxFileSizeInMb * MB;
            }
        }
        /// <summary>
        /// Called by the Logger to write an entry to the log file.
        /// </summary>
        /// <param name="entry">The entry to write</param>
        protected override void WriteLine(LogEntry entry)
        {
            try
            {
                // A line is the entry's header, its message and, when present, its properties,
                // with Delimeter passed to the header and property formatting.
                StringBuilder message = new StringBuilder();
                message.Append(entry.MakeHeader(Delimeter));
                message.Append(entry.Message);
                if (entry.Properties != null)
                    message.Append(entry.MakeProperties(Delimeter));

                WriteLine(message.ToString());
            }
            catch
            {
                // A failure here drops the entry and is reported on the console; nothing is thrown
                // to the caller.
                System.Console.WriteLine("*** LOGGING ERROR - TextFileSink failed to write to Logger");
                System.Console.WriteLine("*** LOGGING ERROR - Removed " + Name + " from Logger");
            }
        }

		/// <summary>
		/// Writes a message to the trace listener and flushes the output buffer
		/// </summary>
        /// <param name="message">A string message</param>
        public override void WriteLine(string message)
		{
            try
            {
                lock (sync)
                {
                    // A limit of zero or less turns rolling off.
                    if (maxFileSize > 0L)
                        RollLogOnSizeLimitExceeded();

                    writer.WriteLine(message);
                    // Flushing after each line keeps the file on disk current, which the size
                    // check depends on.
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine("*** LOGGING ERROR - TextFileSink failed to write to Logger");
                System.Console.WriteLine("*** LOGGING ERROR - Removed " + Name + " from Logger");
            }
		}

        protected virtual bool RollLogOnSizeLimitExceeded()
        {
            bool logRolled = false;

            // The i > 0 test keeps checks from running if the counter wraps to a negative value.
            int i = ++writeCount;
            // check. if every 100 times, and length > max
            if (i > 0 && i % 100 == 0)
            { // refresh file info
                fileInfo.Refresh();
                if (fileInfo.Length > maxFileSize || _UnitTesting)
                {
                    string currFileName = this.GetActiveLogFile();

                    try
                    {
                        // create the new file name
                        string dir = Path.GetDirectoryName(baseFileName);
                            dir = Path.Combine(dir, Path.GetFileNameWithoutExtension(baseFileName));
                        string currentLogFileName = String.Empty;
                        // Advances the index until a name is free: with base C:\logs\app.log and
                        // index 7 the candidate is C:\logs\app8.log, then app9.log if that one
                        // exists.
                        do
                        {
                            currentLogFileName = dir;
                            currentLogFileName += ++this.currentFileIndex;
                            currentLogFileName += Path.GetExtension(baseFileName);
                        } while (File.Exists(currentLogFileName));                        
                        dir = currentLogFileName;

                        // notify
                        this.WriteLine(new LogEntry(LogLevel.Info, "LOG", $"Log file has exceeded maximum size. Logging continued in {dir}"));
                        // The notice passes back through WriteLine on this thread, and the lock is
                        // re-entrant. At count 100 the nested write raises it to 101, which is no
                        // check point, so no second roll starts. Undoing the increment keeps
                        // notices from shifting the hundred-write cycle.
                        --this.writeCount;
                        // The first notice goes to the old file; the second, written after
                        // RollLog, starts the new one.
                        this.RollLog(dir);
                        this.WriteLine(new LogEntry(LogLevel.Info, "LOG", $"Logging continued from {currFileName}"));
                        --this.writeCount;
                        // set file name again
                        fileName = dir;

                        // Cleanup runs only after the new file is active, so the file just closed
                        // is counted among those kept or deleted by age.
                        logRolled = true;
                        // clean old files
                        CleanOldFiles(baseFileName);
                    }
                    catch (Exception ex)
                    {
                        // Errors are written through the current writer, which is the new one if
                        // RollLog had already run.
                        this.WriteLine(new LogEntry(LogLevel.Error, "LOG", $"Could not archive log: {currFileName}"));
                        this.WriteLine(ex);
                    }
                }
            }
            return logRolled;
            
        }
        protected void RollLog(string newLogFileName)
        {
            // Closing the listener also closes the stream it writes to.
            writer.Close();
            writer.Dispose();

            // The caller's loop picked a name with no existing file, so OpenOrCreate creates it;
            // read and write sharing lets others open it too.
            stream = new FileStream(newLogFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            writer = new TextWriterTraceListener(stream);
            // Later size checks measure the new file.
            fileInfo = new FileInfo(newLogFileName);
        }

		private void CleanOldFiles(string basePath)
		{
			// A limit of zero keeps every file.
			if (this.maxFiles == 0)
			{
				return;
			}
			
			string[] fileNames = Directory.GetFiles(Path.GetDirectoryName(basePath), Path.GetFileNameWithoutExtension(basePath) + "*" + DefaultFileExt);
			if (fileNames != null && fileNames.Length > this.maxFiles)
			{
                // Keeps the maxFiles newest files by last write time and deletes the rest: with
                // 103 matches and a limit of 100, the 3 oldest are removed.
                IEnumerable<FileInfo> list = (from fn in fileNames select new FileInfo(fn)).OrderBy(e => e.LastWriteTimeUtc).Take(fileNames.Length - maxFiles);
                foreach (FileInfo fi in list)
				{
					// A failed delete is ignored so that the remaining files are still tried.
					try
					{
                        if (File.Exists(fi.FullName))
						{
                            // The read-only flag is toggled only when it is set, clearing it,
                            // since File.Delete cannot remove a read-only file.
                            if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
							{
                                fi.Attributes ^= FileAttributes.ReadOnly;
							}
                            File.Delete(fi.FullName);
						}
					}
					catch {}
				}
			}
		}

        /// <summary>
        /// When true, every hundredth write rolls the log regardless of size.
        /// </summary>
        internal bool _UnitTesting { get; set; }
        internal int _MaxFiles { get { return this.maxFiles; } }
        internal long _MaxFileSize { get { return this.maxFileSize; } }
	}
}
