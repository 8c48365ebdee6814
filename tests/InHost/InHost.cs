using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Runs a static method of a test assembly in this process, so that the Compiler library finds
/// Application.StartupPath (this program's folder, a copy of the build host's) laid out like the IDE's.
/// Usage: mono InHost.exe TEST_DLL TYPE METHOD; exit code 0 when the method returns.
/// </summary>
public class InHost
{
    public static int Main(string[] args)
    {
        string tests = Path.GetDirectoryName(Path.GetFullPath(args[0]));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string path = Path.Combine(tests, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        try
        {
            Assembly.LoadFrom(args[0]).GetType(args[1]).GetMethod(args[2]).Invoke(null, null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            Console.WriteLine(e.InnerException);
            return 1;
        }
    }
}
