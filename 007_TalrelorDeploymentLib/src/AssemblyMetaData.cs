/*
 * Reads the target platform (processor architecture) from a .NET assembly's metadata, so that
 * installutil/regasm can be chosen from the matching .NET Framework folder (32-bit or 64-bit).
 */
using System;
using System.Reflection;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Metadata of an assembly file.
    /// </summary>
    public class AssemblyMetaData
    {
        /// <summary>
        /// Platform an assembly is built for.
        /// </summary>
        public enum TargetPlatform
        {
            AnyCpu,
            X86,
            X64
        }

        /// <summary>
        /// The platform the assembly is built for.
        /// </summary>
        public TargetPlatform Platform { get; private set; }

        /// <summary>
        /// Reads the assembly at <paramref name="path"/>; null when it is missing or not a .NET assembly.
        /// </summary>
        public static AssemblyMetaData ReadFile(string path)
        {
            try
            {
                var arch = AssemblyName.GetAssemblyName(path).ProcessorArchitecture;
                var platform = TargetPlatform.AnyCpu;
                if (arch == ProcessorArchitecture.X86)
                    platform = TargetPlatform.X86;
                else if (arch == ProcessorArchitecture.Amd64 || arch == ProcessorArchitecture.IA64)
                    platform = TargetPlatform.X64;
                return new AssemblyMetaData { Platform = platform };
            }
            catch (Exception ex)
            {
                Logger.Debug("Could not read assembly metadata of {0}: {1}", path, ex.Message);
                return null;
            }
        }
    }
}
