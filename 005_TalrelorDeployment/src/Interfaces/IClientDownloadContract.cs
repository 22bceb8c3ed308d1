/*
 * WCF contract through which a client downloads a server file, named by its server-relative path,
 * as a stream, checks its version string, and gets the list of files needed for a given start
 * type.
 */
using System.IO;
using System.Collections.Generic;
using System.ServiceModel;

namespace Talrelor.Deployment.Interfaces
{
    [ServiceContract(Namespace = "urn:www.talrelor.com/DeploymentClientDownloadService")]
    public interface IClientDownloadContract
    {
        [OperationContract]
        Stream Download(string serverRelativeFilePath);

        [OperationContract]
        bool VerifyClientVersion(string clientVersion);

        [OperationContract]
        List<string> GetRequiredStartFiles(string startType);
    }
}
