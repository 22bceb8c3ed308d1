using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Talrelor.Deployment.Interfaces.Faults
{
    [DataContract]
    public class DeploymentRepositoryFault : FaultException
    {
        protected string errorText;

        [DataMember]
        public override string Message
        {
            get { return errorText; }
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
