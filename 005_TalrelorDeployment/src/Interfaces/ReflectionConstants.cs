/*
 * Assembly simple names (DLL_*) and full type names (CLASS_*) that Factory passes to
 * GenericFactory, Assembly.Load and Assembly.GetType. A name that no longer matches its assembly
 * or type only fails at run time, when that object is created.
 */
namespace Talrelor.Deployment.Interfaces
{
    internal sealed class ReflectionConstants
    {
        public const string DLL_LibServices = "Talrelor.Lib.Services";
        /// <summary>
        /// The `1 suffix is the CLR name of a generic type with one type parameter;
        /// Assembly.GetType needs it to find the open generic type.
        /// </summary>
        public const string CLASS_SecureChannelFactory = "Talrelor.Lib.Services.SecureChannelFactory`1";

        public const string DLL_IQ = "Talrelor.Deployment.IQ";
        public const string CLASS_IQ = "Talrelor.Deployment.IQ.InstallationQualification";

        public const string CLASS_InstallationRegistrar = "Talrelor.Deployment.Core.InstallationRegistrar";

        /// <summary>
        /// A static field rather than a const, so it is read at run time and can be reassigned.
        /// </summary>
        public static string DLL_CORE = "Talrelor.Deployment.Core";

        public const string DLL_PackageController = "Talrelor.Deployment.PackageController";
        public const string CLASS_DeploymentPackageController = "Talrelor.Deployment.PackageController.DeploymentPackageController";
     
        public const string DLL_DeploymentRepository = "Talrelor.Deployment.Repository";
        public const string CLASS_DeploymentRepository = "Talrelor.Deployment.Repository.DeploymentRepository";
        public const string CLASS_MsiRunner = "Talrelor.Deployment.Repository.MsiRunner";

        public const string DLL_LibDatabase = "Talrelor.Lib.Database";
        public const string CLASS_LibDatabaseClient = "Talrelor.Lib.Database.DatabaseClient";


        public const string CLASS_ManifestUpdater = "Talrelor.Deployment.IQ.ManifestUpdater";
        public const string CLASS_VFManifest = "Talrelor.Deployment.IQ.VFManifest";

        public const string CLASS_eClientSyncInstrDriver = "Talrelor.eClientSync.Client.ClientInstrumentDriverResolver";

        public const string DLL_eClientSync = "Talrelor.eClientSync.Client";

    }
}
