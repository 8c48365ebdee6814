/*
 * Appends timestamped lines to a log file beside the executing assembly, tagged <x> for
 * exceptions, <e> for errors and <m> for messages. Each method writes only when its file already
 * exists, so logging stays off until that file is created. All methods share one lock, so appends
 * from different threads don't interleave. A failed write is shown in a message box rather than
 * thrown to the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Compiler
{
    public class LogFile
    {
        /// <summary>
        /// Fixed when the class is first used; nothing here creates this file, so its presence
        /// alone switches logging on.
        /// </summary>
        static string log_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\compiler.log";
        /// <summary>
        /// One lock for both log files, held only around each single append.
        /// </summary>
        static object log_lock_object = new object();

        public static void LogException(Exception e)
        {
            if (File.Exists(log_path))
            {
                try
                {
                    lock (log_lock_object)
                    {
                        // The exception's message and stack trace go on one entry, after the date
                        // and the long time.
                        string message = string.Format("<{0}-{1}><x> {2}:{3}\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), e.Message, e.StackTrace);
                        File.AppendAllText(log_path, message);
                    }
                }
                catch (Exception ex)
                {
                    // Write failures are shown to the user and swallowed, so a logging call never
                    // throws out of the lock.
                    MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", log_path, ex.Message));
                }
            }
        }
        public static void LogError(string err)
        {
            if (File.Exists(log_path))
            {
                try
                {
                    lock (log_lock_object)
                    {
                        string message = string.Format("<{0}-{1}><e> {2}\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), err);
                        File.AppendAllText(log_path, message);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", log_path, ex.Message));
                }
            }
        }
        public static void LogMessage(string message)
        {
            if (File.Exists(log_path))
            {
                try
                {
                    lock (log_lock_object)
                    {
                        string message_log = string.Format("<{0}-{1}><m> {2}\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), message);
                        File.AppendAllText(log_path, message_log);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", log_path, ex.Message));
                }
            }
        }

        public static void LogMessageTest(string message)
        {
            // A second log file that follows the same existence rule and lock as compiler.log,
            // with the same <m> tag.
            string test_log_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\rela.log";            
            if (File.Exists(test_log_path))
            {
                try
                {
                    lock (log_lock_object)
                    {
                        string message_log = string.Format("<{0}-{1}><m> {2}\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), message);
                        File.AppendAllText(test_log_path, message_log);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("编译日志{0}写入异常：{1}", test_log_path, ex.Message));
                }
            }
        }
    }
}
