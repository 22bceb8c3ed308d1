using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace Talrelor.Lib
{
    /// <summary>
    /// A generic type factory.
    /// It throws exceptions when type is not found
    /// </summary>
    public static class GenericFactory
    {
        private static Dictionary<string, Assembly> assemblies;
        private static byte[] publicKey;
        
        /// <summary>
        /// Initializes static members of the <see cref="GenericFactory"/> class.
        /// </summary>
        static GenericFactory()
        {
            assemblies = new Dictionary<string, Assembly>();
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            publicKey = name.GetPublicKey();
        }
        
        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <typeparam name="I">Generic type name.</typeparam>
        /// <param name="descriptor">Type name and assembly name separated by a comma.</param>
        /// <param name="args">Constructor parameters or null if none.</param>
        /// <returns>Object implementing interface of type I</returns>
        public static I CreateInstance<I>(string descriptor, params object[] args)
        {
            if (string.IsNullOrEmpty(descriptor))
                throw new ArgumentException("descriptor is null or empty");
            if (!descriptor.Contains(","))
                throw new ArgumentException("descriptor must be of the form 'typeName,assemblyName'");

            string[] parts = descriptor.Split(new char[] { ',' });
            string typeName = parts[0].Trim();
            if (typeName.Equals(string.Empty))
            {
                throw new ArgumentException("descriptor typeName is missing");
            }

            string assemblyName;
            if (parts.Length == 2)
            {
                assemblyName = parts[1].Trim();
            }
            else
            {
                string[] rest = new string[parts.Length - 1];
                Array.ConstrainedCopy(parts, 1, rest, 0, parts.Length - 1);
                assemblyName = String.Join(",", rest).Trim();
            }

            if (assemblyName.Equals(string.Empty))
            {
                throw new ArgumentException("descriptor assemblyName is missing");
            }

            return CreateInstance<I>(typeName, assemblyName, args);
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <typeparam name="I">Generic type name.</typeparam>
        /// <param name="typeName">Type name (Can be interface type name if provided from configuration).</param>
        /// <param name="assemblyName">Name of the assembly.</param>
        /// <param name="args">Constructor parameters or null if none.</param>
        /// <returns>Object implementing interface of type I</returns>
        public static I CreateInstance<I>(string typeName, string assemblyName, params object[] args)
        {
            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentNullException("typeName is null or empty");
            if (string.IsNullOrEmpty(assemblyName))
                throw new ArgumentNullException("assemblyName is null or empty");

            Assembly assembly = LoadAssembly(assemblyName);
            object instance = null;
            try
            {
                instance = assembly.CreateInstance(typeName, false, BindingFlags.CreateInstance, null, args, null, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }

            if (instance == null)
            {
                throw new System.TypeLoadException("Cannot find type " + typeName);
            }
            
            I theObj = default(I);
            try
            {
            	theObj = (I)instance;            
            }
            catch(Exception e)
            {
                throw new System.TypeLoadException(String.Format("{0} does not implement the generic type {1}; check inner exception", typeName, typeof(I).ToString()), e);
            }
            return theObj;
        }
        
        /// <summary>
        /// Loads and caches an assembly using its assembly display name.
        /// </summary>
        /// <param name="assemblyName">Assembly name. This can be a full assembly display name or just
        /// the name itself.</param>
        /// <returns>Returns reference to the assembly</returns>
        /// <exception cref="System.IO.FileNotFoundException">assembly cannot be found</exception>
        /// <exception cref="System.BadImageFormatException">assembly is invalid</exception>
        /// <exception cref="System.Security.SecurityException">assemblies from network path are not to be trusted. General security exception probably due to security policy on machine or calling process.</exception>
        /// <remarks>Uses Assembly.Load(string) or Assembly.LoadFrom(string) to load the
        /// assembly</remarks>
        public static Assembly LoadAssembly(string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName))
                throw new ArgumentException("assemblyName is null or empty");
            Assembly assembly = null;
            AssemblyName an = null;
            string name;

            bool isAssemblyDisplayName = assemblyName.Contains(",");
            if (isAssemblyDisplayName)
            {
                an = new AssemblyName(assemblyName);
                name = an.Name;
            }
            else
            {
                string ext = Path.GetExtension(assemblyName);
                if (ext != ".dll" && ext != ".exe")
                {
                    assemblyName += ".dll";
                    ext = ".dll";
                }

                name = Path.GetFileNameWithoutExtension(assemblyName).Trim();

                if (!assemblyName.Contains(@"\"))
                {
                    string localExecFile =  Assembly.GetExecutingAssembly().CodeBase;
                    if (localExecFile.Contains("#"))
                    {
                        localExecFile = localExecFile.Replace("#", "%23");
                    }
                    assemblyName = Path.Combine(Path.GetDirectoryName(new Uri(localExecFile).LocalPath), assemblyName);
                }
            }

            lock (assemblies)
            {
                if (assemblies.ContainsKey(name))
                {
                    assembly = (Assembly)assemblies[name];
                }
                else
                {
                    try
                    {
                        if (isAssemblyDisplayName)
                        {
                            assembly = Assembly.Load(an);
                        }
                        else
                        {
                            string fileName = Path.GetFileName(assemblyName);
                            string directory = Path.GetDirectoryName(assemblyName);

                            // if the directory does not exist, maybe we're using executable relative paths for instrument dlls
                            if (!Directory.Exists(directory))
                            {
                                string executableDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\Instruments", directory); // Assume TStation
                                assemblyName = Path.Combine(executableDirectory, fileName);
                            }
                            assembly = Assembly.LoadFrom(assemblyName);
                        }

                        if (assembly == null)
                        {
                            throw new System.TypeLoadException("Cannot load assembly " + assemblyName);
                        }
                    }
                    catch(Exception e1)
                    {
                        if (isAssemblyDisplayName)
                        {
                            throw new System.TypeLoadException(String.Format("Cannot load assembly {0}; check inner exception.", assemblyName), e1);
                        }
                        try {
                        	if (!isAssemblyDisplayName)
                        	{
                            	assembly = Assembly.Load(name);
                        	}
                        }
                        catch(Exception e2)
                        {
                        	throw new System.TypeLoadException(String.Format("Cannot load assembly {0}; check inner exception.", assemblyName), e2);
                        }
                    }

                    if (assembly == null)
                    {
                        throw new System.TypeLoadException("Cannot load assembly " + assemblyName);
                    }

                    AssemblyName def = assembly.GetName();

                    byte[] bytes = def.GetPublicKey();

                    if (bytes.Length != publicKey.Length)
                    {
                        throw new System.TypeLoadException("Invalid public key on assembly " + assemblyName);
                    }

                    int i = 0;
                    while (i < bytes.Length)
                    {
                        if (bytes[i] != publicKey[i])
                        {
                            break;
                        }
                        i++;
                    }

                    if (i < bytes.Length)
                    {
                        throw new System.TypeLoadException("Invalid public key on assembly " + assemblyName);
                    }

                    assemblies.Add(name, assembly);
                }
            }

            return assembly;
        }
    }
}
