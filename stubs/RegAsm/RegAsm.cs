// Stand-in for RegAsm.exe of the .NET Framework, which Mono does not ship. It does only what
// SetupForm asks of it: "<dll>" /codebase writes the COM registration of each COM-visible class
// with a Guid under HKEY_CLASSES_ROOT\CLSID, and "<dll>" /unregister removes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm;

public static class Program
{
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: RegAsm.exe <assembly> [/codebase | /unregister]");
                return 1;
            }
            string dllPath = Path.GetFullPath(args[0]);
            bool unregister = Array.Exists(args, a => string.Equals(a, "/unregister", StringComparison.OrdinalIgnoreCase));

            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(dllPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"RegAsm : error : Unable to load '{dllPath}': {ex.Message}");
                return 2;
            }

            var classes = ComClasses(assembly);
            if (classes.Count == 0)
            {
                Console.Error.WriteLine($"RegAsm : error : No registrable COM-visible classes in '{dllPath}'.");
                return 3;
            }

            foreach (var type in classes)
            {
                string clsidKey = $@"CLSID\{type.GUID:B}";
                if (unregister)
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(clsidKey, false);
                    continue;
                }
                using var key = Registry.ClassesRoot.CreateSubKey(clsidKey + @"\InprocServer32");
                key.SetValue(null, "mscoree.dll");
                key.SetValue("Class", type.FullName);
                key.SetValue("Assembly", assembly.FullName);
                key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                // CodeBase is written here whether or not /codebase is given, unlike the real
                // RegAsm, which writes it only with that switch; the real tool also writes
                // ThreadingModel and ProgId entries, which this stub leaves out.
                key.SetValue("CodeBase", new Uri(dllPath).AbsoluteUri);
            }
            Console.WriteLine(unregister ? "Types un-registered successfully" : "Types registered successfully");
            return 0;
        }

        /// <summary>Public, creatable classes with a Guid whose ComVisible (class, else assembly) is not false.</summary>
        static List<Type> ComClasses(Assembly assembly)
        {
            bool assemblyVisible = assembly.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? true;
            var classes = new List<Type>();
            foreach (var type in assembly.GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                if (!(type.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? assemblyVisible))
                    continue;
                if (type.GetCustomAttribute<GuidAttribute>() != null)
                    classes.Add(type);
            }
            return classes;
        }
}
