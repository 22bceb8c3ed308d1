/*
 * WCF contract that returns the server's version and its database version, each as a string.
 */
using System.ServiceModel;

namespace Talrelor.Deployment.Interfaces
{
    [ServiceContract(Namespace = "urn:www.talrelor.com/ServerInfoService")]
    public interface IServerInfoService
    {
        [OperationContract]
        string GetServerVersion();

        [OperationContract]
        string GetDatabaseVersion();
    }
}
