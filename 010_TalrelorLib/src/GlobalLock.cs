using System;
using System.Security.AccessControl;
using System.Threading;

namespace Talrelor.Lib
{
	/// <summary>
    /// A wrapper for a system global lock
    /// </summary>
    public class GlobalLock : IDisposable
    {
        public static readonly string PortalConfigSection = "SelralinPortalConfig";
        public static readonly string ServiceHostConfigSection = "Global\\SelralinServiceHostConfig";
        private Mutex mutex;
        private bool isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalLock"/> class.
        /// </summary>
        /// <param name="name">Name of the lock.</param>
        /// <param name="millisecondsTimeout">Timeout for lock to become available.</param>
        public GlobalLock(string name, int millisecondsTimeout)
        {
            isDisposed = false;

            bool isLocked = true;

            // provide security for
            // Interactive = Users
            // Builtin\Administrators = Admins
            // NT Authority\System = Services
            var everyone_sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid, null);
            var admin_sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            var system_sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);

            var rule1 = new MutexAccessRule(everyone_sid, MutexRights.FullControl, AccessControlType.Allow);
            var rule2 = new MutexAccessRule(admin_sid, MutexRights.FullControl, AccessControlType.Allow);
            var rule3 = new MutexAccessRule(system_sid, MutexRights.FullControl, AccessControlType.Allow);
           
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(rule1);
            mutexSecurity.AddAccessRule(rule2);
            mutexSecurity.AddAccessRule(rule3);

            bool createdNew = false;
            mutex = new Mutex(false, name, out createdNew, mutexSecurity);

            try
            {
                isLocked = mutex.WaitOne(millisecondsTimeout);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing the mutex;
                // it is now owned by this thread.

                //Ignore
            }

            if (!isLocked)
            {
                mutex.Close();
                throw new TimeoutException("GlobalLock timeout");
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases all the resources used by the <see cref="GlobalLock"/> object.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                if (mutex != null)
                {
                    try
                    {
                        this.isDisposed = true;
                        this.mutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // don't care
                    }
                    finally
                    {
                        this.mutex.Close();
                        this.mutex = null;
                    }
                }
            }
        }

        #endregion
    }
}
