using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Mono's runtime has crashed here starting processes from several test threads at once: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Compiler.Tests
{
    /// <summary>
    /// Runs the build host (examples/BuildHost) on a temporary copy of a sample project, as a user runs it.
    /// </summary>
    public class HostRun : IDisposable
    {
        public readonly string Project;
        public string HostDir;
        readonly string root = Path.Combine(Path.GetTempPath(), "hostrun" + Guid.NewGuid().ToString("N"));

        public static string RepositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(folder, "Programs.sln"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        public HostRun(string sample, string projectFile)
        {
            string repository = RepositoryRoot();
            HostDir = Path.Combine(repository, "examples", "BuildHost", "bin", Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "net48");
            Directory.CreateDirectory(root);
            Shell("cp", "-a", Path.Combine(repository, "examples", sample), Path.Combine(root, "project"));
            Project = Path.Combine(root, "project", projectFile);
            if (Directory.Exists(Output(""))) Directory.Delete(Output(""), true);
        }

        public string Output(string name)
        {
            return Path.Combine(Path.GetDirectoryName(Project), "Output", name);
        }

        public string File(string name)
        {
            return Path.Combine(Path.GetDirectoryName(Project), name);
        }

        /// <summary>
        /// A copy of the host folder whose settings are changed by edit, as the IDE changes them for
        /// another chip.
        /// </summary>
        public void UseHostCopy(Func<string, string> edit)
        {
            string copy = Path.Combine(root, "host");
            Shell("cp", "-a", HostDir, copy);
            string settings = Path.Combine(copy, "Configure", "CompileOption.json");
            System.IO.File.WriteAllText(settings, edit(System.IO.File.ReadAllText(settings)));
            HostDir = copy;
        }

        public void SetProperty(string name, string value)
        {
            string text = System.IO.File.ReadAllText(Project);
            System.IO.File.WriteAllText(Project, text.Replace("</OutputPath>", "</OutputPath>\n    <" + name + ">" + value + "</" + name + ">"));
        }

        public int Build(out string log, string target = "Build")
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(HostDir, "BuildHost.exe") + "\" \"" + Project + "\" " + target);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.WorkingDirectory = Path.GetDirectoryName(Project);
            using (Process p = Process.Start(info))
            {
                log = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static void Shell(string exe, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, a => "'" + a + "'")));
            info.UseShellExecute = false;
            using (Process p = Process.Start(info)) p.WaitForExit();
        }

        /// <summary> File times have a resolution of a second or less: wait before touching a file. </summary>
        public static void Touch(string path)
        {
            Thread.Sleep(1100);
            System.IO.File.SetLastWriteTime(path, DateTime.Now);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }
}
