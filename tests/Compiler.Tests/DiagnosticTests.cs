/*
 * Feeds fixed compiler output lines to GccGenO's GCCPrint and LLVMPrint, then checks what reaches
 * the build engine. Engine records error and warning events and drops the rest, while Printed
 * supplies the lines through a pre-filled ErrorQ. ResetCounts zeroes Configuration's static
 * counters at the start of each case, so counts left by another case do not change how many lines
 * get logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Build.Framework;
using Xunit;

namespace Compiler.Tests
{
    /// <summary>
    /// The compile step's parsing of compiler output into MSBuild errors and warnings, fed with the
    /// lines a compiler prints.
    /// </summary>
    public class DiagnosticTests
    {
        /// <summary>
        /// A minimal IBuildEngine that keeps error and warning events in public lists for
        /// assertions. Messages and custom events are dropped, and nested project builds report
        /// success without doing anything. CppAndLibraryTests reuses it.
        /// </summary>
        public class Engine : IBuildEngine
        {
            public List<BuildErrorEventArgs> Errors = new List<BuildErrorEventArgs>();
            public List<BuildWarningEventArgs> Warnings = new List<BuildWarningEventArgs>();
            public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e); }
            public void LogWarningEvent(BuildWarningEventArgs e) { Warnings.Add(e); }
            public void LogMessageEvent(BuildMessageEventArgs e) { }
            public void LogCustomEvent(CustomBuildEventArgs e) { }
            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { return true; }
            public bool ContinueOnError { get { return false; } }
            public int LineNumberOfTaskNode { get { return 0; } }
            public int ColumnNumberOfTaskNode { get { return 0; } }
            public string ProjectFileOfTaskNode { get { return "test.proj"; } }
        }

        /// <summary> A finished tool run: only its error lines. </summary>
        class Printed : CProcess
        {
            public Printed(params string[] errors) : base(new ProcessInfo("tool", "", null, null))
            {
                foreach (string e in errors) ErrorQ.Enqueue(e);
            }
            public override int Execute() { return 0; }
        }

        /// <summary>
        /// Reflection is needed because the counters are static and non-public. Being shared across
        /// the process, they must be reset before any lines are printed.
        /// </summary>
        static void ResetCounts()
        {
            foreach (string name in new[] { "ErrorCount", "WarningCount" })
                typeof(Configuration).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        }

        [Fact]
        public void GccLinesBecomeErrorsAndWarningsUpToFiftyEach()
        {
            ResetCounts();
            Engine engine = new Engine();
            GccGenO task = new GccGenO { BuildEngine = engine };
            List<string> lines = new List<string>();
            // Sixty error lines and sixty warning lines are generated. Exactly 51 errors are
            // expected: the first 50 positioned errors plus the trailing collect2 line, so the cap
            // does not stop a final line without a file position. Only 50 of the 60 warnings are
            // expected, and the "In function" line is expected to log nothing.
            for (int i = 1; i <= 60; i++)
            {
                lines.Add("/tmp/p/main.c:" + i + ":5: error: bad " + i);
                lines.Add("C:\\p\\main.c:" + i + ":7: warning: odd " + i);
            }
            lines.Add("/tmp/p/main.c: In function 'main':");
            lines.Add("collect2: error: ld returned 1 exit status");
            task.GCCPrint(new Printed(lines.ToArray()));

            Assert.Equal(51, engine.Errors.Count);
            Assert.Equal(50, engine.Warnings.Count);
            Assert.Equal(@"\tmp\p\main.c", engine.Errors[0].File);
            Assert.Equal(1, engine.Errors[0].LineNumber);
            Assert.Equal(5, engine.Errors[0].ColumnNumber);
            Assert.Equal(" bad 1", engine.Errors[0].Message);
            Assert.Equal(@"C:\p\main.c", engine.Warnings[0].File);
            Assert.Equal("collect2: error: ld returned 1 exit status", engine.Errors[50].Message);
        }

        [Fact]
        public void LlvmDiagnosticIsLoggedAtItsCaretLineWithItsExcerpt()
        {
            ResetCounts();
            Engine engine = new Engine();
            GccGenO task = new GccGenO { BuildEngine = engine };
            // Each LLVM diagnostic is followed by a source excerpt and a caret line. Both are
            // expected in the message, which is logged at the diagnostic's line number. The clang
            // driver line has no position and is logged with "clang" as its file.
            task.LLVMPrint(new Printed(
                "/tmp/p/main.c:3:13: error: expected ';' after return statement",
                "    return 0",
                "            ^",
                "/tmp/p/main.c:2:9: warning: unused variable 'x'",
                "    int x;",
                "        ^",
                "clang: error: no such file or directory: 'x.c'"));

            Assert.Equal(2, engine.Errors.Count);
            Assert.Equal(3, engine.Errors[0].LineNumber);
            Assert.StartsWith(" expected ';' after return statement\n    return 0", engine.Errors[0].Message);
            Assert.Equal("clang", engine.Errors[1].File);
            Assert.Single(engine.Warnings);
            Assert.Equal(2, engine.Warnings[0].LineNumber);
        }
    }
}
