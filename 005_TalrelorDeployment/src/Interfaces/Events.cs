/*
 * Event-argument classes that carry the data of deployment and file-check events from the code
 * that raises them to the handlers. Each class keeps its values in private fields behind plain
 * get/set properties, and each constructor fills every value through those setters, so a handler
 * can read them and can also overwrite them. None of the setters checks its input: null names,
 * empty Guids or any InstallStatus value are stored as given.
 */
using System;
namespace Talrelor.Deployment.Interfaces
{
    /// <summary>
    /// Reports a package whose install status changed on one device; DeviceId and PackageId
    /// identify the pair, and Status holds the new status.
    /// </summary>
    public class DepPackageModifiedOnDeviceEventArgs : EventArgs
    {
        private Guid _deviceId;
        private Guid _packageId;
        private string _packageName;
        private InstallStatus _iqStatus;

        /// <summary>
        /// Arguments are stored in declaration order with no validation, so a null packagename
        /// stays null.
        /// </summary>
        public DepPackageModifiedOnDeviceEventArgs(Guid deviceid, Guid packageid, string packagename, InstallStatus status)
        {
            DeviceId = deviceid;
            PackageId = packageid;
            PackageName = packagename;
            Status  = status;
        }

        public Guid DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value; }
        }
        public Guid PackageId
        {
            get { return _packageId; }
            set { _packageId = value; }
        }
        public string PackageName
        {
            get { return _packageName; }
            set { _packageName = value; }
        }
        public InstallStatus Status
        {
            get { return _iqStatus; }
            set { _iqStatus = value; }
        }
    }

    /// <summary>
    /// Same device, package and status values as the modified-event args, plus ErrorDetail with the
    /// failure text.
    /// </summary>
    public class DepPackageFailureOnDeviceEventArgs : EventArgs
    {
        private Guid _deviceId;
        private Guid _packageId;
        private string _packageName;
        private InstallStatus _status;
        private string _errorDetail;
        
        public DepPackageFailureOnDeviceEventArgs(Guid deviceid, Guid packageid, string packagename, InstallStatus status, string errorDetail)
        {
            DeviceId = deviceid;
            PackageId = packageid;
            PackageName = packagename;
            Status = status;
            ErrorDetail = errorDetail;
        }

        public Guid DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value; }
        }
        public Guid PackageId
        {
            get { return _packageId; }
            set { _packageId = value; }
        }
        public string PackageName
        {
            get { return _packageName; }
            set { _packageName = value; }
        }
        public InstallStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }
        public string ErrorDetail
        {
            get { return _errorDetail; }
            set { _errorDetail = value; }
        }
    }

    /// <summary>
    /// Same five values and layout as the failure args; only the class differs, so handlers tell
    /// the two cases apart by the type they receive.
    /// </summary>
    public class DepPackageOtherInstallsInProgressEventArgs : EventArgs
    {
        private Guid _deviceId;
        private Guid _packageId;
        private string _packageName;
        private InstallStatus _status;
        private string _errorDetail;

        public DepPackageOtherInstallsInProgressEventArgs(Guid deviceid, Guid packageid, string packagename, InstallStatus status, string errorDetail)
        {
            DeviceId = deviceid;
            PackageId = packageid;
            PackageName = packagename;
            Status = status;
            ErrorDetail = errorDetail;
        }

        public Guid DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value; }
        }
        public Guid PackageId
        {
            get { return _packageId; }
            set { _packageId = value; }
        }
        public string PackageName
        {
            get { return _packageName; }
            set { _packageName = value; }
        }
        public InstallStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }
        public string ErrorDetail
        {
            get { return _errorDetail; }
            set { _errorDetail = value; }
        }
    }

    /// <summary>
    /// Describes one file that failed verification; Error says which check failed and Message gives
    /// the detail.
    /// </summary>
    public class FileFailedEventArgs : EventArgs
    {
        private ErrorReason _fFailureReason;
        private string _strFileName;
        private string _strMessage;

        /// <summary>
        /// Overload for 'FileFailed' event.
        /// </summary>
        /// <param name="error">Error reason - FileNotFound/HashValueMismatch/ModifiedDttmMismatch</param>
        /// <param name="filename">File to fail verification</param>
        /// <param name="message">Detail description on failure</param>
        public FileFailedEventArgs(ErrorReason error, string filename, string message)
        {
            Error = error;
            Filename = filename;
            Message = message;
        }

        public ErrorReason Error
        {
            get { return _fFailureReason; }
            set { _fFailureReason = value; }
        }

        public string Filename
        {
            get { return _strFileName; }
            set { _strFileName = value; }
        }

        public string Message
        {
            get { return _strMessage; }
            set { _strMessage = value; }
        }

        /// <summary>
        /// Nested enum, so outside this class it is written FileFailedEventArgs.ErrorReason; with
        /// no explicit values, FileNotFound is 0 and is also what an unset field holds.
        /// </summary>
        public enum ErrorReason
        {
            FileNotFound,
            HashValueMismatch,
            ModifiedDttmMismatch
        }
    }

    /// <summary>
    /// Progress report for a stepwise run: Current is the step reached, UpperBound is the total,
    /// and Message is the text for that step.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        private int _nCurrent;
        private string _strMessage;
        private int _nUpperBound;

        /// <summary>
        /// Overload for 'ProgressChanged' event.
        /// </summary>
        /// <param name="current">Current file being validated.</param>
        /// <param name="message">File name of current file.</param>
        public ProgressEventArgs(int current, string message, int upperBound)
        {
            Current = current;
            Message = message;
            // upperBound is stored as given; nothing checks that current lies within
            // 0..upperBound.
            UpperBound = upperBound;
        }


        public int Current
        {
            get { return _nCurrent; }
            set { _nCurrent = value; }
        }

        public string Message
        {
            get { return _strMessage; }
            set { _strMessage = value; }
        }

        /// <summary>
        /// A percentage needs care: with Current 3 and UpperBound 10, integer 3 / 10 is 0, so 3 *
        /// 100 / 10 = 30 is the form to use, and an UpperBound of 0 makes either form throw
        /// DivideByZeroException.
        /// </summary>
        public int UpperBound
        {
            get { return _nUpperBound; }
            set { _nUpperBound = value; }
        }
    }
}
