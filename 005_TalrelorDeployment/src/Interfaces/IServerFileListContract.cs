/*
 * WCF contract for file lists held on the application server: client libraries and the client
 * locations that use given files, both returned as strings, plus the server's manifests and its
 * install folder.
 */
using System.ServiceModel;
using System.Collections.Generic;

namespace Talrelor.Deployment.Interfaces
{
    [ServiceContract(Namespace = "urn:www.talrelor.com/DeploymentServerFileListService")]
    public interface IServerFileListContract
    {
        // go to server and obtain client library list
        [OperationContract]
        string GetClientLibraries();
        // go to server and find out which client locations are using the comma delimited files(s) specified
        [OperationContract]
        string GetClientReferences(string clientPath);

        [OperationContract]
        List<string> GetAppServerManifests();

        [OperationContract]
        string GetAppServerInstallDir();
    };
}
