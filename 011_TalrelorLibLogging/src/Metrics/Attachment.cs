/*
 * Describes a file attached to a metric and keeps a copy of it. The constructor records the path
 * and byte length of an existing file, then copies it to a new temporary file whose name is kept
 * in TempFilename. That copy keeps the contents as they were when the attachment was made.
 */
namespace Talrelor.Lib.Logging.Metrics
{
	/// <summary>An attached file.</summary>
	public class Attachment
    {
        /// <summary>Backing store.</summary>
        private string comment;

        /// <summary>Backing store.</summary>
        private string filename;

        /// <summary>Backing store.</summary>
        private long size;

        /// <summary>Backing store.</summary>
        private string tempFilename;

        public Attachment(string filename)
        {
            // A missing file leaves every property unset: Filename and TempFilename stay null and
            // Size stays 0, and no exception is thrown.
            if (!System.IO.File.Exists(filename)) return;

            System.IO.FileInfo info = new System.IO.FileInfo(filename);

            Filename = filename;
            Size = info.Length;
            // The bool result is ignored, so a failed copy shows up only as a Debug log entry.
            SaveFileToTempLocation(filename);
        }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        public string Comment { get => comment; set => comment = value; }

        /// <summary>
        /// Gets the filename of the attached file.
        /// </summary>
        /// <value>The filename.</value>
        public string Filename { get => filename; private set => filename = value; }

        /// <summary>
        /// Gets the size of the attached file.
        /// </summary>
        /// <value>The size of the file.</value>
        public long Size { get => size; private set => size = value; }

        /// <summary>
        /// Gets or sets the temporary filename of the attachment.
        /// </summary>
        /// <value>The temporary filename.</value>
        public string TempFilename { get => tempFilename; set => tempFilename = value; }

        /// <summary>
        /// Saves the file to temporary location.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>Whether the save was successful.</returns>
        private bool SaveFileToTempLocation(string filename)
        {
            // Path.GetTempFileName creates an empty file with a unique name, which is why the copy
            // must pass overwrite true.
            try
            {
                // Create temp file
                TempFilename = System.IO.Path.GetTempFileName();

                // Copy file to temp location
                System.IO.File.Copy(filename, TempFilename, true);
                return true;
            }
            catch (System.Exception exc)
            {
                // Failures are caught and logged at Debug level, so copy problems never make the
                // constructor throw.
                Logger.Write(LogLevel.Debug, exc.Message);
                if (TempFilename != null)
                {
                    try { System.IO.File.Delete(TempFilename); } catch (System.Exception) { }
                    TempFilename = null;
                }
                return false;
            }
        }
    }
}
