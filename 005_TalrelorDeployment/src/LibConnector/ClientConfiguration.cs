/*
 * Reads, once and in the static constructor, the names of the client endpoints configured in the
 * application's config file, and exposes them to EclientChannel.
 */
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel.Configuration;

namespace Talrelor.Deployment.LibConnector
{
    internal static class ClientConfiguration
    {
        private static List<string> endpoints;

        static ClientConfiguration()
        {
            endpoints = new List<string>();
            Configuration _webConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ServiceModelSectionGroup serviceModelSectionGroup = ServiceModelSectionGroup.GetSectionGroup(_webConfig);
            // A config without a system.serviceModel group or a client section leaves the list
            // empty instead of failing.
            if (serviceModelSectionGroup == null)
                return;
            ClientSection client = serviceModelSectionGroup.Client;
            if (client == null)
                return;
            foreach (ChannelEndpointElement endpoint in client.Endpoints)
                endpoints.Add(endpoint.Name);
        }

        /// <summary>
        /// Returns the single shared list, not a copy.
        /// </summary>
        public static List<string> EndPoints
        {
            get
            {
                return endpoints;
            }
        }
    }
}
