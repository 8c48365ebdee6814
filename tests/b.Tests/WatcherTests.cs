using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Watcher.Tests
{
    public class WatcherTests
    {
        static string RepositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Programs.sln"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        /// <summary>
        /// Polls the shared buffer up to 200 times at 50 ms intervals, so it gives up after about
        /// ten seconds; it locks the buffer because the reader thread appends to it concurrently.
        /// </summary>
        static bool WaitFor(StringBuilder output, string text)
        {
            for (int i = 0; i < 200; i++)
            {
                lock (output) { if (output.ToString().Contains(text)) return true; }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// b.exe runs under mono on a terminal of its own (script gives it one), since its pause reads a key.
        /// </summary>
        [Fact]
        public void ChangesRenamesAndAKeyPressWorkFromTheStart()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run watches a fresh,
            // empty folder that cannot clash with another run.
            string dir = Path.Combine(Path.GetTempPath(), "bwatch" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "b.exe");
            ProcessStartInfo info = new ProcessStartInfo("script", "-qfec \"mono '" + exe + "' '" + dir + "' /out:app.exe main.js\" /dev/null");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Prepending stubs/jsc makes any command of the same name in that folder win over
            // later PATH entries for the child process.
            info.EnvironmentVariables["PATH"] = Path.Combine(RepositoryRoot(), "stubs", "jsc") + ":" + Environment.GetEnvironmentVariable("PATH");
            StringBuilder output = new StringBuilder();
            using (Process process = Process.Start(info))
            {
                // Reads one character at a time so that the pause prompt, which has no line
                // ending, becomes visible without waiting for a newline; the thread is a
                // background thread so it cannot keep the test host alive.
                new Thread(() =>
                {
                    int c;
                    while ((c = process.StandardOutput.Read()) >= 0) { lock (output) { output.Append((char)c); } }
                }) { IsBackground = true }.Start();
                try
                {
                    // Waiting for the prompt before writing main.js shows the program already
                    // waits for a key while it watches, so the change, build and rename below all
                    // happen during the pause.
                    Assert.True(WaitFor(output, "Press any key to exit . . ."), output.ToString());
                    File.WriteAllText(Path.Combine(dir, "main.js"), "print('hi');");
                    Assert.True(WaitFor(output, "main.js Changed"), output.ToString());
                    Assert.True(WaitFor(output, "Output: app.exe"), output.ToString());
                    Assert.Contains("Compiling main.js", output.ToString());

                    // mv renames; Mono's File.Move links and unlinks, which the watcher sees as a create and a delete.
                    Process.Start("mv", "'" + Path.Combine(dir, "main.js") + "' '" + Path.Combine(dir, "other.js") + "'").WaitForExit();
                    Assert.True(WaitFor(output, "main.js Renamed To other.js"), output.ToString());
                    // The rename and rebuild must not end the program; only the key press below
                    // may.
                    Assert.False(process.HasExited);

                    // The byte goes to script's input, which forwards it to the terminal b.exe
                    // reads its key from; without Flush it could stay in the writer's buffer and
                    // the wait would time out.
                    process.StandardInput.Write("k");
                    process.StandardInput.Flush();
                    Assert.True(process.WaitForExit(10000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    // Runs even when an assertion fails, so no child process or temporary folder
                    // outlives the test.
                    if (!process.HasExited) process.Kill();
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void AMissingFolderPrintsTheUsage()
        {
            // Console output is captured by swapping Console.Out and is restored in finally, so
            // later tests write to the real console again.
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { Assert.Equal(1, global::b.Main(new[] { "/no/such/folder" })); }
            finally { Console.SetOut(oldOut); }
            Assert.StartsWith("Usage: b DIR", output.ToString());
        }

        public class KeyPress
        {
            /// <summary>
            /// Counts how often Key is read, letting a test prove the key was taken from the object
            /// ReadKey returned.
            /// </summary>
            public int Reads;
            public ConsoleKey Key { get { Reads++; return ConsoleKey.Q; } }
        }

        public class FakeConsole
        {
            /// <summary>
            /// Records everything Pause writes, so the prompt text can be compared exactly.
            /// </summary>
            public StringBuilder Written = new StringBuilder();
            public KeyPress Pressed = new KeyPress();
            public void Write(string text) { Written.Append(text); }
            public KeyPress ReadKey() { return Pressed; }
        }

        [Fact]
        public void PauseWritesThePromptAndReadsTheKeyOfWhatReadKeyReturned()
        {
            FakeConsole console = new FakeConsole();
            CarePackage.Helpers.Pause(console);
            Assert.Equal("Press any key to exit . . .", console.Written.ToString());
            Assert.Equal(1, console.Pressed.Reads);
            // Echo is expected to hand back its arguments, in order, as an object array.
            Assert.Equal(new object[] { 1, "a" }, CarePackage.Helpers.Echo(1, "a"));
        }

        [Fact]
        public void AnErrorEventIsPrinted()
        {
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // A null sender is passed; the expected text is the event-args type name followed by a
            // space and a newline.
            try { Handlers.onError(null, new ErrorEventArgs(new IOException("overflow"))); }
            finally { Console.SetOut(oldOut); }
            Assert.Equal("System.IO.ErrorEventArgs \n", output.ToString());
        }
    }
}
