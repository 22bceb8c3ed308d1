/*
 * Builds deployment components from assemblies located by name at run time, using reflection
 * instead of direct type references. GetRepository creates a DeploymentRepository and calls its
 * AuthenticateAsAdmin method before handing it out. GetPackageController gives the controller a
 * delegate to the parameterless GetRepository, so the controller can create repositories itself.
 * Every method wraps any failure, including a missing type or method, in a plain Exception whose
 * InnerException carries the cause.
 */
using System;
using System.Reflection;
using System.IO;

namespace Talrelor.Deployment.Interfaces
{
    internal static class ReflectionUtils
    {
        public static IDeploymentRepository GetRepository()
        {
            return GetRepository(null);
        }

        /// <summary>
        /// With no sourceDir the assembly is found by normal probing; with one, the DLL in that
        /// folder is only opened to read its full AssemblyName, which is then passed to
        /// Assembly.Load. Each call creates a new, authenticated instance.
        /// </summary>
        public static IDeploymentRepository GetRepository(string sourceDir)
        {
            try
            {
                Assembly asm;
                if (String.IsNullOrEmpty(sourceDir))
                    asm = Assembly.Load("Talrelor.Deployment.Repository");
                else
                {
                    string asmFullPath = Path.Combine(sourceDir, String.Concat("Talrelor.Deployment.Repository", ".dll"));
                    AssemblyName asmName = AssemblyName.GetAssemblyName(asmFullPath);
                    asm = Assembly.Load(asmName);
                }

                IDeploymentRepository rep = (IDeploymentRepository)Activator.CreateInstance(asm.GetType("Talrelor.Deployment.Repository.DeploymentRepository"));
                // The lookup covers public and non-public instance methods, and Invoke passes no
                // arguments, so AuthenticateAsAdmin must be parameterless; if the method isn't
                // found, mi is null and the resulting exception is wrapped below.
                MethodInfo mi = rep.GetType().GetMethod("AuthenticateAsAdmin", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                mi.Invoke(rep, null);
                return rep;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create instance of Talrelor.Deployment.Repository.DeploymentRepository", ex);
            }
        }

        public static IDeploymentPackageController GetPackageController()
        {
            try
            {
                Assembly asm = Assembly.Load("Talrelor.Deployment.PackageController");
                IDeploymentPackageController pc = (IDeploymentPackageController)Activator.CreateInstance(asm.GetType("Talrelor.Deployment.PackageController.DeploymentPackageController"));
                PropertyInfo pi = pc.GetType().GetProperty("RepositoryCreator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                // new Type[0] selects the parameterless GetRepository overload;
                // RepositoryCreator's type must be a delegate that matches a no-argument method
                // returning IDeploymentRepository, or CreateDelegate throws.
                var value = Delegate.CreateDelegate(pi.PropertyType, typeof(ReflectionUtils).GetMethod("GetRepository", new Type[0]));
                pi.SetValue(pc, value, null);
                return pc;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create instance of Talrelor.Deployment.PackageController.DeploymentPackageController", ex);
            }
        }

        public static I CreateInstance<I>(string className, string assemblyName)
        {
            try
            {
                Assembly asm = Assembly.Load(assemblyName);
                // If className isn't found, GetType returns null and CreateInstance throws; the
                // cast fails when the type doesn't implement I, and the class needs a public
                // parameterless constructor.
                I newInstance = (I)Activator.CreateInstance(asm.GetType(className));
                return newInstance;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create instance of " + className, ex);
            }
        }

        public static object RunDatabaseClientMethod(string method, object[] args)
        {
            return RunDatabaseClientMethod(null, method, args);
        }

        public static object RunDatabaseClientMethod(string sourceDir, string methodName, object[] args)
        {
            try
            {
                Assembly asm;
                if (String.IsNullOrEmpty(sourceDir))
                    asm = Assembly.Load("Talrelor.Lib.Database");
                else
                {
                    string asmFullPath = Path.Combine(sourceDir, String.Concat("Talrelor.Lib.Database", ".dll"));
                    AssemblyName asmName = AssemblyName.GetAssemblyName(asmFullPath);
                    asm = Assembly.Load(asmName);
                }

                // The named method is invoked by member name with args, with the Type object
                // passed as the target, and its return value comes back as object, or null for a
                // void method.
                Type type = asm.GetType("Talrelor.Lib.Database.DatabaseClient");

                return type.InvokeMember(
                    methodName,
                    BindingFlags.InvokeMethod, null, type, args);

            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Unable to create instance of {0}\\{1}", "Talrelor.Lib.Database.DatabaseClient", methodName), ex);
            }
        }
    }
}
