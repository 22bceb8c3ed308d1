/*
 * Stand-in for the product's licence and security server, Talrelor.Security.Server.dll (not in this
 * repository), with the two handlers the program calls by name: LicensingHandler.CheckBaseLicense
 * (Database HasBaseLicense) and UserHandler.Authenticate (UserAdmin Validate, product 1.8 and
 * later). No licence is ever installed here: there is no base licence, and a login that needs a
 * login licence is refused, always. Nothing (key, setting, date or file) changes that. The stand-in
 * holds no user accounts either, so a login that needs no licence fails as an unknown login.
 */
using Talrelor.Models.All.Security;

namespace Talrelor.Security.Server
{
    /// <summary>The licences installed on the server: none.</summary>
    public static class LicensingHandler
    {
        /// <summary>Whether the server holds a base licence: never.</summary>
        public static bool CheckBaseLicense()
        {
            return false;
        }
    }

    /// <summary>Logs users in.</summary>
    public static class UserHandler
    {
        /// <summary>
        /// Logs a user in. A login that needs a login licence is refused with
        /// SecLoginLicenseException; any other with SecInvalidLoginException (no accounts here).
        /// </summary>
        public static object Authenticate(string userName, TextCredential credential, LoginBehavior behavior, object session)
        {
            if (behavior != null && behavior.NeedLoginLicense)
                throw new SecLoginLicenseException(string.Format("Login of '{0}' refused: it needs a login licence and the licence server has none to give.", userName));
            throw new SecInvalidLoginException(string.Format("Unknown user name or password: '{0}'.", userName));
        }
    }
}
