using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// Utility class to communicate with the server.
    /// </summary>
    public class ServerInfoUtils
    {
        /// <summary>
        /// Get the Database version on the server.
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="portNumber"></param>
        /// <returns></returns>
        public static string GetDatabaseVersion(string serverName, int portNumber = Constants.DefaultHttpPort)
        {
            using (new LogFun(serverName, portNumber))
            {
                // Created outside the try, so a bad server name throws before any channel exists
                // to close.
                var connection = GetServerConnection(serverName, portNumber);
                try
                {
                    // Service exceptions propagate after the finally block has closed or aborted
                    // the channel.
                    return connection.GetDatabaseVersion();
                }
                finally
                {
                    CloseChannel(connection);
                }
            }
        }

        /// <summary>
        /// Get the Server version.
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="portNumber"></param>
        /// <returns></returns>
        public static string GetServerVersion(string serverName, int portNumber = Constants.DefaultHttpPort)
        {
            using (new LogFun(serverName, portNumber))
            {
                var connection = GetServerConnection(serverName, portNumber);
                try
                {
                    return connection.GetServerVersion();
                }
                finally
                {
                    CloseChannel(connection);
                }
            }
        }

        /// <summary>
        /// Answers the question: Can you communicate with the server?
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="portNumber"></param>
        /// <returns></returns>
        public static bool IsServerRunning(string serverName, int portNumber = Constants.DefaultHttpPort)
        {
            using (new LogFun(serverName, portNumber))
            {
                try
                {
                    // Inside the outer try, so even a failure to build the address counts as the
                    // server not running.
                    var connection = GetServerConnection(serverName, portNumber);
                    try
                    {
                        // Only success matters here; the returned version is discarded.
                        connection.GetDatabaseVersion();
                    }
                    finally
                    {
                        CloseChannel(connection);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Debug("Could not communicate with server: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Raises MaxItemsInObjectGraph to int.MaxValue on each operation that uses
        /// DataContractSerializer, so large replies are not rejected for exceeding the default item
        /// limit. Operations without that behavior keep their settings.
        /// </summary>
        private static ChannelFactory<TContract> CreateChannelFactory<TContract>(EndpointAddress address, Binding binding)
        {
            var factory = new ChannelFactory<TContract>(binding, address);
            foreach (var operation in factory.Endpoint.Contract.Operations)
            {
                var dataContractBehavior = operation.Behaviors[typeof(DataContractSerializerOperationBehavior)] as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                }
            }
            return factory;
        }

        private static TContract CreateHttpChannel<TContract>(string remoteAddress)
        {
            // The endpoint expects the service to identify itself with the DNS name TALRELOR.
            var endpointAddress = new EndpointAddress(new Uri(remoteAddress), EndpointIdentity.CreateDnsIdentity("TALRELOR"));
            var authenticatedFactory = CreateChannelFactory<TContract>(endpointAddress, new BasicHttpBinding());
            var channel = authenticatedFactory.CreateChannel();
            ((ICommunicationObject)channel).Closed += (sender, args) => authenticatedFactory.Abort();
            return channel;
        }

        private static void CloseChannel(object channel)
        {
            var communicationObject = channel as ICommunicationObject;
            if (communicationObject == null)
            {
                return;
            }
            try
            {
                // A faulted channel cannot be closed gracefully, so it is aborted directly.
                if (communicationObject.State == CommunicationState.Faulted)
                {
                    communicationObject.Abort();
                }
                else
                {
                    communicationObject.Close();
                }
            }
            catch (Exception)
            {
                // Close can throw on a timeout or a communication error. Aborting still releases
                // the channel and keeps that failure from propagating.
                communicationObject.Abort();
            }
        }

        private static Interfaces.IServerInfoService GetServerConnection(string serverName, int portNumber = Constants.DefaultHttpPort)
        {
            var endPoint = "http://" + serverName + ":" + portNumber + "/ServerInfoService";
            return CreateHttpChannel<Interfaces.IServerInfoService>(endPoint);
        }
    }
}
