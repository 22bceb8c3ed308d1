using System;
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces.Faults
{
    /// <summary>
    /// The detail of a FaultException&lt;DeploymentRepositoryFault&gt;; a plain data contract, as a fault detail has to be.
    /// </summary>
    [DataContract]
    public class DeploymentRepositoryFault
    {
        protected string errorText;

        [DataMember]
        public string Message
        {
            get { return errorText; }
            private set { errorText = value; }
        }

        public DeploymentRepositoryFault()
        {
            errorText = "";
        }

        public DeploymentRepositoryFault(string message)
        {
            errorText = message;
        }

        public DeploymentRepositoryFault(Exception ex)
        {
            errorText = ex.Message;
        }
    }
}
