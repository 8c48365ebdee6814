/*
 * Starts an external tool and turns its output into MSBuild log entries. Two background threads
 * read standard output and standard error line by line and match each line against the tool
 * message pattern. Matches are reported as errors or warnings; all other lines pass through as
 * high-importance messages. Reports update the shared counters in Configuration under a lock on
 * the logger, and each kind stops at 50. Run either waits for both readers and returns the exit
 * code, or returns at once and leaves the caller to poll IsOutputFinished and IsErrorFinished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// 运行 HR 工具进程（如 hlink），读取其输出与错误两个流，把工具的消息变成 MSBuild 错误和警告。
    /// </summary>
    public class MessageController
    {
        public enum MESSAGETYPE
        {
            HLINK
        }

        private readonly Process process;
        private readonly MESSAGETYPE type;
        private readonly TaskLoggingHelper log;
        /// <summary>
        /// Written by the reader threads and read by a polling caller, hence volatile.
        /// </summary>
        private volatile bool outputFinished;
        private volatile bool errorFinished;

        /// <summary>
        /// 工具消息的格式：[文件[(行)]:] error|warning [代码]: 消息，例如 "a.obj: error L1001: 文件不存在"。
        /// </summary>
        private static readonly Regex message = new Regex(@"^\s*(?:(?<file>.+?)(?:\((?<line>\d+)\))?\s*:\s*)?(?<type>error|warning)\b\s*(?<code>\w+)?\s*:\s*(?<msg>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Only stores its arguments; the process starts in Run. The process must already have both
        /// streams redirected, because the readers open StandardOutput and StandardError.
        /// </summary>
        public MessageController(Process process, MESSAGETYPE type, TaskLoggingHelper log)
        {
            this.process = process;
            this.type = type;
            this.log = log;
        }

        public bool IsOutputFinished()
        {
            return outputFinished;
        }

        public bool IsErrorFinished()
        {
            return errorFinished;
        }

        /// <summary>
        /// 启动进程；不能启动时返回 -1。async 为 true 时启动后即返回 0，由调用者等待两个流读完；
        /// 否则等到读完并返回进程的返回码。
        /// </summary>
        public int Run(bool async)
        {
            try
            {
                // HostStart first converts the file name, arguments and folder to the host's
                // separators.
                ProcessInfo.HostStart(process);
            }
            catch (Exception e)
            {
                LogFile.LogException(e);
                // The failure is reported as an error against the tool's file name, with the
                // message prefixed by the type name, e.g. "HLINK ...". No reader threads are
                // started.
                Report("error", process.StartInfo.FileName, 0, type + " " + e.Message);
                return -1;
            }
            // Reading both pipes at once keeps a tool that fills one pipe from stalling while the
            // other is being read.
            Thread output = Read(process.StandardOutput, () => outputFinished = true);
            Thread error = Read(process.StandardError, () => errorFinished = true);
            // The 0 returned here is not the tool's exit code; the flags turn true only after the
            // process has exited.
            if (async) return 0;
            output.Join();
            error.Join();
            return process.ExitCode;
        }

        private Thread Read(StreamReader stream, Action finished)
        {
            Thread reader = new Thread(() =>
            {
                // Wrapping the base stream decodes the tool's bytes as UTF-8, whatever the
                // encoding of the original reader.
                StreamReader r = new StreamReader(stream.BaseStream, Encoding.UTF8);
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    Match m = message.Match(line);
                    if (m.Success)
                    {
                        int lineNumber = m.Groups["line"].Success ? int.Parse(m.Groups["line"].Value) : 0;
                        Report(m.Groups["type"].Value.ToLower(), m.Groups["file"].Value, lineNumber, m.Groups["msg"].Value);
                    }
                    else
                    {
                        log.LogMessage(MessageImportance.High, line);
                    }
                }
                // 进程结束后才算读完，调用者随后读取 ExitCode
                process.WaitForExit();
                // Set only after WaitForExit, so a true flag means ExitCode can be read.
                finished();
            });
            // Background threads do not keep the host process alive when it ends.
            reader.IsBackground = true;
            reader.Start();
            return reader;
        }

        private void Report(string kind, string file, int line, string text)
        {
            // The lock serialises the two reader threads, so each counter check and increment
            // happen together.
            lock (log)
            {
                // Any kind other than "warning" is logged as an error, including the "error" that
                // Run passes on a failed start.
                if (kind == "warning")
                {
                    // Once 50 warnings have been counted, further warnings are dropped without
                    // being logged.
                    if (Configuration.WarningCount < 50)
                    {
                        Configuration.WarningCount++;
                        log.LogWarning(string.Empty, string.Empty, string.Empty, file, line, 0, line, 0, text);
                    }
                }
                else if (Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    log.LogError(string.Empty, string.Empty, string.Empty, file, line, 0, line, 0, text);
                }
            }
        }
    }
}
