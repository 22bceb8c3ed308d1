/*
 * Runs a managed custom action inside an InstallShield-hosted installer session, using an entry
 * point of the form "assembly!Namespace.Class.Method". The 32- and 64-bit entry methods both feed
 * InvokeCustomAction. It first builds a DTF Session from the remoting handle and callback pointer.
 * Then it parses the entry point, loads the class and finds the method, logging each failure and
 * returning Failure. Only after all of that succeeds does it create the class with the session,
 * call the method, and write start and end banners around it. The session is closed in the final
 * block of the run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

namespace Talrelor.Deployment.MsiSupport
{
    /// <summary>
    /// A dll called by InstallShield mini-windows installer custom actions in order to access the native window handle
    /// of the MSI session.
    /// </summary>
    public static class CustomActionProxy
    {
        /// <summary>
        /// Initializes a session object from a remoting handle
        ///
        /// Much of this code came from the Session.FromMessageHandle implementation from WiX v3.9.1519.0.
        /// </summary>
        /// <param name="sessionHandle">An InstallShield remoting handle for the MSI session.</param>
        /// <param name="remotingDelegatePtr">A function pointer to the installer callback function.</param>
        /// <returns>The initialized session object.</returns>
        private static Session CreateSessionFromRemotingHandle(int sessionHandle, IntPtr remotingDelegatePtr)
        {
            // The delegate type and native-methods class are internal to the DTF assembly, so they
            // are looked up by name on the assembly that defines Session; a null here makes the
            // following reflection calls throw, which the caller's catch turns into Failure.
            var sessionAssembly = typeof(Session).Assembly;
            var remotingDelegateType = sessionAssembly.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke");
            var nativeMethodsType = sessionAssembly.GetType("Microsoft.Deployment.WindowsInstaller.RemotableNativeMethods");

            // The RemotableNativeMethods.RemotingDelegate property is a Delegate type that expects to be the specific delegate
            // type MsiRemoteInvoke.  For some reason the Session object uses reflection to call the installer as opposed to
            // using a MsiRemoteInvoke delegate.  We'll turn the given pointer into a MsiRemoteInvoke delegate and pass it to
            // the native code in RemotableNativeMethods that will set it on the RemotingDelegate.

            // Convert the function pointer to an actual delegate
            var remotingDelegate = Marshal.GetDelegateForFunctionPointer(remotingDelegatePtr, remotingDelegateType);

            // Set it as RemotableNativeMethods.RemotingDelegate
            var nativeMethodsProperty = nativeMethodsType.GetProperty("RemotingDelegate", BindingFlags.NonPublic | BindingFlags.Static);
            // The static RemotingDelegate has to be set before MakeRemoteHandle below, because
            // every later Session call goes through this delegate to reach the installer.
            nativeMethodsProperty.SetValue(null, remotingDelegate);

            // Create the remoted session handle
            var nativeMethodsMethod = nativeMethodsType.GetMethod("MakeRemoteHandle", BindingFlags.NonPublic | BindingFlags.Static);
            // MakeRemoteHandle turns the incoming handle into a handle that DTF routes through the
            // remoting delegate; the int it returns is the one the Session is built on.
            var newSessionHandle = (int)nativeMethodsMethod.Invoke(null, new object[] {sessionHandle});

            // Create the managed Session object that's attached to the remote handles.
            var session = Session.FromHandle((IntPtr)newSessionHandle, false);

            // Just to prove it works...
            session.Log("Session object initialized from input remoting handle.");

            // The Session is created with ownsHandle false, so disposing it does not close the
            // handle; InvokeCustomAction still calls Close on it when it finishes.
            return session;
        }

        /// <summary>
        /// Console proxy for launching 32-bit custom actions.
        /// </summary>
        /// <param name="sessionHandle">The MSI session handle.</param>
        /// <param name="entryPoint">The custom action entry point.  This is normally encoded into the installer script.</param>
        /// <param name="remotingDelegatePtr">The installer callback function pointer.</param>
        /// <returns>The custom action return value</returns>
        public static int InvokeCustomAction32(int sessionHandle, string entryPoint, int remotingDelegatePtr)
        {
            // The callback pointer arrives as an int for 32-bit callers and as a long in the
            // 64-bit entry below, so each matches the host's pointer width before both become an
            // IntPtr.
            return InvokeCustomAction(sessionHandle, entryPoint, new IntPtr(remotingDelegatePtr));
        }

        /// <summary>
        /// Console proxy for launching 64-bit custom actions.
        /// </summary>
        /// <param name="sessionHandle">The MSI session handle.</param>
        /// <param name="entryPoint">The custom action entry point.  This is normally encoded into the installer script.</param>
        /// <param name="remotingDelegatePtr">The installer callback function pointer.</param>
        /// <returns>The custom action return value</returns>
        public static int InvokeCustomAction64(int sessionHandle, string entryPoint, long remotingDelegatePtr)
        {
            // Same as the 32-bit entry, but widened from a long.
            return InvokeCustomAction(sessionHandle, entryPoint, new IntPtr(remotingDelegatePtr));
        }

        /// <summary>
        /// Launch the custom action.
        /// </summary>
        /// <param name="sessionHandle">The MSI session handle.</param>
        /// <param name="entryPoint">The custom action entry point.  This is normally encoded into the installer script.</param>
        /// <param name="remotingDelegatePtr">The installer callback function pointer.</param>
        /// <returns>The custom action return value</returns>
        public static int InvokeCustomAction(int sessionHandle, string entryPoint, IntPtr remotingDelegatePtr)
        {
            // Declared outside the try blocks because the load phase fills them and the execution
            // phase and finally block read them.
            Session session = null;
            string assemblyName;
            string className;
            string methodName;
            Type customActionClass;
            MethodInfo customActionMethod;

            // Load phase: any failure here, including an exception from an unexpected type,
            // returns Failure before anything is invoked, so the end banner in the later finally
            // is not written for these cases.
            try
            {
                session = CreateSessionFromRemotingHandle(sessionHandle, remotingDelegatePtr);

                if (string.IsNullOrEmpty(entryPoint))
                {
                    // Thrown rather than returned so that the catch below logs it, since the
                    // session already exists at this point.
                    throw new ArgumentNullException("entryPoint");
                }

                if (!FindEntryPoint(session, entryPoint, out assemblyName, out className, out methodName))
                {
                    return (int) ActionResult.Failure;
                }

                var padding = CreatePaddedString(methodName, '=', 120);
                session.Log(padding);
                var msg = string.Format("CAS: Custom Action Start - {0}.{1}", className, methodName);
                session.Log(CreatePaddedString(msg, ' ', 120));
                session.Log(CreatePaddedString(string.Empty, '-', padding.Length));
        
                // taken from MsiRemoteInvoke in the open source WiX project
                customActionClass = GetCustomActionClass(session, assemblyName, className);
                // GetCustomActionClass has already logged the reason, so a null only needs to be
                // turned into Failure.
                if (customActionClass == null)
                {
                    return (int) ActionResult.Failure;
                }

                customActionMethod = GetCustomActionMethod(session, customActionClass, methodName);
                if (customActionMethod == null)
                {
                    return (int) ActionResult.Failure;
                }
            }

            catch (Exception e)
            {
                // The session is null when CreateSessionFromRemotingHandle itself threw, so
                // nothing can be logged then; a logging failure is swallowed so that Failure is
                // still returned.
                if (session != null)
                {
                    try
                    {
                        session.Log("CAX: Custom Action Exception while loading:");
                        session.Log(e.ToString());
                    }
                    catch (Exception) { }
                }

                return (int) ActionResult.Failure;
            }


            // Execution phase: by now the session, class and method are all known to be non-null.
            try
            {
                // Sets the working directory to this assembly's folder, so relative paths used by
                // the custom action resolve next to the assembly.
                Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Requires a public constructor that takes the Session; a missing one throws and
                // is reported as Failure below.
                var customActionObject = Activator.CreateInstance(customActionClass, session);
                // Called with no arguments, so the target method must take no parameters; its
                // return value is ignored, and success means only that no exception escaped.
                customActionMethod.Invoke(customActionObject, null);
                return (int) ActionResult.Success;
            }

            catch (InstallCanceledException)
            {
                return (int) ActionResult.UserExit;
            }

            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the custom action, so a wrapped cancel is
                // still reported as a user exit.
                if (e is TargetInvocationException && e.InnerException is InstallCanceledException)
                {
                    return (int) ActionResult.UserExit;
                }

                // The session is always non-null here, because the load phase returned early if it
                // could not be created.
                session.Log("CAX: Custom action exception thrown during execution:");
                session.Log(e.ToString());
                return (int) ActionResult.Failure;
            }

            finally
            {
                // Runs after every return in this try, including the catch paths, so each executed
                // action gets an end banner and the session is always closed.
                var padding = CreatePaddedString(methodName, '-', 120);
                session.Log(padding);
                var msg = string.Format("CAE: Custom Action End - {0}.{1}", className, methodName);
                session.Log(CreatePaddedString(msg, ' ', 120));
                session.Log(CreatePaddedString(string.Empty, '=', 120));
                session.Close();
            }
        }

        /// <summary>
        /// Centres text between equal runs of the pad character. For example, "msiDoAction" (11
        /// chars) with width 120 gives a padding of 109, so 54 pad chars, a space, the text, a
        /// space and 54 pad chars: 121 chars. Text of 114 or more chars gets a floor of 6, which
        /// means 3 pad chars on each side. Null or empty text gives a solid run of exactly
        /// targetLength chars.
        /// </summary>
        private static string CreatePaddedString(string centeredText, char pad, int targetLength)
        {
            if (string.IsNullOrEmpty(centeredText))
                return new string(pad, targetLength);
            var padding = targetLength - centeredText.Length;
            if (padding < 6)
                padding = 6;
            return string.Format("{0} {1} {0}", new string(pad, padding / 2), centeredText); //eg ====msiDoAction====
        }

        /// <summary>
        /// Parse the entry point into assemblyName, className and methodName
        /// </summary>
        /// <param name="session">session of teh msi install</param>
        /// <param name="entryPoint">eg TalrelorDriverCA.dll !Talrelor.Deployment.InstallShield.InstallShieldCustomPostUiAction.msiDoAction</param>
        /// <param name="assemblyName">out</param>
        /// <param name="className">out</param>
        /// <param name="methodName">out</param>
        /// <returns>true Success. false, logging to MSI</returns>
        private static bool FindEntryPoint(Session session, string entryPoint, out string assemblyName, out string className, out string methodName)
        {
            assemblyName = null;
            className = null;
            methodName = null;
            string ep = entryPoint;

            // The assembly ends at the first '!', and the class and method split at the last '.',
            // so dots inside the assembly or namespace part are kept. For example,
            // "A.dll!Ns.Cls.Run" gives assembly "A.dll", class "Ns.Cls" and method "Run".
            int indexOfBang = ep.IndexOf('!');
            int indexOfLastPeriod = ep.LastIndexOf('.');

            // Rejects a missing '!', a missing '.', or a last '.' that falls before the '!'. A '.'
            // right after the '!' gives an empty class name, which is not rejected here.
            if (indexOfBang < 0 || indexOfLastPeriod < 0 || indexOfLastPeriod < indexOfBang)
            {
                session.Log("Error: invalid custom action entry point:" + entryPoint);
                return false;
            }

            assemblyName = ep.Substring(0, indexOfBang);
            className = ep.Substring(indexOfBang + 1, indexOfLastPeriod - indexOfBang - 1);
            methodName = ep.Substring(indexOfLastPeriod + 1);
            return true;
        }


        /// <summary>
        /// Loads the given assembly from disk, and returns the type of the customActionClass in that assembly.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="assemblyName"></param>
        /// <param name="className"></param>
        /// <returns>The type of the class or null on a load error.</returns>
        private static Type GetCustomActionClass(Session session, string assemblyName, string className)
        {
            // Only the listed load and type-resolution exceptions are logged here and become null;
            // any other exception propagates to InvokeCustomAction's outer catch, which also
            // returns Failure.
            Exception thrown = null;
            Type customActionType = null;
            try
            {
                var assembly = AppDomain.CurrentDomain.Load(assemblyName);
                // throwOnError means a missing class raises TypeLoadException, which is caught
                // below, instead of returning null; the class name is matched without regard to
                // case.
                customActionType = assembly.GetType(className, /*throwOnError*/true, /*ignoreCase*/true);
            }

            catch (IOException e)
            {
                thrown = e;
            }

            catch (BadImageFormatException e)
            {
                thrown = e;
            }

            catch (TypeLoadException e)
            {
                thrown = e;
            }

            catch (ReflectionTypeLoadException e)
            {
                thrown = e;
            }

            catch (System.Security.SecurityException e)
            {
                thrown = e;
            }

            if (thrown == null)
                return customActionType;

            session.Log("Error: could not load custom action class " + className + " from assembly: " + assemblyName);
            session.Log(thrown.ToString());
            return null;
        }

        /// <summary>
        /// Gets the publicly accessible method of customActionClass with name methodName.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="customActionClass"></param>
        /// <param name="methodName"></param>
        /// <returns></returns>
        private static MethodInfo GetCustomActionMethod(Session session, Type customActionClass, string methodName)
        {
            // GetMethods returns public instance and static methods, including inherited ones. The
            // name match is case-sensitive and the first match wins, so with overloads the chosen
            // one depends on reflection order.
            MethodInfo[] customActionMethods = customActionClass.GetMethods();
            foreach (MethodInfo method in customActionMethods)
            {
                if (method.Name == methodName)
                    return method;
            }

            session.Log("Error: custom action method \"" + methodName + "\" is missing.");
            return null;
        }
    }
}
