/*
 * Builds WCF client channels for a service contract from an address string. Every public overload
 * funnels into CreateChannelInternal, differing only in the user id, an optional callback context
 * that makes the factory duplex, a streamed flag and a maximum receive size. The URI scheme picks
 * BasicHttpBinding or NetTcpBinding. If the address path names a client endpoint from config, the
 * factory takes its settings from that endpoint; otherwise it uses the new binding. Limits still
 * at framework defaults are then raised to the values in Constants.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Talrelor.Deployment.Interfaces.Faults;

namespace Talrelor.Deployment.LibConnector
{
    public static class EclientChannel<TContract> where TContract : class
    {
        public static TContract CreateChannel(string remoteAddress)
        {
            // Guid.Empty means no user, and a size of 0 leaves MaxReceivedMessageSize to the later
            // default check.
            return CreateChannelInternal(remoteAddress, Guid.Empty, null, false, 0L);
        }

        public static TContract CreateChannel(string remoteAddress, Guid userID)
        {
            return CreateChannelInternal(remoteAddress, userID, null, false, 0L);
        }

        public static TContract CreateChannel<TCallback>(string remoteAddress) where TCallback : class, new()
        {
            // TCallback is built with its parameterless constructor and wrapped in an
            // InstanceContext, so CreateChannelFactory makes a DuplexChannelFactory.
            TCallback callback = new TCallback();
            InstanceContext context = new InstanceContext(callback);
            return CreateChannelInternal(remoteAddress, Guid.Empty, context, false, 0L);
        }

        public static TContract CreateChannel<TCallback>(string remoteAddress, Guid userID) where TCallback : class, new()
        {
            TCallback callback = new TCallback();
            InstanceContext context = new InstanceContext(callback);
            return CreateChannelInternal(remoteAddress, userID, context, false, 0L);
        }

        public static TContract CreateChannel(string remoteAddress, Guid userID, InstanceContext callbackContext)
        {
            return CreateChannelInternal(remoteAddress, userID, callbackContext, false, 0L);
        }


        public static TContract CreateStreamChannel(string remoteAddress)
        {
            return CreateChannelInternal(remoteAddress, Guid.Empty, null, true, 0L);
        }

        /// <summary>
        /// maxReceiveMessageSize takes effect only if it is above 0 and the binding was switched
        /// from Buffered to Streamed.
        /// </summary>
        public static TContract CreateStreamChannel(string remoteAddress, long maxReceiveMessageSize)
        {
            return CreateChannelInternal(remoteAddress, Guid.Empty, null, true, maxReceiveMessageSize);
        }

        public static TContract CreateStreamChannel(string remoteAddress, long maxReceiveMessageSize, Guid userID)
        {
            return CreateChannelInternal(remoteAddress, userID, null, true, maxReceiveMessageSize);
        }

        private static TContract CreateChannelInternal(string remoteAddress, Guid userID, InstanceContext context, bool isStreamed, long maxReceiveMessageSize)
        {
            TContract channel;
            // new Uri throws UriFormatException on a relative or malformed string; every channel
            // expects the service identity TALRELOR as a DNS identity.
            EndpointAddress address = new EndpointAddress(new Uri(remoteAddress), EndpointIdentity.CreateDnsIdentity("TALRELOR"));
            switch (address.Uri.Scheme)
            {
                case Constants.SchemeHttp:
                    {
                        ChannelFactory<TContract> factory = CreateChannelFactory(address, new BasicHttpBinding(), context);
                        // With a configured endpoint, this is the binding loaded from config, not
                        // the new BasicHttpBinding; if config sets another binding type, the cast
                        // throws InvalidCastException.
                        BasicHttpBinding binding = (BasicHttpBinding)factory.Endpoint.Binding;
                        // Only a Buffered binding is switched; if config already chose a streamed
                        // mode, both the transfer mode and the maxReceiveMessageSize argument are
                        // left alone.
                        if (isStreamed && binding.TransferMode.Equals(TransferMode.Buffered))
                        {
                            binding.TransferMode = TransferMode.Streamed;

                            // Set maximum receive message size only when file streaming is enabled
                            if (maxReceiveMessageSize > 0)
                                binding.MaxReceivedMessageSize = maxReceiveMessageSize;
                        }

                        // Each limit that still equals a fresh binding's default is raised, while
                        // values from config or from the streaming step are kept. Example:
                        // MaxReceivedMessageSize at the default 65536 becomes 4 * 16 MB =
                        // 67108864, and a passed 1000000 stays. A passed 65536, however, cannot be
                        // told apart from the default and is raised too.
                        BasicHttpBinding defaultBinding = new BasicHttpBinding();
                        if (binding.MaxReceivedMessageSize == defaultBinding.MaxReceivedMessageSize)
                            binding.MaxReceivedMessageSize = Constants.MaxReceivedMessageSize;
                        if (binding.ReaderQuotas.MaxArrayLength == defaultBinding.ReaderQuotas.MaxArrayLength)
                            binding.ReaderQuotas.MaxArrayLength = Constants.MaxArrayLength;
                        if (binding.ReaderQuotas.MaxStringContentLength == defaultBinding.ReaderQuotas.MaxStringContentLength)
                            binding.ReaderQuotas.MaxStringContentLength = Constants.MaxStringContentLength;
                        // The defaults of 10 minutes for receive and 1 minute for send become
                        // TimeSpan.MaxValue and 1 hour.
                        if (binding.ReceiveTimeout == defaultBinding.ReceiveTimeout)
                            binding.ReceiveTimeout = Constants.ReceiveTimeout;
                        if (binding.SendTimeout == defaultBinding.SendTimeout)
                            binding.SendTimeout = Constants.SendTimeout;

                        channel = CreateSimpleChannel(factory);
                        defaultBinding = null;
                        break;
                    }
                case Constants.SchemeNetTcp:
                    {
                        ChannelFactory<TContract> factory = CreateChannelFactory(address, new NetTcpBinding(), context);
                        // Same cast rule as for HTTP: a configured endpoint must use a
                        // NetTcpBinding.
                        NetTcpBinding binding = (NetTcpBinding)factory.Endpoint.Binding;
                        if (isStreamed && binding.TransferMode.Equals(TransferMode.Buffered))
                        {
                            binding.TransferMode = TransferMode.Streamed;

                            // Set maximum receive message size only when file streaming is enabled
                            if (maxReceiveMessageSize > 0)
                                binding.MaxReceivedMessageSize = maxReceiveMessageSize;
                        }

                        // The same default-raising checks as in the HTTP branch, made against a
                        // fresh NetTcpBinding.
                        NetTcpBinding defaultBinding = new NetTcpBinding();
                        if (binding.MaxReceivedMessageSize == defaultBinding.MaxReceivedMessageSize)
                            binding.MaxReceivedMessageSize = Constants.MaxReceivedMessageSize;
                        if (binding.ReaderQuotas.MaxArrayLength == defaultBinding.ReaderQuotas.MaxArrayLength)
                            binding.ReaderQuotas.MaxArrayLength = Constants.MaxArrayLength;
                        if (binding.ReaderQuotas.MaxStringContentLength == defaultBinding.ReaderQuotas.MaxStringContentLength)
                            binding.ReaderQuotas.MaxStringContentLength = Constants.MaxStringContentLength;
                        if (binding.ReceiveTimeout == defaultBinding.ReceiveTimeout)
                            binding.ReceiveTimeout = Constants.ReceiveTimeout;
                        if (binding.SendTimeout == defaultBinding.SendTimeout)
                            binding.SendTimeout = Constants.SendTimeout;
                       
                        // Port sharing is turned on for every net.tcp channel, whether its
                        // endpoint is configured or not.
                        binding.PortSharingEnabled = true;
                        if (!ClientConfiguration.EndPoints.Contains(address.Uri.AbsolutePath.Substring(1)))
                            binding.Security.Mode = SecurityMode.None;
                        
                        channel = CreateSimpleChannel(factory);
                        defaultBinding = null;
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException(string.Format("The {0} scheme is not supported", address.Uri.Scheme));
            }

            return channel;
        }

        private static ChannelFactory<TContract> CreateChannelFactory(EndpointAddress address, Binding binding, InstanceContext context)
        {
            ChannelFactory<TContract> channelFactory = null;
            // For a path of just "/", Substring(1) gives "", which matches only an endpoint
            // configured with an empty name.
            string endpointName = address.Uri.AbsolutePath.Substring(1);
            if (!ClientConfiguration.EndPoints.Contains(endpointName))
            {
                if (context == null)
                {
                    channelFactory = new ChannelFactory<TContract>(binding, address);
                }
                else
                {
                    channelFactory = new DuplexChannelFactory<TContract>(context, binding, address);
                }
            }
            else
            {
                // With a configured name, the binding argument is ignored and the endpoint's
                // binding and behaviours come from config; the address passed here still replaces
                // the configured address.
                if (context == null)
                {
                    channelFactory = new ChannelFactory<TContract>(endpointName, address);
                }
                else
                {
                    channelFactory = new DuplexChannelFactory<TContract>(context, endpointName, address);
                }
            }
            // Raises MaxItemsInObjectGraph to int.MaxValue on each operation that uses the
            // DataContractSerializer; operations with another serializer are left as they are.
            foreach (var operation in channelFactory.Endpoint.Contract.Operations)
            {
                System.ServiceModel.Description.DataContractSerializerOperationBehavior dataContractBehavior =
                    operation.Behaviors[typeof(System.ServiceModel.Description.DataContractSerializerOperationBehavior)] as System.ServiceModel.Description.DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Constants.MaxItemsInObjectGraph;
                }
            }

            return channelFactory;
        }

        private static TContract CreateSimpleChannel(EndpointAddress address, Binding binding, InstanceContext context)
        {
            ChannelFactory<TContract> channelFactory = null;
            try
            {
                if (context == null)
                {
                    channelFactory = new ChannelFactory<TContract>(binding, address);
                }
                else
                {
                    channelFactory = new DuplexChannelFactory<TContract>(context, binding, address);
                }

                TContract channel = channelFactory.CreateChannel();
                return channel;
            }
            finally
            {
                if (channelFactory != null)
                {
                    if (channelFactory is IDisposable)
                    {
                        ((IDisposable)channelFactory).Dispose();
                    }
                }
            }
        }

        private static TContract CreateSimpleChannel(ChannelFactory<TContract> factory)
        {
            // The factory stays open and is not disposed here.
            TContract contract = factory.CreateChannel();
            return contract;
        }
    }
}
