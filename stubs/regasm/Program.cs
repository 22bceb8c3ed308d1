/*
 * Stand-in for the .NET Framework's regasm.exe (<Windows>\Microsoft.NET\Framework[64]\v4.0.30319), as
 * DotNetUtils (007) starts it:  regasm "<assembly>" [/u]
 * It registers each public, COM-visible class of the assembly that has a Guid and a public parameterless
 * constructor where Windows keeps COM classes, HKLM\SOFTWARE\Classes (HKEY_CLASSES_ROOT), in the managed registry:
 *   CLSID\{guid}: default = class name; InprocServer32: default = mscoree.dll, ThreadingModel, Class, Assembly,
 *     RuntimeVersion, CodeBase, the same under a subkey named by the assembly version; ProgId; the .NET category
 *     under Implemented Categories;
 *   <ProgId> (the ProgId attribute, else the class name): default = class name; CLSID: default = {guid}.
 * /u deletes those keys. Prints "Types registered successfully" / "Types un-registered successfully" and exits 0;
 * an assembly that cannot be loaded gives "RegAsm : error RA0000 : ..." and exit code 100.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
    /// <summary>
    /// regasm's registration and unregistration of an assembly's COM classes.
    /// </summary>
    public static class Program
    {
        private const string ClassesKey = @"SOFTWARE\Classes\";
        private const string ManagedCategory = "{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}";

        public static int Main(string[] args)
        {
            // An option is /name or -name; under Mono a full path starts with / too, but holds another /.
            Func<string, bool> isOption = a => a.StartsWith("-") || (a.StartsWith("/") && !a.Substring(1).Contains("/"));
            bool unregister = args.Where(isOption).Any(a => a.Substring(1).Equals("u", StringComparison.OrdinalIgnoreCase) || a.Substring(1).Equals("unregister", StringComparison.OrdinalIgnoreCase));
            string file = args.FirstOrDefault(a => !isOption(a));
            if (file == null)
            {
                Console.WriteLine("RegAsm : error RA0000 : No input file has been specified");
                return 100;
            }
            Type[] types;
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(Path.GetFullPath(file));
                types = assembly.GetExportedTypes().Where(t => IsComClass(t, assembly)).ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine("RegAsm : error RA0000 : Unable to locate input assembly '{0}' or one of its dependencies. {1}", file, ex.Message);
                return 100;
            }
            if (types.Length == 0)
            {
                Console.WriteLine("RegAsm : warning RA0000 : No types were {0}", unregister ? "un-registered" : "registered");
                return 0;
            }
            foreach (Type type in types)
            {
                if (unregister)
                    Unregister(type);
                else
                    Register(type, assembly);
            }
            Console.WriteLine(unregister ? "Types un-registered successfully" : "Types registered successfully");
            return 0;
        }

        /// <summary>A public concrete class with a public parameterless constructor and a Guid, visible to COM (the assembly's ComVisible unless the class says otherwise).</summary>
        private static bool IsComClass(Type type, Assembly assembly)
        {
            var visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(assembly, typeof(ComVisibleAttribute));
            return type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && type.GetConstructor(Type.EmptyTypes) != null
                && (visible == null || visible.Value) && Attribute.IsDefined(type, typeof(GuidAttribute), false);
        }

        private static string ProgId(Type type)
        {
            var progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute), false);
            return progId != null ? progId.Value : type.FullName;
        }

        private static string Clsid(Type type)
        {
            return "{" + new Guid(((GuidAttribute)Attribute.GetCustomAttribute(type, typeof(GuidAttribute), false)).Value).ToString().ToUpperInvariant() + "}";
        }

        private static void Register(Type type, Assembly assembly)
        {
            string clsid = Clsid(type), progId = ProgId(type);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassesKey + progId))
            {
                key.SetValue("", type.FullName);
                using (RegistryKey sub = key.CreateSubKey("CLSID"))
                    sub.SetValue("", clsid);
                key.Flush();
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassesKey + @"CLSID\" + clsid))
            {
                key.SetValue("", type.FullName);
                using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                {
                    server.SetValue("", "mscoree.dll");
                    server.SetValue("ThreadingModel", "Both");
                    WriteServerValues(server, type, assembly);
                    using (RegistryKey version = server.CreateSubKey(assembly.GetName().Version.ToString()))
                        WriteServerValues(version, type, assembly);
                }
                using (RegistryKey sub = key.CreateSubKey("ProgId"))
                    sub.SetValue("", progId);
                key.CreateSubKey(@"Implemented Categories\" + ManagedCategory).Close();
                key.Flush();
            }
        }

        private static void WriteServerValues(RegistryKey key, Type type, Assembly assembly)
        {
            key.SetValue("Class", type.FullName);
            key.SetValue("Assembly", assembly.FullName);
            key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
            key.SetValue("CodeBase", assembly.CodeBase);
        }

        private static void Unregister(Type type)
        {
            string clsid = Clsid(type), progId = ProgId(type);
            Registry.LocalMachine.DeleteSubKeyTree(ClassesKey + @"CLSID\" + clsid, false);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ClassesKey + progId + @"\CLSID"))
            {
                if (key == null || !clsid.Equals(key.GetValue("") as string, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            Registry.LocalMachine.DeleteSubKeyTree(ClassesKey + progId, false);
        }
    }
}
