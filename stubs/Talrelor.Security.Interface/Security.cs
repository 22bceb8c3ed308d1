/*
 * Stand-in for the older product versions' Talrelor.Security.Interface.dll (not in this repository),
 * with the types UserAdmin Validate (UnifiLegacyAuthenticator, product below 1.8) creates, calls and
 * traps by name. A login there always takes a login licence, and the licence server has none to
 * give: User.Authenticate refuses every login, always; nothing (key, setting, date or file) changes
 * that. The exceptions are serializable: Validate runs in an application domain of its own and
 * hands what it throws back to the program's.
 */
using System;
using System.Runtime.Serialization;
using Talrelor.Security.Exceptions;

namespace Talrelor.Security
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

        /// <summary>The kind of client the login comes from.</summary>
        public int Source { get; set; }
    }

    /// <summary>Logs users in.</summary>
    public static class User
    {
        /// <summary>Logs a user in for the given reason; refused with SecLoginLicenseException, always.</summary>
        public static object Authenticate(string userName, TextCredential credential, string reason)
        {
            throw new SecLoginLicenseException(string.Format("Login of '{0}' ({1}) refused: it needs a login licence and the licence server has none to give.", userName, reason));
        }
    }
}

namespace Talrelor.Security.Exceptions
{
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
