// Stand-in for the .NET Framework's regasm.exe, which Mono lacks: `regasm /codebase <assembly> [-u]`.
// Registers each public class of the assembly marked ComVisible under HKCR\CLSID, for COM clients such as
// the IE stand-in, and calls its [ComRegisterFunction] methods; with -u, its [ComUnregisterFunction] methods,
// and the CLSID key goes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class Program
{
    static void Main(string[] args)
    {
        bool unregister = args.Contains("-u") || args.Contains("/u");
        Assembly assembly = Assembly.LoadFrom(args.First(File.Exists));
        foreach (Type type in assembly.GetExportedTypes().Where(t => t.IsClass && (t.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? false)))
        {
            string clsid = @"CLSID\" + type.GUID.ToString("B");
            if (unregister)
            {
                Call(type, typeof(ComUnregisterFunctionAttribute));
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                continue;
            }
            // Only Class, Assembly and CodeBase are written; regasm also writes the mscoree.dll
            // default, ThreadingModel and a ProgId.
            using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32"))
            {
                server.SetValue("Class", type.FullName);
                server.SetValue("Assembly", assembly.FullName);
                server.SetValue("CodeBase", assembly.CodeBase);
            }
            Call(type, typeof(ComRegisterFunctionAttribute));
        }
    }

    static void Call(Type type, Type attribute)
    {
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.IsDefined(attribute, false)))
            method.Invoke(null, new object[] { type });
    }
}
