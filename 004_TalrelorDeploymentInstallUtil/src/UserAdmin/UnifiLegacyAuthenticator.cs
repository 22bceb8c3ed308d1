/*
 * Checks a user name and password against the security interface library, which it loads at run
 * time from the server binary folder and calls through reflection. It builds a text credential
 * from the password, calls the static Authenticate method with the user name, and picks the result
 * from flags on the returned user object. Three specific exception types thrown inside that call
 * count as a failed login. Any other exception propagates to the caller.
 */
using System;
using System.IO;
using System.Security;
using System.Reflection;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil.UserAdmin
{
    class UnifiLegacyAuthenticator : UnifiAuthenticatorBase
    {
        public UnifiLegacyAuthenticator(string user, string pass, string serverBin) : base(user, pass, serverBin) { }

        public override UserAccountValidation.ValidationResult Validate()
        {
            using (LogFun ltFun = new LogFun())
            {
                Logger.Debug("Using legacy authentication scheme");
                Assembly securityInterface = Assembly.LoadFile(Path.Combine(_serverBin, "Talrelor.Security.Interface.dll"));
                // These three exception types are looked up by full name so the catch below can
                // match them. A name the library lacks gives null, which never matches, so that
                // exception is rethrown.
                Type instantiableCred = securityInterface.GetType("Talrelor.Security.Exceptions.SecInvalidLoginException");
                Type invalidCredExceptionType = securityInterface.GetType("Talrelor.Security.Exceptions.SecUserAccountDisabledException");
                Type invalidIdentCodeExceptType = securityInterface.GetType("Talrelor.Security.Exceptions.SecUserAccountRemovedException");

                //Initialize credentials
                dynamic userTokenType = securityInterface.GetType("Talrelor.Security.TextCredential");
                Logger.Debug("Creating instance of {0}", userTokenType);
                dynamic dynUserTkn = Activator.CreateInstance(userTokenType, Guid.Empty, _pass);

                try
                {
                    Type t = securityInterface.GetType("Talrelor.Security.User");
                    dynamic src = userTokenType.GetProperty("Source");
                    src.SetValue(dynUserTkn, (int)10, null);
                    object[] args = new object[] { _user, dynUserTkn, "Verify Account Prior to Upgrade Installation"};
                    MethodInfo authenticateMethod = t.GetMethod("Authenticate");
                    // This plain Exception is not a TargetInvocationException, so the catch below
                    // lets it propagate.
                    if (authenticateMethod == null)
                        throw new Exception("Can't find proper version of User.Authenticate");
                    // The null target makes this a static call, and any exception Authenticate
                    // throws arrives wrapped in a TargetInvocationException.
                    dynamic user = authenticateMethod.Invoke(null, args);
                    if (!user.IsAuthenticated)
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;
                    if (!user.IsSysAdminByDefault)
                        return UserAccountValidation.ValidationResult.UserIsNotAdmin;
                    return UserAccountValidation.ValidationResult.UserIsAdmin;
                }
                catch (TargetInvocationException te)
                {
                    // The match uses exact type equality, so a subclass of one of these exceptions
                    // is not treated as a failed login.
                    if (te.InnerException.GetType() == instantiableCred)
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;

                    if (te.InnerException.GetType() == invalidCredExceptionType)
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;

                    if (te.InnerException.GetType() == invalidIdentCodeExceptType)
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;
                    throw te.InnerException;
                }
            }
        }
    }
}
