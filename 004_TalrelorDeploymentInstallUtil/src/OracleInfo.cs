/*
 * A plain data holder with internal visibility: each property only reads and writes its own
 * private field, with no checks, so strings and Version stay null, flags stay false and the status
 * stays at its zero value until a caller sets them.
 */
using System;



namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// This class is used to store Oracle info.
    /// </summary>
    class OracleInfo
    {
        private string home;

        public string Home
        {
            get { return home; }
            set { home = value; }
        }
        private string homeName;

        public string HomeName
        {
            get { return homeName; }
            set { homeName = value; }
        }
        private bool is32on64;

        public bool Is32On64
        {
            get { return is32on64; }
            set { is32on64 = value; }
        }
        private bool isInstalledByTalrelor;

        public bool IsInstalledByTalrelor
        {
            get { return isInstalledByTalrelor; }
            set { isInstalledByTalrelor = value; }
        }
        private string key;

        public string Key
        {
            get { return key; }
            set { key = value; }
        }
        private string sid;

        public string Sid
        {
            get { return sid; }
            set { sid = value; }
        }
        /// <summary>
        /// Defaults to the OraVersionStatus value numbered zero, which a caller sees if it never
        /// sets VerStatus.
        /// </summary>
        private OraVersionStatus verStatus;

        public OraVersionStatus VerStatus
        {
            get { return verStatus; }
            set { verStatus = value; }
        }
        /// <summary>
        /// System.Version from the using directive above; it stays null until set.
        /// </summary>
        private Version ver;

        public Version Version
        {
            get { return ver; }
            set { ver = value; }
        }
    }
}
