/*
 * Manages the local service account and operators group through the WinNT provider of
 * System.DirectoryServices. Lookups and deletes walk the local machine's children and match names
 * case-insensitively, with schema class user or group. CreateApplicationUser replaces any existing
 * account, gives it a fresh password, and stores that password on InstallationRegistrar.
 * CreateOperatorsGroup creates the group if needed and adds built-in identities plus the service
 * account. COM failures are rethrown wrapped, while the public create methods log and swallow
 * them.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.InstallUtil.UserAdmin;
using Talrelor.Lib;
using System.Linq;

namespace Talrelor.Deployment.InstallUtil
{
    public class UserAdministration
    {
        /// <summary>
        /// Fixed names that every create, remove and membership call in this class works on.
        /// </summary>
        internal const String ApplicationUserName = "UnifiUser";
        internal const String OperatorsGroupName = "UnifiOperators";

        /// <summary>
        /// Bit values for the account's UserFlags property; CreateLocalUser writes the combination
        /// as an int.
        /// </summary>
        [FlagsAttribute]
        internal enum UserFlags : int
        {
            SCRIPT = 0X0001,
            ACCOUNTDISABLE = 0X0002,
            HOMEDIR_REQUIRED = 0X0008,
            LOCKOUT = 0X0010,
            PASSWD_NOTREQD = 0X0020,
            PASSWD_CANT_CHANGE = 0X0040,
            ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0X0080,
            TEMP_DUPLICATE_ACCOUNT = 0X0100,
            NORMAL_ACCOUNT = 0X0200,
            INTERDOMAIN_TRUST_ACCOUNT = 0X0800,
            WORKSTATION_TRUST_ACCOUNT = 0X1000,
            SERVER_TRUST_ACCOUNT = 0X2000,
            DONT_EXPIRE_PASSWD = 0X00010000,
            MNS_LOGON_ACCOUNT = 0X00020000,
            SMARTCARD_REQUIRED = 0X00040000,
            TRUSTED_FOR_DELEGATION = 0X00080000,
            NOT_DELEGATED = 0X00100000,
            USE_DES_KEY_ONLY = 0X00200000,
            DONT_REQUIRE_PREAUTH = 0X00400000,
            PASSWORD_EXPIRED = 0X00800000,
            TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0X01000000
        }

        public void AddToGroup(String userName, String groupName)
        {
            try
            {
                // user name can be provided as either an ads path
                //   (i.e. WinNT://NT AUTHORITY/INTERACTIVE)
                //          or an account name
                string adsUserPath;
                if (userName.StartsWith("WinNT://", StringComparison.InvariantCultureIgnoreCase))
                {
                    adsUserPath = userName;
                }
                else
                {
                    using (DirectoryEntry userDir = FindActiveDirectoryItem(userName, null))
                    {
                        if (userDir == null)
                            throw new Exception("Failed to find user: " + userName);

                        adsUserPath = userDir.Path;
                        userDir.Close();
                    }
                }

                // group name can be provided as either an ads path with "WinNT://NT AUTHORITY/INTERACTIVE"
                //      or an account name like 'LocalSystem'
                DirectoryEntry groupDir;
                if (groupName.StartsWith("WinNT://", StringComparison.InvariantCultureIgnoreCase))
                {
                    groupDir = new DirectoryEntry(groupName);
                }
                else
                {
                    groupDir = FindActiveDirectoryItem(groupName, "group");
                    if (groupDir == null)
                        throw new Exception("Failed to find group: " + groupName);
                }

                using (groupDir)
                {
                    try
                    {
                        // ADSI Add takes the member's path, which is why plain names were first
                        // resolved to a path.
                        groupDir.Invoke("Add", adsUserPath);
                        groupDir.CommitChanges();
                    }
                    catch (Exception ex)
                    {
                        // An existing membership is not an error. When the inner message contains
                        // the already-a-member text, it is logged and the method returns before
                        // the success log lines; any other failure is rethrown.
                        if (ex.InnerException != null &&
                            ex.InnerException.Message.Contains("already a member of the group"))
                        {
                            Logger.Info(ex.InnerException.Message);
                            return;
                        }
                        throw;
                    }
                }

                Logger.Info("Added user ({0}) to group ({1}).", userName, groupName);
                InstallationSummaryLog.WriteLog("Added user ({0}) to group ({1}).", userName, groupName);
            }
            catch (COMException ex)
            {
                string msg = string.Format("Failed to add user ({0}) to group ({1})", userName, groupName);
                throw new Exception(msg, ex);
            }
        }

        public void CreateApplicationUser()
        {
            using (new LogFun())
            {
                // Errors from any step are logged and swallowed, so the caller cannot tell from
                // this method whether the account exists afterwards.
                try
                {
                    // Deleting first means every run creates the account anew, so the password
                    // stored below belongs to the account created here.
                    if (LocalUserExists(ApplicationUserName))
                    {
                        Logger.Debug("ServiceUser already exists.  Delete existing user.");
                        DeleteLocalUser(ApplicationUserName);
                    }

                    // Note, the password must meet the Windows Server userPassword policy requirements. One way to do this is to
                    // add enough random characters to the userPassword to adequately increase its complexity. Character repetition
                    // is another way to increase userPassword complexity
                    string appPassword = SelralinGuid.ToString(Guid.NewGuid()) + ":" + "AAaa11!!";
                    // The account's flags are exactly DONT_EXPIRE_PASSWD.
                    CreateLocalUser(ApplicationUserName, appPassword, UserFlags.DONT_EXPIRE_PASSWD);

                    InstallationRegistrar reg = new InstallationRegistrar();
                    // The generated password is stored nowhere else in this code; if this line is
                    // not reached after creation, it is not kept.
                    reg.Uup = appPassword;

                    // The account joins the group only if the group already exists;
                    // CreateOperatorsGroup adds it later when the group is created afterwards.
                    if (LocalGroupExists(OperatorsGroupName))
                        AddToGroup(ApplicationUserName, OperatorsGroupName);
                }
                catch (Exception e)
                {
                    Logger.ReportException("Failed to create Application User", e);
                }
            }
        }

        /// <summary>
        /// Can run repeatedly: an existing group is kept, and AddToGroup treats an existing
        /// membership as success.
        /// </summary>
        public void CreateOperatorsGroup()
        {
            using (new LogFun())
            {
                try
                {
                    if (LocalGroupExists(OperatorsGroupName))
                    {
                        Logger.Debug("{0} group already exists.", OperatorsGroupName);
                    }
                    else
                        CreateLocalGroup(OperatorsGroupName);

                    //Make sure the following users are in this group...
                    AddToGroup(@"WINNT://NT AUTHORITY/SYSTEM", OperatorsGroupName);
                    AddToGroup(@"WINNT://NT AUTHORITY/SERVICE", OperatorsGroupName);
                    AddToGroup(@"WINNT://NT AUTHORITY/INTERACTIVE", OperatorsGroupName);
                    // The service account is added only if it exists, so this works whether or not
                    // CreateApplicationUser has run first.
                    if (LocalUserExists(ApplicationUserName))
                        AddToGroup(ApplicationUserName, OperatorsGroupName);
                }
                catch (Exception e)
                {
                    Logger.ReportException(string.Format("Failed to create {0} group.", OperatorsGroupName), e);
                }
            }
        }

        public void RemoveApplicationUser()
        {
            using (new LogFun())
            {
                // A missing account is only logged; delete failures propagate to the caller.
                if (LocalUserExists(ApplicationUserName))
                    DeleteLocalUser(ApplicationUserName);
                else
                    Logger.Info("User ({0}) not found", ApplicationUserName);
            }
        }

        public void RemoveOperatorsGroup()
        {
            using (new LogFun())
            {
                if (LocalGroupExists(OperatorsGroupName))
                    DeleteLocalGroup(OperatorsGroupName);
                else
                    Logger.Info("Group ({0}) not found", OperatorsGroupName);
            }
        }

        /// <summary>
        /// Decrypts both values with Crypto.Decrypt and passes the plain text to
        /// UserAccountValidation. The result is only logged, never returned or thrown. If either
        /// value fails to decrypt, that is logged and no validation is attempted.
        /// </summary>
        public void ValidateUser(String encUser, String encPass)
        {
            string user;
            string pass;

            try { user = Crypto.Decrypt(encUser); }
            catch (Exception e) {
                Logger.ReportException("Username must be encrypted", e);
                return;
            }

            try { pass = Crypto.Decrypt(encPass); }
            catch (Exception e)
            {
                Logger.ReportException("Password must be encrypted", e);
                return;
            }

            UserAccountValidation.ValidationResult res = UserAccountValidation.ValidateUser(user, pass);
            Logger.Info(res.ToString());
        }

        internal void CreateLocalGroup(String groupName)
        {
            try
            {
                using (DirectoryEntry localComputer = new DirectoryEntry("WinNT://" + Environment.MachineName))
                {
                    // The group is committed once to create it, then again after Description is
                    // set.
                    using (DirectoryEntry adUser = localComputer.Children.Add(groupName, "group"))
                    {
                        adUser.CommitChanges();
                        adUser.Properties["Description"].Value = "Talrelor UNIFI Operators Group";
                        adUser.CommitChanges();
                        adUser.Close();
                    }
                    localComputer.Close();
                }
                Logger.Info("Created local group ({0}).", groupName);
                InstallationSummaryLog.WriteLog("Created local group ({0}).", groupName);
            }
            catch (COMException ex)
            {
                string msg = String.Format("Failed to create local group: {0}", groupName);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Sets the password and UserFlags before a single commit, so the account is created with
        /// both. A COMException is rethrown with the user name, with the original as its inner
        /// exception.
        /// </summary>
        internal void CreateLocalUser(String userName, String userPassword, UserFlags userFlags)
        {
            try
            {
                using (DirectoryEntry localComputer = new DirectoryEntry("WinNT://" + Environment.MachineName))
                {
                    using (DirectoryEntry adUser = localComputer.Children.Add(userName, "user"))
                    {
                        adUser.Invoke("SetPassword", userPassword);
                        adUser.Invoke("Put", new object[] {"UserFlags", (int) userFlags});
                        adUser.CommitChanges();
                        adUser.Close();
                    }
                    localComputer.Close();
                }
                Logger.Info("Created local user ({0}).", userName);
            }
            catch (COMException ex)
            {
                string msg = String.Format("Failed to create local user: {0}", userName);
                throw new Exception(msg, ex);
            }
        }

        internal void DeleteLocalGroup(String groupName)
        {
            DeleteActiveDirectoryItem(groupName, "group");
            Logger.Info("Local group ({0}) deleted.", groupName);
        }

        internal void DeleteLocalUser(String userName)
        {
            // Matching is by name, ignoring case, with schema class user; the log line follows
            // whether or not a match was removed.
            DeleteActiveDirectoryItem(userName, "user");
            Logger.Info("Local user ({0}) deleted.", userName);
        }

        internal bool LocalGroupExists(String groupName)
        {
            using (DirectoryEntry group = FindActiveDirectoryItem(groupName, "group"))
                return (group != null);
        }

        internal bool LocalUserExists(String userName)
        {
            using (DirectoryEntry user = FindActiveDirectoryItem(userName, "user"))
                return (user != null);
        }

        /// <summary>
        /// Unlike AddToGroup, both names must be plain account names, and the member must be of
        /// class user; ADSI Remove takes the member's path.
        /// </summary>
        internal void RemoveFromGroup(String userName, String groupName)
        {
            try
            {
                using (DirectoryEntry groupDir = FindActiveDirectoryItem(groupName, "group"))
                {
                    if (groupDir == null)
                        throw new Exception("Failed to find group: " + groupName);

                    using (DirectoryEntry userDir = FindActiveDirectoryItem(userName, "user"))
                    {
                        if (userDir == null)
                            throw new Exception("Failed to find user: " + userName);

                        groupDir.Invoke("Remove", userDir.Path);
                        groupDir.CommitChanges();

                        groupDir.Close();
                        userDir.Close();
                    }
                }
                Logger.Info("User ({0}) removed from group ({1}).", userName, groupName);
            }
            catch (COMException ex)
            {
                string msg = string.Format("Failed to remove user ({0}) from group ({1})", userName, groupName);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Walks the local machine's children for the first entry matching both name and class,
        /// ignoring case, and removes it. Passed-over entries are disposed. No match does nothing
        /// and throws nothing. Only DirectoryServicesCOMException is wrapped; other errors
        /// propagate unchanged.
        /// </summary>
        static void DeleteActiveDirectoryItem(String name, String schemaClassName)
        {
            DirectoryEntry entryToDelete = null;
            try
            {
                using (DirectoryEntry localComputer = new DirectoryEntry("WinNT://" + Environment.MachineName))
                {
                    //Find item to delete...
                    entryToDelete = null;
                    foreach (DirectoryEntry childEntry in localComputer.Children)
                    {
                        if (childEntry.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)
                            && childEntry.SchemaClassName.Equals(schemaClassName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            entryToDelete = childEntry;
                            break;
                        }
                        childEntry.Dispose();
                    }
                    if (entryToDelete != null)
                    {
                        localComputer.Children.Remove(entryToDelete);
                        entryToDelete.Close();
                        entryToDelete.Dispose();
                    }
                    localComputer.Close();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                string msg = string.Format("Failed to delete local item: {0},{1}", name, schemaClassName);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Returns the first child whose name matches, ignoring case, and whose class matches, or
        /// any class when schemaClassName is null or empty. The returned entry is left open for the
        /// caller to dispose, entries with other names are disposed, and null means no match.
        /// </summary>
        static DirectoryEntry FindActiveDirectoryItem(String name, String schemaClassName)
        {
            try
            {
                using (DirectoryEntry localComputer = new DirectoryEntry("WinNT://" + Environment.MachineName))
                {
                    foreach (DirectoryEntry childEntry in localComputer.Children)
                    {
                        if (childEntry.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (string.IsNullOrEmpty(schemaClassName) || childEntry.SchemaClassName.Equals(schemaClassName, StringComparison.CurrentCultureIgnoreCase))
                                return childEntry;
                        }
                        else
                            childEntry.Dispose();
                    }
                    return null;
                }
            }
            catch (COMException ex)
            {
                string msg = string.Format("Failed to search for item: {0}", name);
                throw new Exception(msg, ex);
            }
        }
    }
}
