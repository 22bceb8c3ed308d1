/*
 * Creates the deployment service objects by assembly and class name, through GenericFactory and
 * ReflectionConstants, rather than by direct type reference. The repository channel is handled
 * differently: CreateRepositoryChannel keeps one channel in a static field and reuses it while it
 * is Opened. Otherwise it drops that channel and builds a new one by reflection on the generic
 * secure channel factory. CloseIQChannel aborts and clears the same field, so the next read builds
 * a fresh channel; both take the same lock.
 */
using System;
using System.Reflection;
using Talrelor.Lib;

namespace Talrelor.Deployment.Interfaces
{
    public static class Factory
    {
		public static IInstallationQualification CreateInstallationQualification() 
		{
            return GenericFactory.CreateInstance<IInstallationQualification>(ReflectionConstants.CLASS_IQ, ReflectionConstants.DLL_IQ);
		}

        public static IInstallDataReader CreateInstallDataReader()
        {
            return GenericFactory.CreateInstance<IInstallDataReader>(ReflectionConstants.CLASS_InstallationRegistrar, ReflectionConstants.DLL_CORE);
        }

        public static IDeploymentPackageController CreateDeploymentPackageController()
        {
            return GenericFactory.CreateInstance<IDeploymentPackageController>(ReflectionConstants.CLASS_DeploymentPackageController, ReflectionConstants.DLL_PackageController);
        }

        /// <summary>
        /// Shared cache of the channel; it is read and written only while lockForChannel is held.
        /// </summary>
        static IDeploymentRepository repChannel = null;
        static object lockForChannel = new object();

        public static IDeploymentRepository CreateRepositoryChannel
        {
            get
            {
                lock (lockForChannel)
                {
                    // Only an object that is an IChannel has its state checked; any other non-null
                    // object stays cached and is returned as is.
                    if (repChannel != null && repChannel is System.ServiceModel.Channels.IChannel)
                    {
                        System.ServiceModel.Channels.IChannel channel = (System.ServiceModel.Channels.IChannel)repChannel;
                        if (channel.State != System.ServiceModel.CommunicationState.Opened)
                        {
                            try
                            {
                                // A Faulted channel cannot be closed gracefully, so it is aborted;
                                // in any other non-Opened state, a timed Close is tried.
                                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                                    channel.Abort();
                                else
                                    channel.Close(new SelralinTimeSpan(0, 0, 2));
                            }
                            catch { }
                            finally
                            {
                                // Runs even when Close or Abort throws (the catch swallows the
                                // exception), so a bad channel is always dropped and rebuilt
                                // below.
                                repChannel = null;
                            }
                        }
                    }
                    if (repChannel == null)
                    {
                        Assembly lib = Assembly.Load(ReflectionConstants.DLL_LibServices);
                        Type deploymentType = lib.GetType(ReflectionConstants.CLASS_SecureChannelFactory);
                        Type[] typeArgs = { typeof(IDeploymentRepository) };
                        // SecureChannelFactory`1 is an open generic type; MakeGenericType closes
                        // it over IDeploymentRepository so that its static methods can be invoked.
                        Type constructed = deploymentType.MakeGenericType(typeArgs);
                        MethodInfo[] members = constructed.GetMethods(BindingFlags.Public | BindingFlags.Static);
                        foreach (MethodInfo methodInfo in members)
                        {
                            // Picks the parameterless, non-generic CreateStreamChannel among the
                            // overloads with that name; if none matches, or the result is not an
                            // IDeploymentRepository, repChannel stays null and null is returned.
                            if (methodInfo.Name.Equals("CreateStreamChannel") && !methodInfo.IsGenericMethod && methodInfo.GetParameters().Length == 0)
                            {
                                repChannel = methodInfo.Invoke(null, null) as IDeploymentRepository;
                                break;
                            }
                        }
                    }
                    return repChannel;
                }
            }
        }


        /// <summary>
        /// Aborts rather than closes, whatever the channel's state, then clears the cache; the lock
        /// covers the whole if statement.
        /// </summary>
        public static void CloseIQChannel()
        {
            lock (lockForChannel)
            if (repChannel != null && repChannel is System.ServiceModel.Channels.IChannel)
            {
                System.ServiceModel.Channels.IChannel channel = (System.ServiceModel.Channels.IChannel)repChannel;
                try
                {
                    channel.Abort();
                }
                catch { }
                finally
                {
                    repChannel = null;
                }
            }
        }

        public static IDeploymentRepository CreateDeploymentRepository()
        {
            return ReflectionUtils.GetRepository();
        }

        public static IManifestUpdater GetManifestUpdater()
        {
            return GenericFactory.CreateInstance<IManifestUpdater>(ReflectionConstants.CLASS_ManifestUpdater, ReflectionConstants.DLL_IQ);
        }

        public static IVFManifest GetVFManifest()
        {
            return GenericFactory.CreateInstance<IVFManifest>(ReflectionConstants.CLASS_VFManifest, ReflectionConstants.DLL_IQ);
        }

        public static IEClientSync GetEClientSyncInstrumentDriver()
        {
            return GenericFactory.CreateInstance<IEClientSync>(ReflectionConstants.CLASS_eClientSyncInstrDriver, ReflectionConstants.DLL_eClientSync);
        }
    }
}
