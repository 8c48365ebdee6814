/*
 * Runs external tools for the compile tasks. ProcessInfo carries a tool's command line and
 * callbacks, and its helpers rewrite Windows-style separators for the host. CProcess builds a
 * windowless, redirected Process from it and starts one reader thread per stream. Each reader
 * either calls the custom MessageProc, a WaitCallback that receives the CProcess as its state, or
 * queues each line into OutputQ or ErrorQ. Finish waits for the process and both readers, records
 * the exit code, runs the MessagePrint callback and only then marks the run exited. SyncProcess
 * does this on the caller's thread, while AsyncProcess moves the waiting onto a background thread
 * for callers that poll.
 */
global using MessageProc = System.Threading.WaitCallback;
global using MessagePrint = System.Action<Compiler.CProcess>;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// 一个工具进程的启动信息：可执行文件、参数、工作目录、输出/错误读取回调和结束后的打印回调。
    /// </summary>
    public class ProcessInfo
    {
        /// <summary>
        /// The setters are private, so an instance is fixed once constructed.
        /// </summary>
        public string Exe { get; private set; }
        public string Arguments { get; private set; }
        public string WorkingDirectory { get; private set; }
        public MessageProc OutputProc { get; private set; }
        public MessageProc ErrorProc { get; private set; }
        public MessagePrint Print { get; private set; }

        /// <summary>
        /// When errorProc is null, the error stream is read into ErrorQ by the default reader. When
        /// print is null, Finish prints nothing.
        /// </summary>
        public ProcessInfo(string exe, string arguments, string workingDirectory, MessageProc outputProc, MessageProc errorProc = null, MessagePrint print = null)
        {
            Exe = exe;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
            OutputProc = outputProc;
            ErrorProc = errorProc;
            Print = print;
        }

        /// <summary>
        /// 工具路径与参数按 Windows 方式用 '\' 拼接；在 '/' 分隔的主机上换成 '/'，工具才能找到这些文件。
        /// </summary>
        public static string HostPath(string text)
        {
            // Null and Windows hosts pass through unchanged. Elsewhere every backslash is
            // replaced, not only those in paths, so "obj\a.o" becomes "obj/a.o".
            if (text == null || Path.DirectorySeparatorChar == '\\') return text;
            return text.Replace('\\', '/');
        }

        /// <summary>
        /// Starts a process whose tool, arguments and working folder are given in the Windows form.
        /// </summary>
        public static void HostStart(Process process)
        {
            // Does not change the redirection settings; the process starts with whatever StartInfo
            // already holds.
            process.StartInfo.FileName = HostPath(process.StartInfo.FileName);
            process.StartInfo.Arguments = HostPath(process.StartInfo.Arguments);
            process.StartInfo.WorkingDirectory = HostPath(process.StartInfo.WorkingDirectory);
            process.Start();
        }
    }

    /// <summary>
    /// 运行一个工具进程：标准输出与错误按行进入 OutputQ/ErrorQ，两者读完且进程结束后调用打印回调，
    /// 之后 IsExited 才为 true。
    /// </summary>
    public abstract class CProcess
    {
        public Process iProcess;
        /// <summary>
        /// The default reader enqueues under a lock on the queue itself, so code draining it
        /// concurrently should lock the same queue.
        /// </summary>
        public Queue<string> OutputQ = new Queue<string>();
        public Queue<string> ErrorQ = new Queue<string>();
        public volatile bool OutputFinished;
        public volatile bool ErrorFinished;
        protected ProcessInfo info;
        private volatile bool exited;
        /// <summary>
        /// Stays -1 until Finish copies the real code, and stays -1 when the start fails.
        /// </summary>
        protected int exitCode = -1;
        /// <summary>
        /// Receive whatever is still queued when a stream ends. Lines a consumer dequeued earlier
        /// are absent from the text PrintStandardOuputError builds.
        /// </summary>
        private readonly List<string> outputLines = new List<string>();
        private readonly List<string> errorLines = new List<string>();

        protected CProcess(ProcessInfo info)
        {
            this.info = info;
            iProcess = new Process();
            iProcess.StartInfo.FileName = ProcessInfo.HostPath(info.Exe);
            iProcess.StartInfo.Arguments = ProcessInfo.HostPath(info.Arguments);
            // A missing folder is skipped, and the process then runs in the current directory.
            if (info.WorkingDirectory != null && Directory.Exists(ProcessInfo.HostPath(info.WorkingDirectory)))
                iProcess.StartInfo.WorkingDirectory = ProcessInfo.HostPath(info.WorkingDirectory);
            // Redirecting the streams requires UseShellExecute to be false.
            iProcess.StartInfo.UseShellExecute = false;
            iProcess.StartInfo.CreateNoWindow = true;
            iProcess.StartInfo.RedirectStandardOutput = true;
            iProcess.StartInfo.RedirectStandardError = true;
        }

        public abstract int Execute();

        public bool IsExited()
        {
            // True after the print callback has run, or at once when the start failed.
            return exited;
        }

        /// <summary>
        /// 进程正常结束（返回码为 0）时为 true。
        /// </summary>
        public bool exitFlag()
        {
            // False while the tool is running and after a failed start, since exitCode is then
            // still -1.
            return exited && exitCode == 0;
        }

        /// <summary>
        /// 命令行以及进程的全部输出和错误，供打印回调写入编译日志；不取走队列中的内容。
        /// </summary>
        public string PrintStandardOuputError()
        {
            StringBuilder text = new StringBuilder();
            // Uses the command as given in ProcessInfo, before HostPath rewrites the separators.
            text.AppendLine(info.Exe + " " + info.Arguments);
            lock (outputLines)
            {
                foreach (string line in outputLines) text.AppendLine(line);
            }
            lock (errorLines)
            {
                foreach (string line in errorLines) text.AppendLine(line);
            }
            // TrimEnd drops the trailing newline that AppendLine adds to the last line.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// 启动进程和两个读取线程；不能启动时返回非 0。
        /// </summary>
        protected int Start(out Thread outputReader, out Thread errorReader)
        {
            outputReader = null;
            errorReader = null;
            try
            {
                // A missing executable makes Start throw. Setting exited then lets pollers stop,
                // and both readers remain null.
                iProcess.Start();
            }
            catch (Exception e)
            {
                LogFile.LogException(e);
                exited = true;
                return -1;
            }
            // Passing the stream as a delegate means StandardOutput is opened only when no custom
            // reader is given.
            outputReader = StartReader(info.OutputProc, delegate { return iProcess.StandardOutput; }, OutputQ, outputLines, true);
            errorReader = StartReader(info.ErrorProc, delegate { return iProcess.StandardError; }, ErrorQ, errorLines, false);
            return 0;
        }

        private Thread StartReader(MessageProc proc, Func<StreamReader> stream, Queue<string> queue, List<string> lines, bool output)
        {
            Thread reader = new Thread(delegate ()
            {
                if (proc != null)
                {
                    // The custom reader receives this CProcess and must consume the stream itself;
                    // anything it leaves in the queue is still copied into the line list.
                    proc(this);
                }
                else
                {
                    StreamReader r = new StreamReader(stream().BaseStream, Encoding.UTF8);
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        lock (queue) queue.Enqueue(line);
                    }
                }
                lock (lines)
                {
                    // Locks are taken in the order lines, then queue.
                    lock (queue) lines.AddRange(queue);
                }
                if (output) OutputFinished = true; else ErrorFinished = true;
            });
            reader.IsBackground = true;
            reader.Start();
            return reader;
        }

        /// <summary>
        /// 等待进程与读取线程结束，调用打印回调，然后标记为已结束。
        /// </summary>
        protected void Finish(Thread outputReader, Thread errorReader)
        {
            // The process is waited for before the readers are joined, and the exit code is read
            // only after both have finished.
            iProcess.WaitForExit();
            outputReader.Join();
            errorReader.Join();
            exitCode = iProcess.ExitCode;
            try
            {
                // If the callback throws, the finally still marks the run exited, and the
                // exception leaves Finish.
                if (info.Print != null) info.Print(this);
            }
            finally
            {
                exited = true;
            }
        }
    }

    /// <summary>
    /// 同步进程：Execute 等待进程结束并返回其返回码。
    /// </summary>
    public class SyncProcess : CProcess
    {
        public SyncProcess(ProcessInfo info) : base(info) { }

        public override int Execute()
        {
            Thread outputReader, errorReader;
            int started = Start(out outputReader, out errorReader);
            // A failed start returns -1 without waiting or printing.
            if (started != 0) return started;
            Finish(outputReader, errorReader);
            return exitCode;
        }
    }

    /// <summary>
    /// 异步进程：Execute 启动后立即返回 0，进程在后台运行，结束并打印后 IsExited 为 true。
    /// </summary>
    public class AsyncProcess : CProcess
    {
        public TaskLoggingHelper Log { get; set; }

        public AsyncProcess(ProcessInfo info) : base(info) { }

        public override int Execute()
        {
            // The command is logged before starting, so it appears even when the start fails.
            if (Log != null) Log.LogMessage(MessageImportance.Low, info.Exe + " " + info.Arguments);
            Thread outputReader, errorReader;
            int started = Start(out outputReader, out errorReader);
            if (started != 0) return started;
            // Finish runs on this thread, so the print callback runs off the caller's thread.
            Thread waiter = new Thread(delegate () { Finish(outputReader, errorReader); });
            waiter.IsBackground = true;
            waiter.Start();
            // 0 only means the tool started; callers learn its result later through IsExited and
            // exitFlag.
            return 0;
        }
    }
}
