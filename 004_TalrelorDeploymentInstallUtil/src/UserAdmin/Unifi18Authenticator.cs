/*
 * Checks a user name and password against the product's security server by loading its security
 * and models assemblies from the server bin folder at run time and calling a static four-parameter
 * Authenticate method through reflection. The credential and login-behavior arguments are built
 * from types in the models assembly, and the login behavior is set to require a login license. The
 * returned object's IsAuthenticated and IsSysAdmin properties decide between a failed, an admin or
 * an operator result. An invalid login, a disabled account or a removed account arrives wrapped in
 * a TargetInvocationException and becomes a failed result; any other inner exception is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil.UserAdmin
{
    internal class Unifi18Authenticator : UnifiAuthenticatorBase
    {
        public Unifi18Authenticator(string user, string pass, string serverBin)
            : base(user, pass, serverBin)
        {
        }

        /// <summary>
        /// Every type is looked up by its full name with Type.GetType on the loaded assemblies, so
        /// a missing type gives null and fails at the first use of it. Failures before the try
        /// block reach the caller unchanged.
        /// </summary>
        public override UserAccountValidation.ValidationResult Validate()
        {
            using (new LogFun())
            {
                Logger.Debug("Using UNIFI 1.8 authentication scheme");
                var securityAssembly = Assembly.LoadFile(Path.Combine(_serverBin, "Talrelor.Security.Server.dll"));
                Logger.Debug("Loading assembly {0}", "Talrelor.Models.All.dll");
                var modelsAssembly = Assembly.LoadFile(Path.Combine(_serverBin, "Talrelor.Models.All.dll"));

                //We need the types so we can trap them in our code
                var invalidCredentialsExceptionType = modelsAssembly.GetType("Talrelor.Models.All.Security.SecInvalidLoginException");
                var accountDiabledExceptionType = modelsAssembly.GetType("Talrelor.Models.All.Security.SecUserAccountDisabledException");
                var accountRemovedExceptionType = modelsAssembly.GetType("Talrelor.Models.All.Security.SecUserAccountRemovedException");

                //type of the Credential parameter
                var credentialType = modelsAssembly.GetType("Talrelor.Models.All.Security.TextCredential");
                Logger.Debug("Creating instance of {0}", credentialType);
                dynamic credentialInstance = Activator.CreateInstance(credentialType, Guid.Empty, _pass);

                // Only failures from the reflected call are translated below; errors while loading
                // assemblies or building the credential still propagate.
                try
                {
                    //now use reflection to invoke the AuthenticateUser method with the TextCredential type parameter
                    var userType = securityAssembly.GetType("Talrelor.Security.Server.UserHandler");

                    //you create a new login behaviour that requires a login license
                    var loginBehaviorType = modelsAssembly.GetType("Talrelor.Models.All.Security.LoginBehavior");
                    dynamic loginBehavior = Activator.CreateInstance(loginBehaviorType);
                    loginBehavior.NeedLoginLicense = true;

                    //build parameters to Authenticate function
                    var parms = new[] {(object) _user, credentialInstance, loginBehavior, null};

                    //find first "Authenticate" method with specified number of parameters
                    var fn = userType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(m => (m.Name == "Authenticate") && (m.GetParameters().Count() == 4));
                    // The method is chosen by name and a parameter count of four only, so the
                    // first public static overload with that count wins.
                    if (fn == null) throw new Exception("Can't find proper version of User.Authenticate");
                    // The target is null because Authenticate is static; any exception it throws
                    // comes back wrapped by Invoke.
                    object result = fn.Invoke(null /* <-service this */, parms);
                    // The result is read dynamically, so a missing IsAuthenticated or IsSysAdmin
                    // property throws at run time rather than failing to compile.
                    if (!(result as dynamic).IsAuthenticated) return UserAccountValidation.ValidationResult.UserAuthenticationFailed;
                    return (result as dynamic).IsSysAdmin ? UserAccountValidation.ValidationResult.UserIsAdmin : UserAccountValidation.ValidationResult.UserIsNotAdmin;
                }
                catch (TargetInvocationException taie)
                {
                    // Exact type equality is used, so a subclass of one of these exceptions is not
                    // matched and falls through to the rethrow.
                    if (taie.InnerException.GetType() == invalidCredentialsExceptionType)
                    {
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;
                    }
                    else if (taie.InnerException.GetType() == accountDiabledExceptionType)
                    {
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;
                    }
                    else if (taie.InnerException.GetType() == accountRemovedExceptionType)
                    {
                        return UserAccountValidation.ValidationResult.UserAuthenticationFailed;
                    }
                    else
                    {
                        // The server's own exception is rethrown instead of the reflection
                        // wrapper, so callers see its real type.
                        throw taie.InnerException;
                    }
                }
            }
        }
    }
}
