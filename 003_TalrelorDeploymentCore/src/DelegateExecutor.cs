/*
 * Runs a delegate inside a newly created application domain and hands its result or exception back
 * to the caller. The delegate and the result travel between domains through AppDomain data slots,
 * so both must be serializable across the boundary. The domain is unloaded whether or not the call
 * succeeds. A serializable instance of this class carries the two base directories into the new
 * domain for its assembly resolve handler, which searches the supplied directory for assemblies
 * that normal probing misses.
 */
using System;
using System.IO;
using System.Reflection;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    [Serializable]
    public class DelegateExecutor
    {
        private string _callingDomainBaseDir;
        private string _suppliedBaseDir;

        /// <summary>
        /// Run a function in a new App Domain, and return the result.
        /// </summary>
        /// <param name="func">The function to run.</param>
        /// <returns>The function result.</returns>
        public static T RunInAppDomain<T>(Func<T> func)
        {
            // Uses the current base directory both for probing and for the resolve handler.
            return RunInAppDomain(func, AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Run a function in a new App Domain, and return the result.
        /// </summary>
        /// <param name="func">The function to run.</param>
        /// <param name="baseDir">The base dir for the new app domain.  Uses that as a lookup for ad-hoc assemblies.</param>
        /// <returns>The function result.</returns>
        public static T RunInAppDomain<T>(Func<T> func, string baseDir)
        {
            using (new LogFun())
            {
                DelegateExecutor exec = new DelegateExecutor();
                exec._callingDomainBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                exec._suppliedBaseDir = baseDir;


                string domainName = "Delegate Executor " + func.GetHashCode();

                var domainInfo = new AppDomainSetup();
                // Normal probing starts in the caller's base directory. The supplied directory is
                // searched only by DomainOnAssemblyResolve, after normal probing fails.
                domainInfo.ApplicationBase = exec._callingDomainBaseDir;
                AppDomain domain = AppDomain.CreateDomain(domainName, null, domainInfo);

                domain.AssemblyResolve += exec.DomainOnAssemblyResolve;

                try
                {
                    domain.SetData("toInvoke", func);

                    // The callback runs in the new domain, reads the delegate from the toInvoke
                    // slot, and stores either the result or the caught exception in that domain's
                    // data.
                    domain.DoCallBack(
                        () =>
                        {
                            try
                            {
                                // Fetch the delegate back
                                var toInvoke = (Func<T>) AppDomain.CurrentDomain.GetData("toInvoke");
                                AppDomain.CurrentDomain.SetData("result", toInvoke.Invoke());
                            }
                            catch (Exception e)
                            {
                                AppDomain.CurrentDomain.SetData("Exception", e);
                            }
                        });

                    // An exception raised in the new domain is thrown again here, in the caller's
                    // domain.
                    var innerException = (Exception) domain.GetData("Exception");
                    if (innerException != null)
                        throw innerException;

                    return (T) domain.GetData("result");
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }

        /// <summary>
        /// Tries Name.dll and then Name.exe in the supplied directory and loads the first one that
        /// passes TestAssemblyMatch. Returning null lets the resolution fail.
        /// </summary>
        private Assembly DomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);

            // First check with a dll.
            string testPath = Path.Combine(_suppliedBaseDir, assemblyName.Name + ".dll");
            if (TestAssemblyMatch(assemblyName, testPath))
                return Assembly.LoadFrom(testPath);

            // Now check with an exe.
            testPath = Path.Combine(_suppliedBaseDir, assemblyName.Name + ".exe");
            if (TestAssemblyMatch(assemblyName, testPath))
                return Assembly.LoadFrom(testPath);

            return null;
        }

        /// <summary>
        /// A file counts as a match when it exists at the path.
        /// </summary>
        private bool TestAssemblyMatch(AssemblyName assemblyName, string testAssemblyPath)
        {
            if (!File.Exists(testAssemblyPath)) return false;

            return true;
        }
    }
}
