/*
 * Holds integer result codes and static helpers: two ways to wait on a list of AsyncProcess
 * objects, one way to wait on a SyncProcess, a string joiner and a file logger.
 * WaitAsyncPoolComplete runs at most five processes at once and stops at the first failure.
 * LogMessage writes only when a ".log" file next to the assembly already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// Result codes written in hex with unchecked so that values above int.MaxValue fit as negative
    /// ints.
    /// </summary>
    public class Constants
    {
        public const int S_OK = 0;             // OK，正常
        public const int E_FALSE = unchecked((int)0x80000000);		// False
        public const int E_NULLOBJECT = unchecked((int)0x80000001);	// A null object.
        public const int E_NOTIMPL = unchecked((int)0x80000002);       // Not implemented-方法未实现
        public const int E_T_CONVERTOBJECT = unchecked((int)0xC0000001);	// T 类型转换失败
    }

    public class Utils
    {
        /// <summary>
        /// Spins without sleeping and removes one exited process per pass, until the list is empty.
        /// </summary>
        public static void WaitAsyncComplete(List<AsyncProcess> aps)
        {
            while (aps.Count > 0)
            {
                for (int i = 0; i < aps.Count; i++)
                {
                    if (aps[i].IsExited())
                    {
                        aps.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Empties aps as it starts processes. It returns at once when a tracked process exits with
        /// a false exitFlag or a start returns a nonzero code, leaving any unstarted ones in aps
        /// and running ones untracked.
        /// </summary>
        public static void WaitAsyncPoolComplete(List<AsyncProcess> aps, Task task)
        {
            List<AsyncProcess> track = new List<AsyncProcess>();
            // Pool size: at most five processes run at the same time.
            int ProcessCount = 5;    // 进程池
            while (track.Count>0 || aps.Count > 0)
            {
                // 扫描完成进程并移除
                for (int i = track.Count-1; i >= 0; i--)
                {
                    if (track[i].IsExited())
                    {
                        if(!track[i].exitFlag())
                        {
                            track.RemoveAt(i);
                            return;
                        }
                        track.RemoveAt(i);
                    }
                }
                // 将任务装满进程池
                while (track.Count < ProcessCount)
                {
                    if (aps.Count > 0)
                    {
                        track.Add(aps[0]);
                        // Execute's return value is treated as a start status; 0 means the process
                        // is running.
                        int exitCode = aps[0].Execute();
                        if (exitCode != 0)
                        {
                            // The code is shown in hex, so -1 is reported as "0xffffffff", against
                            // the executable's path.
                            ErrorInfo ei = new ErrorInfo("error", aps[0].iProcess.StartInfo.FileName, 0, 0, String.Format("执行失败，错误码:0x{0}",Convert.ToString(exitCode,16)), "");
                            task.Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                            return;
                        }
                        aps.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Polls every 10 ms until the process reports it has exited.
        /// </summary>
        public static void WaitSyncComplete(SyncProcess sp)
        {
            while (!sp.IsExited())
            {
                Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Joins items with CRLF and drops the final CRLF, so {"a","b"} gives "a\r\nb" and an empty
        /// array gives "".
        /// </summary>
        public static string StrArr2SerialStr(string[] StrArr)
        {
            string str = "";
            foreach (string item in StrArr)
            {
                str += item + "\r\n";
            }
            if (str.Length < 2) return str;
            return str.Remove(str.Length - 2, 2);
        }
        /// <summary>
        /// 日志文件路径
        /// </summary>
        private static string LogFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");

        /// <summary>
        /// 记录message
        /// </summary>
        /// <param name="message">要保存的信息</param>
        public static void LogMessage(string message)
        {
            // Writing is switched on by creating the ".log" file beside the assembly; without it,
            // messages are discarded.
            if (File.Exists(LogFile))
            {
                File.AppendAllText(LogFile, string.Format("{0}\r\n", message));
            }
        }
        /// <summary>
        /// 记录异常
        /// </summary>
        /// <param name="e">异常</param>
        public static void LogException(Exception e)
        {
        }
        /// <summary>
        /// 错误
        /// </summary>
        /// <param name="ErrorCode">错误码值</param>
        public static void LogError(int ErrorCode)
        {
        }       
    }
}
