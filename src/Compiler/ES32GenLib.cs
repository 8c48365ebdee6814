/*
 * Builds a static archive from the project's compiled objects as an MSBuild task, and can then
 * strip debug symbols from it. Execute deletes any old archive, runs the archiver with the
 * argument list from GetParameters, and runs the strip tool when RemoveDebugSymbol is "True"; both
 * runs hand their captured output to Print. Print parses stderr lines with the two regex fields
 * and turns them into MSBuild warnings and errors. Execute then decides success from
 * Log.HasLoggedErrors and the archiver's exit code, and reports it both as its return value and
 * through continueSwitch.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Compiler
{
    public class ES32GenLib : Task
    {
        #region Output
        /// <summary>
        /// Backing field for continueSwitch: 1 after a successful run, 0 after any failure or
        /// exception.
        /// </summary>
        private int continueBuildAfterProjectBuildWarnings;
        [Output]
        public int continueSwitch
        {
            get { return this.continueBuildAfterProjectBuildWarnings; }
            private set { this.continueBuildAfterProjectBuildWarnings = value; }
        }
        #endregion

        #region Input
        /// <summary>
        /// Only the exact string "True" turns stripping on; "true" or any other value leaves the
        /// archive as built.
        /// </summary>
        string removeDebugSymbol;
        public string RemoveDebugSymbol
        {
            get { return this.removeDebugSymbol; }
            set { this.removeDebugSymbol = value; }
        }
        #endregion
        public override bool Execute()
        {
            try
            {
                LogFile.LogMessage("ar");
                // The archive takes the target file's path with its extension swapped, e.g.
                // out\app.elf becomes out\app.a; GetParameters derives the same path.
                string lib_path = System.IO.Path.ChangeExtension(Configuration.targetFile, ".a");
                // The old archive is deleted first so that archiving into the same path cannot
                // keep members left over from an earlier build.
                if (File.Exists(lib_path))
                {
                    File.Delete(lib_path);
                }
                ProcessInfo pif = new ProcessInfo(Configuration.LIBGEN, GetParameters(), Configuration.gcc_bin, null, null, Print);
                SyncProcess sp = new SyncProcess(pif);
                // The loop below polls every 10 ms until the process reports that it has exited,
                // before any errors are checked.
                int exitCode = sp.Execute();
                while (!sp.IsExited()) System.Threading.Thread.Sleep(10);

                // Tool errors are turned into logged errors by Print; an archiver that fails without a
                // message it can parse is caught by its exit code.
                if (Log.HasLoggedErrors || exitCode != 0)
                {
                    // The extra error is logged only when Print logged nothing, and the exit code
                    // is shown in hex: 1 gives "0x1", and -1 gives "0xffffffff".
                    if (!Log.HasLoggedErrors) Log.LogError(string.Empty, string.Empty, string.Empty, pif.Exe, 0, 0, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(exitCode, 16)));
                    this.continueSwitch = 0;
                    return false;
                }

                if (RemoveDebugSymbol != null && RemoveDebugSymbol == "True")
                {
                    string strip_parameter = "-g \"" + lib_path + "\"";
                    pif = new ProcessInfo(Configuration.STRIP, strip_parameter, Configuration.gcc_bin, null, null, Print);
                    sp = new SyncProcess(pif);
                    exitCode = sp.Execute();
                    while (!sp.IsExited()) System.Threading.Thread.Sleep(10);

                    // Failure of the strip step is detected only through errors that Print logged
                    // for it.
                    if (Log.HasLoggedErrors)
                    {
                        this.continueSwitch = 0;
                        return false;
                    }
                }

                this.continueSwitch = 1;
                return true;
            }
            catch (System.Exception e)
            {
                Configuration.ExceptionShoot(e);
                this.continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every path out of Execute, including the exception path.
                Util.EndCompiling();
            }
        }

        public void Print(CProcess cp)
        {
            try
            {
                // Serialises concurrent calls to Print on this task instance, because they share
                // the log and the counters on Configuration.
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());

                    while (cp.OutputQ.Count > 0)
                    {
                        string info = cp.OutputQ.Dequeue();
                    }

                    while (cp.ErrorQ.Count > 0)
                    {
                        string info = cp.ErrorQ.Dequeue();
                        Match gccmatch = gccerr.Match(info);
                        Match lldmatch = llderr.Match(info);
                        ErrorInfo errifo = null;
                        // The lld pattern is tried first, so its reading wins when a line matches
                        // both patterns.
                        if (lldmatch.Success)
                        {
                            string msg = lldmatch.Result("${msg}");
                            string file = lldmatch.Result("${file}");
                            string err = lldmatch.Result("${err}");
                            string war = lldmatch.Result("${war}");

                            // Only one of the war and err groups can match, so their concatenation
                            // is the type text, and the other group adds an empty string.
                            errifo = new ErrorInfo(err + war, file, 0, 0, msg, "");
                        }
                        else if (gccmatch.Success)
                        {
                            string msg = gccmatch.Result("${msg}");
                            string file = gccmatch.Result("${file}");
                            int line = gccmatch.Result("${line}").Trim() == "" ? 0 : int.Parse(gccmatch.Result("${line}"));
                            string sub = gccmatch.Result("${sub}");
                            string err = gccmatch.Result("${err}");
                            string war = gccmatch.Result("${war}");

                            // Only one alternative after the file name matches. A line-number or
                            // sub match leaves both err and war empty, so Type holds no "warning"
                            // and the entry is logged as an error.
                            errifo = new ErrorInfo(err + war, file, line, 0, string.Format("{0}:{1}",sub, msg), "");
                        }
                        if (errifo != null)
                        {
                            if (errifo.Type.Contains("warning"))
                            {
                                // The counters live on Configuration, not on this task, so at most
                                // 50 warnings and 50 errors are logged; further ones are dropped
                                // silently.
                                if (Configuration.WarningCount < 50)
                                {
                                    Configuration.WarningCount++;
                                    Log.LogWarning(string.Empty, string.Empty, string.Empty, errifo.FileName, errifo.Line, errifo.Column, errifo.Line, errifo.Column, errifo.Information);
                                }
                            }
                            else
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Log.LogError(string.Empty, string.Empty, string.Empty, errifo.FileName, errifo.Line, errifo.Column, errifo.Line, errifo.Column, errifo.Information);
                                }
                            }                           
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Utils.LogException(e);
            }
        }

        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            // The result has the form  -rv "archive.a" "obj1.o" "obj2.o" ..., with every path
            // quoted so that spaces survive.
            string parameter = " -rv ";
            string libname = System.IO.Path.ChangeExtension(Configuration.targetFile, ".a");
            parameter += "\"" + libname + "\" ";
            int count = 0;
            string final_obj = "";
            //加入输出对象
            if (Configuration.c_items != null)
                foreach (ITaskItem item in Configuration.c_items)
                {
                    count++;
                    // C and assembly sources are mapped by file name alone to an object in
                    // OutputPath, e.g. src\main.c becomes OutputPath\main.o; sources with the same
                    // name in different folders therefore map to the same object path.
                    final_obj += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
                }
            if (Configuration.S_items != null)
                foreach (ITaskItem item in Configuration.S_items)
                {
                    count++;
                    final_obj += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
                }            
            if (Configuration.o_items != null)
                foreach (ITaskItem item in Configuration.o_items)
                {
                    count++;
                    // Ready-made objects are passed at their own full path, not taken from
                    // OutputPath.
                    final_obj += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            parameter += final_obj;
            return parameter;
        }

        //错误匹配
        Regex gccerr = new Regex("(?<file>[\\\\\\w:\\s\\(\\./\\-\\)]+.([CcOoSs]|exe)):((?<line>\\d+)|(?<sub>\\(.*\\))|(?<war>\\s*warning\\s*)|(?<err>\\w*\\s*error\\s*)):(?<msg>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Matches a path, a colon and an [lld] marker, then "warning" or "error", a colon and the
        /// message.
        /// </summary>
        Regex llderr = new Regex("(?<file>[\\\\\\w:\\s\\(\\./\\-\\)]+):(?<lld>\\s*\\[lld\\])((?<war>\\s*warning\\s*)|(?<err>\\w*\\s*error\\s*)):(?<msg>.*)", RegexOptions.Compiled);


    }
}
