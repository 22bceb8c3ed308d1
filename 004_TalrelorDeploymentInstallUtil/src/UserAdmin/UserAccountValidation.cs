/*
 * Decides whether a user's credentials are valid and carry admin rights. It runs the check inside
 * an app domain rooted at the server bin directory and hands it to an authenticator chosen by the
 * installed version.
 */
using System;
using DepLib = Talrelor.Deployment.Lib;
using DepCore = Talrelor.Deployment.Core;

namespace Talrelor.Deployment.InstallUtil.UserAdmin
{
    /// <summary>
    /// Serializable so the instance holding the credentials can travel with the delegate into the
    /// other app domain.
    /// </summary>
    [Serializable]
    public class UserAccountValidation
    {
        public enum ValidationResult
        {
            UserIsAdmin,
            UserIsNotAdmin,
            UserAuthenticationFailed
        }
        
        private string _pass;
        private string _serverBin;
        private string _user;

        public static ValidationResult ValidateUser(string username, string password)
        {
            var vCls = new UserAccountValidation { _user = username, _pass = password };

            var ridReg = new DepCore.InstallationRegistrar();
            var binDir = ridReg.ServerBinDir;

            return DepCore.DelegateExecutor.RunInAppDomain(vCls.ValidateUserInternal, binDir);
        }

        private ValidationResult ValidateUserInternal()
        {
            using (var logFun = new DepLib.LogFun())
            {
                var ridReg = new DepCore.InstallationRegistrar();

                // Set here, inside the target domain, before GetAuthenticator reads it.
                _serverBin = ridReg.ServerBinDir;

                var unifiVersion = DepLib.VersionUtils.GetShortVersionFromString(ridReg.Version);

                var authenticator = this.GetAuthenticator(unifiVersion);
                return authenticator.Validate();
            }
        }

        private UnifiAuthenticatorBase GetAuthenticator(Version unifiVersion)
        {
            // Versions below 1.8 use the legacy authenticator: 1.7 is legacy, while 1.8 and 1.8.0
            // are not.
            var isLegacy = unifiVersion < new Version("1.8");
            if(isLegacy) return new UnifiLegacyAuthenticator(_user, _pass, _serverBin);

            return new Unifi18Authenticator(_user, _pass, _serverBin);
        }

    }
}
