/*
 * Client-side lookup that maps a driver id to string name/value pairs describing where the
 * installed driver lives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrelor.Deployment.Models;
using System.ServiceModel;

namespace Talrelor.Deployment.Interfaces
{
    public interface IEClientSync
    {
        // called by App server to get driver info from clients
        Dictionary<string, string> GetInstalledDriverLocation(Guid driverId);

    }
}
