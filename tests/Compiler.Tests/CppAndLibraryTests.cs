/*
 * Builds the C++ and C sample projects through HostRun and checks three things: the exit code, the
 * captured log and the files left in the Output folder. Each case picks its scenario by editing
 * the project file or the host settings. Some cases also inspect the results with the GNU ARM nm,
 * ar and objdump tools through Tool. One case skips the build and feeds archiver lines straight
 * into ES32GenLib through a CProcess subclass whose error queue is filled in advance. Before that,
 * it zeroes Configuration's static error and warning counters by reflection. Each HostRun works on
 * its own temporary copy of the sample, so project edits stay in that copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// C++ projects and static libraries built by the host through Compiler.targets.
    /// </summary>
    public class CppAndLibraryTests
    {
        /// <summary>
        /// Runs a command-line tool and returns only its standard output. Standard error is not
        /// redirected and the exit code is ignored, so callers assert on the text alone.
        /// </summary>
        static string Tool(string exe, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                // Reading the stream to its end before WaitForExit keeps a full output pipe from
                // blocking the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void CppProjectNeedsItsStartupFile()
        {
            using (HostRun run = new HostRun("SampleCpp", "SampleCpp.proj"))
            {
                // Dropping the Compile item for the startup assembly file must fail the build, and
                // the log must carry the DONOTEXIST message naming that file.
                File.WriteAllText(run.Project, File.ReadAllText(run.Project).Replace("<Compile Include=\"_startup.S\" />", ""));
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Contains("_startup.S " + Message.DONOTEXIST, log);
            }
        }

        [Fact]
        public void RiscVCppProjectCompilesEachSourceAndLinks()
        {
            using (HostRun run = new HostRun("SampleCpp", "SampleCpp.proj"))
            {
                // Changes the chip to rv32imac in a private copy of the host's CompileOption.json.
                // The startup file is then replaced with CBuildTests.RiscVStartup so it matches
                // the new target.
                run.UseHostCopy(s => s.Replace("\"Cortex-M3\"", "\"rv32imac\""));
                File.WriteAllText(run.File("_startup.S"), CBuildTests.RiscVStartup);
                string log;
                // Passing the log as the message makes a failing assertion print the whole build
                // output.
                Assert.True(run.Build(out log) == 0, log);
                Assert.True(File.Exists(run.Output("main.o")), log);
                Assert.True(File.Exists(run.Output("SampleCpp.elf")), log);
            }
        }

        [Fact]
        public void CppProjectLinksAndRecompilesOnlySourcesNewerThanTheHex()
        {
            using (HostRun run = new HostRun("SampleCpp", "SampleCpp.proj"))
            {
                string log;
                Assert.True(run.Build(out log) == 0, log);
                // The startup file is expected on the command line after -M, quoted with its full
                // path.
                Assert.Contains("-M \"" + run.File("_startup.S") + "\"", log);
                foreach (string ext in new[] { ".elf", ".hex", ".map" })
                    Assert.True(File.Exists(run.Output("SampleCpp" + ext)), ext + "\n" + log);
                // After linking, the log must contain a size table with text, data and bss
                // columns.
                Assert.Matches(@"text\s+data\s+bss", log);
                // The mangled C++ symbol must appear in nm's listing of the ELF, which shows that
                // the linked image holds the C++ code.
                Assert.Contains("_ZNK6Square4AreaEv", Tool("arm-none-eabi-nm", "\"" + run.Output("SampleCpp.elf") + "\""));

                // Object times are taken before touching main.cpp. After the rebuild only main.o
                // may be newer, and util.o must keep exactly the same time.
                DateTime util = File.GetLastWriteTime(run.Output("util.o"));
                DateTime main = File.GetLastWriteTime(run.Output("main.o"));
                // Touch waits 1.1 s first, so the new time is distinguishable from the outputs of
                // the previous build.
                HostRun.Touch(run.File("main.cpp"));
                Assert.True(run.Build(out log) == 0, log);
                Assert.True(File.GetLastWriteTime(run.Output("main.o")) > main, log);
                Assert.Equal(util, File.GetLastWriteTime(run.Output("util.o")));

                // main.cpp is touched and then overwritten with a statement missing its semicolon.
                // Touch's wait keeps this write later than the last outputs, so the file is
                // compiled again and the compiler's error must reach the log.
                HostRun.Touch(run.File("main.cpp"));
                File.WriteAllText(run.File("main.cpp"), "int main() { return 0 }\n");
                Assert.NotEqual(0, run.Build(out log));
                Assert.Contains("expected ';'", log);
            }
        }

        [Fact]
        public void CppMissingUserLdFileFallsBackToTheGeneratedScript()
        {
            using (HostRun run = new HostRun("SampleCpp", "SampleCpp.proj"))
            {
                // SetProperty inserts both properties after </OutputPath>. A user LD file that
                // does not exist must not fail the build: the log names it as missing and
                // announces the default script. Default.ld's FLASH1 region must then be origin 0
                // and length 0x40000, which is 262144 bytes.
                run.SetProperty("UseUserLDFile", "True");
                run.SetProperty("LDFilePath", "none.ld");
                string log;
                Assert.True(run.Build(out log) == 0, log);
                Assert.Contains("none.ld " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD, log);
                Assert.Contains("FLASH1 (rx)  : ORIGIN = 0x0, LENGTH = 0x40000", File.ReadAllText(run.Output("Default.ld")));
                Assert.True(File.Exists(run.Output("SampleCpp.hex")), log);
            }
        }

        [Fact]
        public void LibraryProjectArchivesEveryObjectAndStripsOnRequest()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // Replacing HR32Bit with HR32BitLib everywhere in the project turns the sample
                // into a library. The build must produce SampleC.a holding main.o and _startup.o,
                // and no ELF.
                File.WriteAllText(run.Project, File.ReadAllText(run.Project).Replace("HR32Bit", "HR32BitLib"));
                string log;
                Assert.True(run.Build(out log) == 0, log);
                string members = Tool("arm-none-eabi-ar", "t \"" + run.Output("SampleC.a") + "\"");
                Assert.Contains("main.o", members);
                Assert.Contains("_startup.o", members);
                Assert.False(File.Exists(run.Output("SampleC.elf")));
                // objdump -h lists the sections of every archive member. .debug_info must be there
                // by default and gone once RemoveDebugSymbol is set and the library is rebuilt.
                Assert.Contains(".debug_info", Tool("arm-none-eabi-objdump", "-h \"" + run.Output("SampleC.a") + "\""));

                run.SetProperty("RemoveDebugSymbol", "True");
                Assert.True(run.Build(out log) == 0, log);
                Assert.DoesNotContain(".debug_info", Tool("arm-none-eabi-objdump", "-h \"" + run.Output("SampleC.a") + "\""));
            }
        }

        [Fact]
        public void ArchiverFailureFailsTheLibraryBuild()
        {
            using (HostRun run = new HostRun("SampleC", "SampleC.proj"))
            {
                // Adding missing.o as a Compile item hands the archiver a file that does not
                // exist, so the library build must fail and the log must name it.
                File.WriteAllText(run.Project, File.ReadAllText(run.Project).Replace("HR32Bit", "HR32BitLib")
                    .Replace("<Compile Include=\"main.c\" />", "<Compile Include=\"main.c\" /><Compile Include=\"missing.o\" />"));
                string log;
                Assert.NotEqual(0, run.Build(out log));
                Assert.Contains("missing.o", log);
            }
        }

        [Fact]
        public void ArchiverLinesInGccOrLldFormBecomeErrorsAndWarnings()
        {
            // ErrorCount and WarningCount are static and non-public on Configuration. They are
            // zeroed here so counts left by earlier cases do not carry into this one.
            foreach (string name in new[] { "ErrorCount", "WarningCount" })
                typeof(Configuration).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
            DiagnosticTests.Engine engine = new DiagnosticTests.Engine();
            ES32GenLib task = new ES32GenLib { BuildEngine = engine };
            // Print reads the queued lines of the finished PrintedLines process. Of the five
            // lines, the first is expected to become the one warning and the next three errors.
            // The ar "creating" line is expected to produce neither.
            task.Print(new PrintedLines(
                "/tmp/p/Output/main.o: warning: odd section",
                "/tmp/p/Output/main.o:12: undefined reference to `twice'",
                "/tmp/p/Output/main.o:(.text): relocation truncated",
                "ld.lld: [lld] error: undefined symbol: twice",
                "arm-none-eabi-ar: creating /tmp/p/Output/p.a"));

            Assert.Single(engine.Warnings);
            // Forward slashes in the reported path are expected back as backslashes.
            Assert.Equal(@"\tmp\p\Output\main.o", engine.Warnings[0].File);
            Assert.Equal(3, engine.Errors.Count);
            // In "main.o:12: ...", 12 becomes LineNumber and the message keeps the leading colon.
            // In "main.o:(.text)...", the message starts at the parenthesis. For the lld line, the
            // tool name ld.lld becomes File.
            Assert.Equal(12, engine.Errors[0].LineNumber);
            Assert.Equal(": undefined reference to `twice'", engine.Errors[0].Message);
            Assert.Equal("(.text): relocation truncated", engine.Errors[1].Message);
            Assert.Equal("ld.lld", engine.Errors[2].File);
            Assert.Equal(" undefined symbol: twice", engine.Errors[2].Message);
        }

        /// <summary>
        /// A CProcess that never runs anything. Its constructor fills ErrorQ with the given lines
        /// and Execute returns 0, so Print sees them as the output of a finished run of "ar".
        /// </summary>
        class PrintedLines : CProcess
        {
            public PrintedLines(params string[] errors) : base(new ProcessInfo("ar", "", null, null))
            {
                foreach (string e in errors) ErrorQ.Enqueue(e);
            }
            public override int Execute() { return 0; }
        }
    }
}
