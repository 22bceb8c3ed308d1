/*
 * Stand-in for the security types of the product server's Talrelor.Models.All.dll (not in this
 * repository) that UserAdmin Validate (Unifi18Authenticator) creates and traps by name: the text
 * credential, the login behaviour, the three login failures it counts as a failed login, and the
 * refusal of a login licence, which the licence server stand-in (Talrelor.Security.Server) gives
 * to every login that needs one. The exceptions are serializable: Validate runs in an application
 * domain of its own and hands what it throws back to the program's.
 */
using System;
using System.Runtime.Serialization;

namespace Talrelor.Models.All.Security
{
    /// <summary>A password given as text for a user.</summary>
    public class TextCredential
    {
        /// <summary>A credential for the user with the given id (Guid.Empty: found by name).</summary>
        public TextCredential(Guid userId, string password)
        {
            UserId = userId;
            Password = password;
        }

        /// <summary>The user's id; Guid.Empty when the user is given by name.</summary>
        public Guid UserId { get; private set; }

        /// <summary>The password.</summary>
        public string Password { get; private set; }
    }

    /// <summary>What a login asks of the security server.</summary>
    public class LoginBehavior
    {
        /// <summary>True when the login takes a login licence from the licence server.</summary>
        public bool NeedLoginLicense { get; set; }
    }

    /// <summary>A login whose user name or password is not known.</summary>
    [Serializable]
    public class SecInvalidLoginException : Exception
    {
        public SecInvalidLoginException(string message) : base(message) { }
        protected SecInvalidLoginException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>A login to a disabled account.</summary>
    [Serializable]
    public class SecUserAccountDisabledException : Exception
    {
        public SecUserAccountDisabledException(string message) : base(message) { }
        protected SecUserAccountDisabledException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>A login to a removed account.</summary>
    [Serializable]
    public class SecUserAccountRemovedException : Exception
    {
        public SecUserAccountRemovedException(string message) : base(message) { }
        protected SecUserAccountRemovedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>A login refused because the licence server gives it no login licence.</summary>
    [Serializable]
    public class SecLoginLicenseException : Exception
    {
        public SecLoginLicenseException(string message) : base(message) { }
        protected SecLoginLicenseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
