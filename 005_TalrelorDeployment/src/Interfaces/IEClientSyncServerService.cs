/*
 * WCF contract with one operation, which returns the InstalledDriverInfo for a driver id; it is
 * the server-side counterpart to IEClientSync's per-driver location lookup.
 */
using System;
using Talrelor.Deployment.Models;
using System.ServiceModel;

namespace Talrelor.Deployment.Interfaces
{
    [ServiceContract(Name = "EClientSyncServerService",
     Namespace = "urn:www.talrelor.com/DeploymentServerService")]
    public interface IEClientSyncServerService
    {
        // called by client to retrieve data to update appserver
        [OperationContract]
        InstalledDriverInfo GetInstalledDriverInfo(Guid driverId);
    };
}
