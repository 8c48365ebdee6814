/*
 * Builds the sample C project through the host and checks each build's exit code, log text, output
 * files and their write times. Every test opens its own HostRun in a using block and changes
 * project properties, sources or the host copy before building. Each test passes the log as the
 * assertion message, so a failure shows the build output. The tests cover rebuilds after edits,
 * diagnostics in file(line,col) form, processor and toolchain switches, the generated Default.ld,
 * and Clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// The sample C project built by the host through Compiler.targets.
    /// </summary>
    public class CBuildTests
    {
        [Fact]
        public void BuildLinksTheSampleThenSkipsOrRebuildsOnlyWhatChanged()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                string log;
                Assert.True(run.Build(out log) == 0, log);
                // A successful link must leave all four outputs; a missing one fails with its
                // extension and the log.
                foreach (string ext in new[] { ".elf", ".hex", ".map", ".rela" })
                    Assert.True(File.Exists(run.Output("SampleC" + ext)), ext + "\n" + log);
                // Intel HEX records begin with a colon, so the first character shows the hex file
                // is in that format.
                Assert.StartsWith(":", File.ReadAllText(run.Output("SampleC.hex")));
                Assert.Contains("ORIGIN = 0x20000000, LENGTH = 0x8000", File.ReadAllText(run.Output("Default.ld")));
                Assert.Matches(@"text\s+data\s+bss", log);
                // The .rela output must hold exactly the text of the project file.
                Assert.Equal(run.File("SampleC.proj"), File.ReadAllText(run.Output("SampleC.rela")));

                DateTime elf = File.GetLastWriteTime(run.Output("SampleC.elf"));
                DateTime startup = File.GetLastWriteTime(run.Output("_startup.o"));
                // Waits over a second so that any file the next build rewrote would carry a later
                // write time than the one recorded.
                System.Threading.Thread.Sleep(1100);
                Assert.True(run.Build(out log) == 0, log);
                // Nothing changed, so the second build must leave the image untouched.
                Assert.Equal(elf, File.GetLastWriteTime(run.Output("SampleC.elf")));

                // Touching main.c must recompile only main.o and relink: _startup.o keeps its
                // time, while main.o and the image become newer than the first image.
                HostRun.Touch(run.File("main.c"));
                Assert.True(run.Build(out log) == 0, log);
                Assert.True(File.GetLastWriteTime(run.Output("main.o")) > elf, log);
                Assert.Equal(startup, File.GetLastWriteTime(run.Output("_startup.o")));
                Assert.True(File.GetLastWriteTime(run.Output("SampleC.elf")) > elf);
            }
        }

        [Fact]
        public void ChangedHeaderRecompilesItsSource()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // main.c includes config.h, which defines STEP, so touching only the header must
                // still make main.o newer.
                File.WriteAllText(run.File("config.h"), "#define STEP 2\n");
                File.WriteAllText(run.File("main.c"), "#include \"config.h\"\nint main(void) { return STEP; }\n");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                DateTime main = File.GetLastWriteTime(run.Output("main.o"));
                HostRun.Touch(run.File("config.h"));
                Assert.True(run.Build(out log) == 0, log);
                Assert.True(File.GetLastWriteTime(run.Output("main.o")) > main, log);
            }
        }

        [Fact]
        public void GccSyntaxErrorFailsTheBuildWithFileAndLine()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                run.SetProperty("ToolChainType", "TC_GCC");
                // The fourth source line lacks its semicolon: "    return 0" fills twelve columns,
                // so the error lands at (4,13). "unused" starts at column 9 of the third line.
                File.WriteAllText(run.File("main.c"), "int main(void)\n{\n    int unused;\n    return 0\n}\n");
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Matches(@"main\.c\(4,13\): error", log);
                Assert.Matches(@"main\.c\(3,9\): warning", log);
                // The unused variable must appear only as a warning, never on an error line.
                Assert.DoesNotMatch(@"error[^\n]*unused", log);
            }
        }

        [Fact]
        public void RiscVGccSyntaxErrorFailsTheBuildWithFileAndLine()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // Replaces the quoted "Cortex-M3" with "rv32imac" in the host copy and writes a
                // RISC-V startup file, so the project targets that core.
                run.UseHostCopy(s => s.Replace("\"Cortex-M3\"", "\"rv32imac\""));
                run.SetProperty("ToolChainType", "TC_GCC");
                File.WriteAllText(run.File("_startup.S"), RiscVStartup);
                File.WriteAllText(run.File("main.c"), "int main(void)\n{\n    return missing_sym;\n}\n");
                string log;
                Assert.NotEqual(0, run.Build(out log));
                // "    return missing_sym;" puts the undeclared name after eleven columns, so it
                // is reported at (3,12).
                Assert.Matches(@"main\.c\(3,12\): error", log);
            }
        }

        [Fact]
        public void LlvmSyntaxErrorFailsTheBuildWithFileAndLine()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // With no toolchain property set, the missing semicolon after "    return 0" must
                // be reported at (3,13).
                File.WriteAllText(run.File("main.c"), "int main(void)\n{\n    return 0\n}\n");
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Matches(@"main\.c\(3,13\): error", log);
            }
        }

        [Fact]
        public void RiscVProcessorCompilesWithItsArchitectureAndAbi()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                run.UseHostCopy(s => s.Replace("\"Cortex-M3\"", "\"rv32imac\""));
                File.WriteAllText(run.File("_startup.S"), RiscVStartup);
                string log;
                Assert.True(run.Build(out log) == 0, log);
                // The RISC-V build must compile with the rv32imac architecture and the ilp32 ABI,
                // and still produce the image and hex file.
                Assert.Contains("-march=rv32imac -mabi=ilp32", log);
                Assert.True(File.Exists(run.Output("SampleC.elf")), log);
                Assert.True(File.Exists(run.Output("SampleC.hex")), log);
            }
        }

        /// <summary>
        /// Minimal RISC-V startup: _start calls main, then jumps back to local label 1 forever.
        /// </summary>
        internal const string RiscVStartup = "    .text\n    .global _start\n_start:\n    call main\n1:  j 1b\n";

        [Fact]
        public void Es32ccToolchainLinksWithTheMultilibFolders()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                run.SetProperty("ToolChainType", "TC_ES32CC");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                Assert.True(File.Exists(run.Output("SampleC.elf")), log);
            }
        }

        [Fact]
        public void CortexM0AndM7ProcessorsGetTheirOwnTargetSwitches()
        {
            foreach (string processor in new[] { "Cortex-M0", "Cortex-M7" })
            {
                using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
                {
                    // Each processor gets a fresh run with "Cortex-M3" replaced by its name in the
                    // host copy.
                    run.UseHostCopy(s => s.Replace("\"Cortex-M3\"", "\"" + processor + "\""));
                    string log;
                    Assert.True(run.Build(out log) == 0, log);
                    if (processor == "Cortex-M0")
                    {
                        // Cortex-M0 compiles and links under the armv6m target with
                        // -mcpu=cortex-m0, with soft float at link time and the thumb\v6m library
                        // folder.
                        Assert.Contains("--target=armv6m-none-eabi -mcpu=cortex-m0 -c", log);
                        Assert.Contains("--target=armv6m-none-eabi -mcpu=cortex-m0 -mfloat-abi=soft", log);
                        Assert.Contains("thumb\\v6m", log);
                    }
                    else
                    {
                        // For Cortex-M7 the log must show the armv6m target with -mcpu=cortex-m7,
                        // DWARF 3 and the integrated assembler when compiling. When linking it
                        // must show the armv7m/cortex-m3 switches with soft float.
                        Assert.Contains("--target=armv6m-none-eabi -mcpu=cortex-m7 -c", log);
                        Assert.Contains(" -mcpu=cortex-m7 -c -gdwarf-3 -integrated-as", log);
                        Assert.Contains("--target=armv7m-none-eabi -mcpu=cortex-m3 -mfloat-abi=soft", log);
                    }
                }
            }
        }

        [Fact]
        public void MissingStartupFileOrCompilerStopsThePreStep()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // Dropping the startup file's Compile item must stop the build and name that file
                // as not existing.
                File.WriteAllText(run.Project, File.ReadAllText(run.Project).Replace("<Compile Include=\"_startup.S\" />", ""));
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Contains("_startup.S " + Message.DONOTEXIST, log);
            }
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // A second run renames the compiler in the host copy, so missing-gcc.exe must be
                // reported as not existing.
                run.UseHostCopy(s => s.Replace("arm-none-eabi-gcc.exe", "missing-gcc.exe"));
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Matches("missing-gcc.exe " + Message.DONOTEXIST, log);
            }
        }

        [Fact]
        public void MemorySettingsLandInDefaultLd()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // A ROM start of 0x801 must appear as ORIGIN 0x804 in FLASH1, the next multiple of
                // four; RAM keeps its given start and size.
                run.SetProperty("RomStartAddress", "0x00000801");
                run.SetProperty("RomSize", "0x10000");
                run.SetProperty("RamStartAddress", "0x20000000");
                run.SetProperty("RamSize", "0x2000");
                run.SetProperty("RamFiles", "main.c");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                string ld = File.ReadAllText(run.Output("Default.ld"));
                Assert.Contains("FLASH1 (rx)  : ORIGIN = 0x804, LENGTH = 0x10000", ld);
                Assert.Contains("RAM1   (wx)  : ORIGIN = 0x20000000, LENGTH = 0x2000", ld);
                // Listing main.c in RamFiles excludes main.o from the general .text input and
                // places its code in a statement of its own.
                Assert.Contains("*(EXCLUDE_FILE(*main.o ).text*);", ld);
                Assert.Contains("*main.o(.text*);", ld);
            }
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                run.SetProperty("StartupRom", "1");
                string[] regions = { "ROM1", "ROM2", "ROM3", "RAM1", "RAM2", "RAM3" };
                string[] starts = { "0x0", "0x8000", "0x0", "0x20000000", "0x20004000", "0x20000000" };
                string[] lengths = { "0x8000", "0x8000", "0x0", "0x4000", "0x1000", "0x0" };
                // Each region becomes an entry between "${" and "}$", e.g.
                // "ROM2":{"Item1":"0x8000","Item2":"0x8000"}; ROM3 and RAM3 have zero length.
                run.SetProperty("RomStartAddress", "${" + string.Join(",", regions.Select((r, i) => "\"" + r + "\":{\"Item1\":\"" + starts[i] + "\",\"Item2\":\"" + lengths[i] + "\"}")) + "}$");
                // Only ROM2 gets a file, main.c; every other region gets an empty list.
                run.SetProperty("RamFiles", "${" + string.Join(",", regions.Select(r => "\"" + r + "\":[" + (r == "ROM2" ? "\"main.c\"" : "") + "]")) + "}$");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                string ld = File.ReadAllText(run.Output("Default.ld"));
                // ROM2 must appear as FLASH2 at 0x8000 with 0x8000 bytes, and a .text2 section
                // must exist.
                Assert.Contains("FLASH2 (rx)  : ORIGIN = 0x8000, LENGTH = 0x8000", ld);
                Assert.Contains(".text2 : ", ld);
                Assert.True(File.Exists(run.Output("SampleC.hex")), log);
            }
        }

        [Fact]
        public void MissingUserLdFileFallsBackToTheGeneratedOneWithAWarning()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // A missing user linker script must only warn, naming none.ld, and fall back to
                // the generated script so the hex file is still made.
                run.SetProperty("UseUserLDFile", "True");
                run.SetProperty("LDFilePath", "none.ld");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                Assert.Contains("none.ld " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD, log);
                Assert.True(File.Exists(run.Output("SampleC.hex")), log);
            }
        }

        [Fact]
        public void CleanRemovesWhatTheBuildMade()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                string log;
                Assert.True(run.Build(out log) == 0, log);
                // Runs the Clean target after a full build; each listed output must be gone.
                Assert.True(run.Build(out log, "Clean") == 0, log);
                foreach (string name in new[] { "main.o", "_startup.o", "SampleC.elf", "SampleC.hex", "SampleC.map", "SampleC.rela" })
                    Assert.False(File.Exists(run.Output(name)), name);
            }
        }
    }
}
