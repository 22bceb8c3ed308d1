/*
 * Manages an Oracle user for expdp or impdp work through SQL*Plus scripts run with the sys
 * credentials. The constructor validates the identifiers, creates the user with a random password
 * unless it already exists, and grants it the import/export roles and directory access. Dispose
 * drops the user with cascade, but only if this instance created it.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Talrelor.Deployment.Lib;
using Talrelor.Lib;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// Use Using to make sure the user is not left behind
    /// </summary>
    public class OracleImportExportUser : IDisposable
    {
        private const string crlf = "\r\n";

        private readonly DataReceivedEventHandler actionHandler;
        private readonly string oraUserName;
        private readonly string sqlDirName;
        private readonly string sysUserName;
        private readonly string sysUserPw;
        private bool userCreated;

        public OracleImportExportUser(string oraUser, string oraSysUser, string oraPwdEncrypted, string importExportDirName, bool isExistingUser = false, DataReceivedEventHandler handler = null)
        {
            // Both names are formatted straight into SQL text, so they are checked before any
            // script runs.
            CheckIdentifier(oraUser);
            CheckIdentifier(importExportDirName);

            this.oraUserName = oraUser;
            // A user created here gets a new random password; an existing user keeps its name as password.
            this.Password = isExistingUser ? oraUser : NewPassword();
            this.sysUserName = oraSysUser;
            // Stays null when no encrypted password is given.
            if (!string.IsNullOrEmpty(oraPwdEncrypted)) this.sysUserPw = Talrelor.Lib.Crypto.Decrypt(oraPwdEncrypted);

            this.actionHandler = handler;
            this.sqlDirName = importExportDirName;

            // User creation happens outside the try, so if it throws, no cleanup runs and the
            // creation flag stays false.
            if (!isExistingUser) CreateUser();

            try
            {
                // If granting fails, Dispose drops any user created above before the exception is
                // rethrown. An existing user is left in place.
                GrantPrivileges();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The password of the import/export user, for its expdp or impdp login.
        /// </summary>
        public string Password { get; }

        private static string NewPassword()
        {
            // The 12 random bytes become 24 uppercase hex digits once the dashes are removed,
            // giving a 25-character password with the prefix.
            var bytes = new byte[12];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            // Starts with a letter and holds only letters and digits, so it needs no quotes in SQL.
            return "P" + BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static void CheckIdentifier(string name)
        {
            // Null or empty names pass. EXP_USER1 is accepted, while 1USER or a name with a space
            // or semicolon is rejected.
            if (!string.IsNullOrEmpty(name) && !Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_$#]*$"))
                throw new ArgumentException("Invalid Oracle identifier: " + name);
        }

        private void CreateUser()
        {
            using (new LogFun())
            {
                // create the user
                string createUserSql;
                createUserSql = string.Format("create user {0} identified by {1};", oraUserName, this.Password);
                SqlPlusUtils.LaunchSqlScript(createUserSql, this.sysUserName, this.sysUserPw, true, this.actionHandler);
                // Set only after the script returns, so Dispose never drops a user whose creation
                // failed.
                this.userCreated = true;
            }
        }

        private void DropOracleUser()
        {
            using (new LogFun())
            {
                // Cascade also drops the objects that the user owns.
                string dropUserSql = string.Format("drop user {0} cascade;", oraUserName);
                SqlPlusUtils.LaunchSqlScript(dropUserSql, this.sysUserName, this.sysUserPw, true, this.actionHandler);
            }
        }

        private void GrantPrivileges()
        {
            using (new LogFun())
            {
                // {1} is the directory object the user may read and write. Each statement ends
                // with a semicolon and CRLF.
                string scriptGrantRoles =
                    string.Format("Grant connect, resource to {0};" + crlf +
                                  "Grant sysdba to {0};" + crlf +
                                  "Alter user {0} quota unlimited on USERS;" + crlf +
                                  "GRANT IMP_FULL_DATABASE,EXP_FULL_DATABASE to {0};" + crlf +
                                  "GRANT READ,WRITE ON DIRECTORY {1} TO {0};" + crlf, oraUserName, sqlDirName);
                SqlPlusUtils.LaunchSqlScript(scriptGrantRoles, this.sysUserName, this.sysUserPw, true, this.actionHandler);
            }
        }

        public void Dispose()
        {
            using (new LogFun())
            {
                try
                {
                    // The flag is cleared only after a successful drop, so a later Dispose retries
                    // a drop that failed.
                    if (this.userCreated)
                    {
                        DropOracleUser();
                        this.userCreated = false;
                    }
                }
                catch (Exception ex)
                {
                    // Drop failures are logged at debug level and not rethrown.
                    Logger.Debug(ex.ToString()); 
                }
            }
        }
    }
}
