/*
 * Checks the LD editor's MainViewModel, and the link that uses its layout, each inside a separate
 * process started by RunInHost. That process is InHost.exe copied into a fresh host copy; it loads
 * this assembly and calls a public static method by name. The sample project's path reaches the
 * child through SAMPLE_PROJECT. The [Fact] methods only launch the child: DriveTheViewModel and
 * LinkWithTheEditorsLayout do the work and fail the launching test through a nonzero exit code.
 * The view model keeps its collections in static properties, so the order of steps inside each
 * method matters.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using IXBEREX.HRCCManager;
using Microsoft.Build.BuildEngine;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// The LD editor's view model, driven as its view would, and the link step using its layout.
    /// The view model reads the IDE's settings under Application.StartupPath, so each case runs in a process
    /// started from a copy of the build host's folder (tests/InHost).
    /// </summary>
    public class LdEditorTests
    {
        /// <summary>
        /// The identity edit still makes a private host copy, so InHost.exe can sit next to
        /// BuildHost.exe without touching the shared build folder. The child's output is shown only
        /// when its exit code is nonzero.
        /// </summary>
        static void RunInHost(string method)
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                run.UseHostCopy(s => s);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InHost.exe"), Path.Combine(run.HostDir, "InHost.exe"));
                ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2} {3}",
                    Path.Combine(run.HostDir, "InHost.exe"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Compiler.Tests.dll"), typeof(LdEditorTests).FullName, method));
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["SAMPLE_PROJECT"] = run.Project;
                using (Process p = Process.Start(info))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.True(p.ExitCode == 0, output);
                }
            }
        }

        /// <summary>
        /// Set only for the child process by RunInHost; in the launching test process it is unset.
        /// </summary>
        static string Project { get { return Environment.GetEnvironmentVariable("SAMPLE_PROJECT"); } }

        [Fact]
        public void ViewModelIsDrivenAsTheViewWouldAndKeepsItsState()
        {
            RunInHost("DriveTheViewModel");
        }

        public static void DriveTheViewModel()
        {
            // The output folder is set and created before any view model exists; ApplyChanges
            // later writes the state file there.
            Configuration.OutputPath = Path.Combine(Path.GetDirectoryName(Project), "Output") + "/";
            Directory.CreateDirectory(Configuration.OutputPath);
            HRCCLanguageService.OpenProject = Project;

            // With no SynchronizationContext, the constructor must throw InvalidOperationException
            // with exactly this message. Any context, even the plain base class, is enough to
            // construct it.
            SynchronizationContext.SetSynchronizationContext(null);
            Assert.Equal("上下文未创建在UI线程上", Assert.Throws<InvalidOperationException>(() => new MainViewModel()).Message);

            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            MainViewModel vm = new MainViewModel();
            int dirty = 0;
            vm.ProjectIsDirty += () => dirty++;
            // The sample's initial layout has one flash of 0x40000 bytes and RAM1 to RAM3, with
            // RAM1 at 0x8000 bytes. It also has sections ram1 to ram3 and one allocation listing
            // main.c's symbols under two keys.
            Assert.Equal(0x40000, MainViewModel.FlashMemories.Single().flashSize);
            Assert.Equal(new[] { "RAM1", "RAM2", "RAM3" }, MainViewModel.RamMemories.Select(r => r.ramName));
            Assert.Equal(0x8000, MainViewModel.RamMemories[0].ramSize);
            Assert.Equal(new[] { "ram1", "ram2", "ram3" }, MainViewModel.Sections.Select(s => s.Name));
            var symbols = MainViewModel.MemoryAllocations.Single().Contents["main.c"];
            Assert.Equal(new[] { "step", "main" }, symbols["函数"]);
            Assert.Equal(new[] { "counter", "zeroed" }, symbols["变量"].OrderBy(n => n));

            // Each add command appends one entry numbered after the last one, so the names become
            // FLASH2 and RAM4. The new allocation is expected to read main.c again into the same
            // symbols. Together the adds must raise ProjectIsDirty at least four times.
            vm.AddFlashMemoryCommand.Execute(null);
            vm.AddRamMemoryCommand.Execute(null);
            vm.AddSectionCommand.Execute(null);
            vm.AddMemoryAllocationCommand.Execute(null);
            Assert.Equal("FLASH2", MainViewModel.FlashMemories[1].flashName);
            Assert.Equal(4, MainViewModel.RamMemories.Count);
            Assert.Equal("RAM4", MainViewModel.RamMemories[3].ramName);
            Assert.Equal(4, MainViewModel.Sections.Count);
            var parsed = MainViewModel.MemoryAllocations[1].Contents["main.c"];
            Assert.Equal(new[] { "main", "step" }, parsed["函数"].OrderBy(n => n));
            Assert.Equal(new[] { "counter", "zeroed" }, parsed["变量"].OrderBy(n => n));
            Assert.True(dirty >= 4);

            // Delete commands take the item to remove as their parameter. Removing the four added
            // items brings every collection back to its original count.
            vm.DeleteFlashMemoryCommand.Execute(MainViewModel.FlashMemories[1]);
            vm.DeleteRamMemoryCommand.Execute(MainViewModel.RamMemories[3]);
            vm.DeleteSectionCommand.Execute(MainViewModel.Sections[3]);
            vm.DeleteMemoryAllocationCommand.Execute(MainViewModel.MemoryAllocations[1]);
            Assert.Single(MainViewModel.FlashMemories);
            Assert.Equal(3, MainViewModel.RamMemories.Count);
            Assert.Equal(3, MainViewModel.Sections.Count);
            Assert.Single(MainViewModel.MemoryAllocations);

            // Changing a section's Memory must raise ProjectIsDirty. ApplyChanges then writes the
            // state file into OutputPath.
            MainViewModel.RamMemories[1].ramAddr = "0x20008000";
            MainViewModel.RamMemories[1].ramSize = 0x1000;
            int before = dirty;
            MainViewModel.Sections[1].Memory = "RAM2";
            Assert.True(dirty > before);
            GlobalEvents.ApplyChanges();
            string state = Path.Combine(Configuration.OutputPath, MainViewModel.StateFileName);
            Assert.True(File.Exists(state));

            // With IsSave set, a new view model is expected to load the saved state back into the
            // static collections, so RAM2's size of 0x1000 and the section's memory survive.
            GlobalEvents.IsSave = true;
            new MainViewModel();
            Assert.Equal(0x1000, MainViewModel.RamMemories[1].ramSize);
            Assert.Equal("RAM2", MainViewModel.Sections[1].Memory);
            Assert.Equal("counter", MainViewModel.MemoryAllocations[0].Contents["main.c"]["变量"].OrderBy(n => n).First());

            // A state file holding a serialized ArrayList of the wrong shape must make the
            // constructor throw SerializationException.
            using (Stream stream = File.Open(state, FileMode.Create))
                new BinaryFormatter().Serialize(stream, new ArrayList { "x" });
            Assert.Throws<SerializationException>(() => new MainViewModel());
        }

        [Fact]
        public void LinkUsesTheEditorsLayoutThroughESLDServer()
        {
            RunInHost("LinkWithTheEditorsLayout");
        }

        /// <summary>
        /// Builds the project in this process with the Microsoft.Build.BuildEngine engine, with
        /// IDEPath set to the test folder. It logs to the console, so the build output reaches
        /// RunInHost's assertion message on failure.
        /// </summary>
        static bool Build()
        {
            Engine engine = new Engine();
            engine.GlobalProperties.SetProperty("IDEPath", AppDomain.CurrentDomain.BaseDirectory);
            engine.RegisterLogger(new ConsoleLogger(Microsoft.Build.Framework.LoggerVerbosity.Normal));
            bool built = engine.BuildProjectFile(Project);
            engine.UnregisterAllLoggers();
            return built;
        }

        public static void LinkWithTheEditorsLayout()
        {
            // Before the editor has been opened, the generated Default.ld must not mention
            // ESLDServer.
            Assert.True(Build());
            string ld = Path.Combine(Path.GetDirectoryName(Project), "Output", "Default.ld");
            Assert.DoesNotContain("ESLDServer", File.ReadAllText(ld));

            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            HRCCLanguageService.OpenProject = Project;
            new MainViewModel();
            // RAM2 is moved to 0x20008000 with 0x1000 bytes, and section ram2 is placed in it. A
            // RAM entry whose name is a single space is added too. After the build only three RAM
            // entries are expected, so that blank entry must be dropped.
            LdFile.RamMemory ram2 = MainViewModel.RamMemories.Single(r => r.ramName == "RAM2");
            ram2.ramAddr = "0x20008000";
            ram2.ramSize = 0x1000;
            MainViewModel.Sections.Single(s => s.Name == "ram2").Memory = "RAM2";
            MainViewModel.RamMemories.Add(new LdFile.RamMemory { ramName = " ", ramAddr = "0x0", ramSize = 4 });

            Assert.True(Build());
            // The generated script must carry RAM2's new origin and length. The map must show the
            // same values, with leading zeros allowed by the regex.
            Assert.Contains("RAM2 (wx) : ORIGIN = 0x20008000, LENGTH = 0x1000", File.ReadAllText(ld));
            Assert.Equal(3, MainViewModel.RamMemories.Count);
            string map = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Project), "Output", "SampleC.map"));
            Assert.Matches(@"RAM2\s+0x0*20008000\s+0x0*00001000", map);
        }
    }
}
