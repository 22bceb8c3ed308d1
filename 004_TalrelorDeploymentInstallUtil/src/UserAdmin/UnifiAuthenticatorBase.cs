/*
 * Common base for the version-specific authenticators: it holds the user, password and server bin
 * directory fixed at construction, and each subclass decides the ValidationResult in Validate.
 */
namespace Talrelor.Deployment.InstallUtil.UserAdmin
{
    abstract class UnifiAuthenticatorBase
    {
        protected readonly string _pass;
        protected readonly string _serverBin;
        protected readonly string _user;

        protected UnifiAuthenticatorBase(string user, string pass, string serverBin)
        {
            _user = user;
            _pass = pass;
            _serverBin = serverBin;
        }

        public abstract UserAccountValidation.ValidationResult Validate();

    }
}
