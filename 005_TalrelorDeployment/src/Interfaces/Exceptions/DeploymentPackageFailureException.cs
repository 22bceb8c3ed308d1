/*
 * Exception for a failed deployment package. Besides the standard and serialization constructors,
 * a two-string constructor stores its arguments in the exception's Data dictionary through
 * setParameters.
 */
using System;
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces.Exceptions
{
    [Serializable]
    public class DeploymentPackageFailureException : Exception
    {
        public DeploymentPackageFailureException() { }

        public DeploymentPackageFailureException(String message)
            : base(message)
        { }

        protected DeploymentPackageFailureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public DeploymentPackageFailureException(String message, Exception innerException)
            : base(message, innerException)
        { }

        public DeploymentPackageFailureException(string arg1, string arg2)
        {
            setParameters(new string[] { arg1, arg2 });
            throw this;
        }

        /// <summary>
        /// Keys are one-based and prefixed with a caret: for { "a", "b" }, Data gets "^1" → "a" and
        /// "^2" → "b".
        /// </summary>
        private void setParameters(string[] parms)
        {
            for (int idx = 0; idx < parms.Length; idx++)
                Data.Add("^" + (idx + 1), parms[idx]);

        }
    }
}
