/*
 * Stand-in for the product server's deployment database, which the deployment repository reads and
 * writes. The database is a folder, named by the environment variable DEPLOYMENT_REPOSITORY_STORE
 * (default: <temp>/deployment-repository); an absent folder is a database that is not there. Each
 * table is one file in it:
 *   COR_DBVersion.txt    the database version (one line)
 *   Packages.xml         <packages><package foundationVersion=".." minProductVersion="..">
 *                          PackageDefinition as DataContract XML</package></packages>
 *   Streams/<id>.bin     each package's content
 *   Deployments.xml      <deployments><deployment deviceId="GUID" packageId="GUID" status="Installed"
 *                          msiProductCode="GUID" packageName=".." installationInfo="..">
 *                          <property name=".." value=".." /></deployment></deployments>
 *   DriverVersions.xml, Notifications.xml, ProxyDescriptors.xml, Scans.xml
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Talrelor.Deployment.Repository
{
    /// <summary>
    /// The folder that holds the deployment database, and its table files.
    /// </summary>
    public static class DeploymentStore
    {
        /// <summary>The environment variable that names the store folder.</summary>
        public const string Setting = "DEPLOYMENT_REPOSITORY_STORE";

        /// <summary>The store folder: DEPLOYMENT_REPOSITORY_STORE, else deployment-repository in the temp folder.</summary>
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(Setting);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "deployment-repository") : folder;
            }
        }

        /// <summary>Throws unless the store folder exists (the database is there).</summary>
        public static void Open()
        {
            if (!Directory.Exists(Folder))
                throw new DirectoryNotFoundException(string.Format("The deployment database is not there: no folder {0} ({1})", Folder, Setting));
        }

        /// <summary>Full path of a table file in the store.</summary>
        public static string File(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Loads a table file, or an empty table with the given root when it is absent.</summary>
        public static XDocument Load(string name, string root)
        {
            Open();
            var path = File(name);
            return System.IO.File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement(root));
        }

        /// <summary>Writes a table file back.</summary>
        public static void Save(XDocument table, string name)
        {
            table.Save(File(name));
        }

        /// <summary>An object as DataContract XML.</summary>
        internal static XElement ToXml<T>(T value)
        {
            // Through text: an XDocument writer takes no base64 data (the hash bytes).
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text))
                new DataContractSerializer(typeof(T)).WriteObject(writer, value);
            return XElement.Parse(text.ToString());
        }

        /// <summary>An object read back from DataContract XML.</summary>
        internal static T FromXml<T>(XElement xml)
        {
            using (XmlReader reader = xml.CreateReader())
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }
    }
}
