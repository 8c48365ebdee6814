using System;
using System.IO;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;

/// <summary>
/// Builds a project the way the IDE does: in this process, with the Compiler tasks, so that the tasks
/// find Configure\ and the toolchain under this program's folder and share its statics.
/// Usage: mono BuildHost.exe PROJECT [TARGET]
/// </summary>
public class BuildHost
{
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !File.Exists(args[0]))
        {
            Console.WriteLine("Usage: mono BuildHost.exe PROJECT [Build|Clean|Rebuild]");
            return 2;
        }
        string project = Path.GetFullPath(args[0]);
        string target = args.Length > 1 ? args[1] : "Build";

        Engine engine = new Engine();
        // Projects import $(IDEPath)/Compiler.targets, as they do in the IDE.
        engine.GlobalProperties.SetProperty("IDEPath", AppDomain.CurrentDomain.BaseDirectory);
        engine.RegisterLogger(new ConsoleLogger(LoggerVerbosity.Normal));
        bool built = engine.BuildProjectFile(project, new string[] { target });
        engine.UnregisterAllLoggers();
        return built ? 0 : 1;
    }
}
