/*
 * Builds the SampleHR project through HostRun and checks the link command in the log and the files
 * left in Output. Later steps check whether a rebuild runs the linker again. Cases pick the
 * scenario by editing text: ESCC in the host's CompileOption.json selects the esld linker and a
 * processor .ini, HRCCLib skips the link, and HASM with a single object renames that object's
 * outputs. Doubled slashes are collapsed in the log before paths built by run.File and run.Output
 * are matched against it.
 */
using System;
using System.IO;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// HR 8-bit projects linked by HLINK with the linker, disassembler and idb stand-ins.
    /// </summary>
    public class HlinkTests
    {
        [Fact]
        public void HrccProjectLinksItsObjectsThenSkipsWhenNothingIsNewer()
        {
            using (HostRun run = new HostRun("SampleHR", "SampleHR.proj"))
            {
                string log;
                Assert.True(run.Build(out log) == 0, log);
                // Without this, a "//" in the logged paths would stop them from matching the paths
                // built by run.Output and run.File.
                log = log.Replace("//", "/");
                string hex = run.Output("SampleHR.hex");
                Assert.Contains("hlink.exe /pCortex-M3 /lp", log);
                // The expected order is -m with the linker script, -e for the error file, -l for
                // the listing, then the objects in project order, and /out with the hex.
                Assert.Contains(" -m " + run.File("sample.lkr") + " -e" + run.Output("SampleHR.err") + " -l" + run.Output("SampleHR.lst") + " ", log);
                Assert.Contains(run.Output("main.obj") + " " + run.Output("timer.obj") + " /out" + hex, log);
                Assert.DoesNotContain(" -nt ", log);
                foreach (string name in new[] { "SampleHR.hex", "SampleHR.map", "SampleHR.err", "SampleHR.lst", "SampleHR dis.asm", "main.obj" })
                    Assert.True(File.Exists(run.Output(name)), name + "\n" + log);

                // The second build must not run hlink and must leave the hex time unchanged. The
                // 1.1 s wait makes a relink show up as a different write time.
                DateTime linked = File.GetLastWriteTime(hex);
                System.Threading.Thread.Sleep(1100);
                Assert.True(run.Build(out log) == 0, log);
                Assert.DoesNotContain("hlink.exe", log);
                Assert.Equal(linked, File.GetLastWriteTime(hex));

                // Touching timer.obj makes it newer than the hex so the next build links again.
                // The nt and hlinkMap properties then add -nt and turn the map option into -m-.
                HostRun.Touch(run.File("timer.obj"));
                run.SetProperty("nt", "True");
                run.SetProperty("hlinkMap", "False");
                Assert.True(run.Build(out log) == 0, log);
                Assert.Contains(" -nt -m- ", log);
            }
        }

        [Fact]
        public void MissingObjectFailsTheLinkWithTheLinkersMessage()
        {
            using (HostRun run = new HostRun("SampleHR", "SampleHR.proj"))
            {
                // Deleting an object the project lists must fail the build, and the linker's own
                // "file not found" line for it must reach the log.
                File.Delete(run.File("timer.obj"));
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Contains("timer.obj: error : file not found", log);
            }
        }

        [Fact]
        public void ProcessorIniAndTheEsLinkerAreUsedWhenConfigured()
        {
            using (HostRun run = new HostRun("SampleHR", "SampleHR.proj"))
            {
                run.UseHostCopy(s => s.Replace("\"HRType\": \"HRCC\"", "\"HRType\": \"ESCC\""));
                // The host copy's hrtools entry is replaced with a copy of the repository's
                // hrtools folder made with cp -rL, which follows links. A processors folder and a
                // Cortex-M3.ini can then be added without changing the repository.
                string tools = Path.Combine(run.HostDir, "hrtools");
                File.Delete(tools);
                HostRun.Shell("cp", "-rL", Path.Combine(HostRun.RepositoryRoot(), "stubs", "hrtools"), tools);
                Directory.CreateDirectory(Path.Combine(tools, "bin", "processors"));
                string ini = Path.Combine(tools, "bin", "processors", "Cortex-M3.ini");
                File.WriteAllText(ini, "; processor description\n");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                log = log.Replace("//", "/");
                // With ESCC, esld is expected to get the script from ../Scripts under the tools'
                // bin folder, the chip name ES7P85S, and the .ini path after -ini.
                Assert.Contains("esld.exe -lkr" + Path.Combine(tools, "bin") + "/../Scripts/ES7P85S.lkr -pES7P85S -ini" + ini + " -m ", log);
                Assert.Contains("-out" + run.Output("SampleHR.hex"), log);
            }
        }

        [Fact]
        public void LibraryProjectSkipsTheLinkAndSingleObjectAssemblyIsRenamed()
        {
            using (HostRun run = new HostRun("SampleHR", "SampleHR.proj"))
            {
                // Turning HRCC into HRCCLib makes a library project, which must build without
                // calling hlink and without writing a hex.
                File.WriteAllText(run.Project, File.ReadAllText(run.Project).Replace("HRCC", "HRCCLib"));
                string log;
                Assert.True(run.Build(out log) == 0, log);
                Assert.DoesNotContain("hlink.exe", log);
                Assert.False(File.Exists(run.Output("SampleHR.hex")));
            }
            using (HostRun run = new HostRun("SampleHR", "SampleHR.proj"))
            {
                // HASM with the timer object removed leaves a single object, so no hlink call is
                // expected. Instead, the main.hex and main.cof written below must end up renamed
                // after the project, with main.hex gone. The disassembly must carry the hex
                // record's text, and the idb tool must be run with -coff.
                File.WriteAllText(run.Project, File.ReadAllText(run.Project).Replace("HRCC", "HASM").Replace("<Compile Include=\"timer.obj\" />", ""));
                // Output("x") only serves to get the Output folder's path; the HostRun constructor
                // deleted that folder.
                Directory.CreateDirectory(Path.GetDirectoryName(run.Output("x")));
                File.WriteAllText(run.Output("main.hex"), ":00000001FF\n");
                File.WriteAllText(run.Output("main.cof"), "cof\n");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                Assert.DoesNotContain("hlink.exe", log);
                Assert.True(File.Exists(run.Output("SampleHR.hex")));
                Assert.True(File.Exists(run.Output("SampleHR.cof")));
                Assert.False(File.Exists(run.Output("main.hex")));
                Assert.Contains(":00000001FF", File.ReadAllText(run.Output("SampleHR dis.asm")));
                Assert.Contains("---idb--- -coff\"", log);
            }
        }
    }
}
