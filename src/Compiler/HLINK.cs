/*
 * Runs the link step of a build as an MSBuild task: it decides whether linking is needed, copies
 * object files into the output folder, builds a command line, and starts the linker, then runs the
 * IDB tool and hdasm on the result. Nearly all inputs and outputs live in the static Configuration
 * class, which the task both reads and rewrites: object lists, dependency strings and the error
 * count. Execute skips linking for single-file builds, library projects and up-to-date outputs. A
 * one-object assembly project has its outputs renamed instead of linked. continueSwitch reports
 * the outcome to the build, and Util.EndCompiling runs on every exit.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Diagnostics;
using System.IO;

namespace Compiler
{
    public class HLINK : Task
    {
        /// <summary>
        /// MSBuild refuses to run the task when nt is not supplied; its value goes to InputSwitch
        /// together with the NT option's default.
        /// </summary>
        [Required]
        public string nt { get; set; }
        /// <summary>
        /// Switch values from the project file; each one is weighed against its option's default by
        /// Configuration.InputSwitch. tmpm, outcg and fillnop are only consulted when set, and
        /// hlinkOther is appended to the command line as written.
        /// </summary>
        public string ol { get; set; }
        public string hlinkMap { get; set; }
        public string hlinkOther { get; set; }
        public string hlinkError { get; set; }
        public string list { get; set; }
        public string tmpm { get; set; }
        public string outcg { get; set; }
        public string fillnop { get; set; }

        /// <summary>
        /// 0：执行指定任务；1：跳过指定任务；
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }



        public override bool Execute()
        {
            try
            {
                // This local shadows the inherited Log, so messages in Execute go through it while
                // IDBpro logs through the base-class property.
                TaskLoggingHelper Log = new TaskLoggingHelper(this);

                // Assembly outputs join the shared object lists before any skip check, so both the
                // single-object test and the link command see them; items go in front of obj_items
                // while files go after obj_files. The arrays grow again on every call.
                Configuration.obj_items = Configuration.asm_items.Concat(Configuration.obj_items).ToArray();
                Configuration.obj_files = Configuration.obj_files.Concat(Configuration.asm_files).ToArray();
                // A single-file build ends here with success and no link.
                if (Configuration.BuildSingleFile != null)
                {
                    continueSwitch = 1;
                    return true;
                }
                if (Configuration.ProjectType == "HRCCLib")
                {
                    LogFile.LogMessage("库项目不执行hlink");
                    continueSwitch = 1;
                    return true;
                }

                DateTime startTime = DateTime.Now;
                #region 单文件汇编项目不执行hlink
                // A HASM project with exactly one object is not linked; its assembler output is
                // already the final image.
                if (Configuration.ProjectType == "HASM" && Configuration.obj_items.Count() == 1)
                {
                    // The outputs are renamed only when the object's base name differs from the
                    // project's. For example, main.obj in project Demo turns OutputPath\main.cof
                    // and main.hex into Demo.cof and Demo.hex; matching names skip both moves and
                    // hdasm.
                    if (Path.GetFileNameWithoutExtension(Configuration.obj_items[0].GetMetadata("FullPath"))
                        != Path.GetFileNameWithoutExtension(Configuration.ProjectName))
                    {
                        //处理生成文件存储路径
                        string cofpath = Path.ChangeExtension(Configuration.OutputPath + "\\" + Path.GetFileName(Configuration.obj_items[0].GetMetadata("FullPath")), ".cof");
                        if (File.Exists(cofpath))
                        {
                            // File.Copy without overwrite throws when the target exists, so an old
                            // project-named copy is deleted first; copy plus delete then acts as a
                            // rename.
                            if (File.Exists(Configuration.OutputPath + "\\" + Configuration.ProjectName + ".cof"))
                                File.Delete(Configuration.OutputPath + "\\" + Configuration.ProjectName + ".cof");
                            File.Copy(cofpath, Configuration.OutputPath + "\\" + Configuration.ProjectName + ".cof");
                            File.Delete(cofpath);

                        }
                        string hexpath = Path.ChangeExtension(Configuration.OutputPath + "\\" + Path.GetFileName(Configuration.obj_items[0].GetMetadata("FullPath")), ".hex");
                        if (File.Exists(hexpath))
                        {
                            if (File.Exists(Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex"))
                                File.Delete(Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex");
                            File.Copy(hexpath, Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex");
                            File.Delete(hexpath); 
                            //调用hdasm
                            Process p_hdasm = new Process();
                            // hdasm disassembles the renamed hex into "<ProjectName> dis.asm" and
                            // gets -ini only when the processor's ini file exists. Its exit code
                            // is only logged and never changes the task's result.
                            p_hdasm.StartInfo.FileName = Configuration.asm_bin_path + "\\" + Configuration.hdasmExeName;
                            string ini_path = Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini";
                            if (File.Exists(ini_path))
                            {
                                p_hdasm.StartInfo.Arguments = " -ide /p" + Configuration.processor + " -ini\"" + ini_path +
                                    "\"  \"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex\" \"" +
                                        Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm\"";
                            }
                            else
                            {
                                p_hdasm.StartInfo.Arguments = " -ide /p" + Configuration.processor + " \"" + Configuration.OutputPath + "\\" + Configuration.ProjectName +
                                ".hex\" \"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm\"";
                            }

                            p_hdasm.StartInfo.CreateNoWindow = true;
                            p_hdasm.StartInfo.UseShellExecute = false;
                            ProcessInfo.HostStart(p_hdasm);
                            p_hdasm.WaitForExit();
                            LogFile.LogMessage(string.Format("启动---hdasm---{0}", p_hdasm.StartInfo.Arguments));
                            if (p_hdasm.ExitCode == 0)
                            {
                                Log.LogMessage(MessageImportance.High, "\r\nExecute succeed...");
                                LogFile.LogMessage("hdasm完成");
                            }
                            else
                            {
                                Log.LogMessage(MessageImportance.High, "\r\nExecute failed...");
                                LogFile.LogMessage("hdasm失败");
                            }
                        }
                    }
                    LogFile.LogMessage("单文件汇编项目不执行hlink");
                    // HasIDB only searches asm_bin_path. Without an IDB there, the copy under the
                    // application's Extensions folder is used (type 1); otherwise the asm_bin_path
                    // one is used (type 2). Its result alone sets continueSwitch and the return
                    // value.
                    if (!HasIDB())
                    {
                        var result = IDBpro(1);
                        if (result)
                        {
                            continueSwitch = 1;
                        }
                        else
                        {
                            continueSwitch = 0;
                        }
                        return result;
                    }
                    else
                    {
                        var result = IDBpro(2);
                        if (result)
                        {
                            continueSwitch = 1;
                        }
                        else
                        {
                            continueSwitch = 0;
                        }
                        return result;
                    }
                }
                #endregion
                #region 判断obj是否有新输出
                // Linking runs only if some object file is newer than targetFile.
                // File.GetLastWriteTime returns a 1601 timestamp for a missing file, so a missing
                // target makes any existing object count as new, while a missing object never
                // does.
                bool bNew = false;
                foreach (string objFile in Configuration.obj_files)
                {
                    if (File.GetLastWriteTime(objFile) > File.GetLastWriteTime(Configuration.targetFile))
                    {
                        bNew = true;
                        break;
                    }
                }
                if (!bNew)
                {
                    LogFile.LogMessage("没有新obj文件，不执行hlink");
                    continueSwitch = 1;
                    return true;
                }
                #endregion

                // Only existing .obj items are copied into OutputPath, creating the folder if
                // needed; the older copy is deleted first because File.Copy here does not
                // overwrite. GetHlinkParameter later points at these copies.
                foreach (ITaskItem item in Configuration.obj_items)
                {
                    if (File.Exists(item.GetMetadata("FullPath")) && Path.GetExtension(item.GetMetadata("FullPath")) == ".obj")
                    {
                        if (File.Exists(Configuration.OutputPath + "\\" + Path.GetFileName(item.GetMetadata("FullPath"))))
                            File.Delete(Configuration.OutputPath + "\\" + Path.GetFileName(item.GetMetadata("FullPath")));
                        if (!Directory.Exists(Configuration.OutputPath))
                            Directory.CreateDirectory(Configuration.OutputPath);
                        File.Copy(item.GetMetadata("FullPath"), Configuration.OutputPath + "\\" + Path.GetFileName(item.GetMetadata("FullPath")));
                    }
                }

                try
                {
                    Configuration.ReadOption("hlink");


                    Process p_hlink = new Process();
                    // isES can only become true in the HRCC branch when HRType is "ESCC"; that
                    // choice also selects GetESlinkParameter below.
                    bool isES = false;
                    if (Configuration.ProjectType == "HRCC")
                    {
                        if (global::Configuration.CompileOption.HRType == "ESCC")
                        {
                            isES = true;
                            p_hlink.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.eslinkExeName;
                        }
                        else
                        {

                            p_hlink.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.hlinkExeName;
                        }
                    }
                    else if (Configuration.ProjectType == "HASM")
                    {
                        if (isES)
                        {
                            p_hlink.StartInfo.FileName = Configuration.asm_bin_path + "\\" + Configuration.eslinkExeName;
                        }
                        else
                        {
                            p_hlink.StartInfo.FileName = Configuration.asm_bin_path + "\\" + Configuration.hlinkExeName;
                        }
                    }
                    p_hlink.StartInfo.CreateNoWindow = true;
                    p_hlink.StartInfo.UseShellExecute = false;
                    // Both streams are redirected so MessageController can read the linker's
                    // messages and pass them to the build log.
                    p_hlink.StartInfo.RedirectStandardError = true;
                    p_hlink.StartInfo.RedirectStandardOutput = true;

                    if (isES)
                    {
                        p_hlink.StartInfo.Arguments = GetESlinkParameter();
                    }
                    else
                    {
                        p_hlink.StartInfo.Arguments = GetHlinkParameter();
                    }
                    if (Configuration.ProjectType == "HRCC")
                        p_hlink.StartInfo.WorkingDirectory = Configuration.c_bin_path;
                    else if (Configuration.ProjectType == "HASM")
                        p_hlink.StartInfo.WorkingDirectory = Configuration.asm_bin_path;
                    LogFile.LogMessage(string.Format("启动---hlink---{0}", p_hlink.StartInfo.Arguments));
                    MessageController errorControl = new MessageController(p_hlink, MessageController.MESSAGETYPE.HLINK, Log);
                    // A result of -1 from Run means the linker could not be run or reported a
                    // failure, and the task stops without the IDB or hdasm steps.
                    if (errorControl.Run(true) == -1)
                    {
                        continueSwitch = 0;
                        return false;
                    }

                    // Busy-waits until both streams are drained; the non-short-circuit & checks
                    // both flags on each pass. ExitCode is read only afterwards.
                    do
                    {
                    } while (!(errorControl.IsErrorFinished() & errorControl.IsOutputFinished()));
                    if (p_hlink.ExitCode != 0)
                    {
                        LogFile.LogMessage(string.Format("hlink执行失败，返回码{0}", p_hlink.ExitCode));
                        continueSwitch = 0;
                        return false;
                    }
                    Log.LogMessage(MessageImportance.High, "\r\n***************Complete****************");
                    // Elapsed time since compilation began, in whole minutes and seconds.
                    TimeSpan compilerEndtime = DateTime.Now - Configuration.compiler_time;
                    // The minutes are truncated and the seconds are the 0–59 component; for 125.7
                    // s elapsed, TotalMinutes is 2.09, giving "2 min 5 s".
                    Log.LogMessage(MessageImportance.High, "\r\nCompile time is : " + (int)compilerEndtime.TotalMinutes + " min " + compilerEndtime.Seconds + " s");
                    TimeSpan dTime = DateTime.Now - startTime;
                    LogFile.LogMessage(string.Format("hlink完成，耗时：{0}秒", dTime.TotalSeconds));
                    LogFile.LogMessage(string.Format("总编译时间：{0}分{1}秒", (int)compilerEndtime.TotalMinutes, compilerEndtime.Seconds));

                    // After a link the IDB result is ignored. When an IDB exists in asm_bin_path,
                    // only HASM projects run it, so an HRCC project runs none in that case.
                    if (!HasIDB())
                    {
                        IDBpro(1);
                    }
                    else
                    {
                        if (Configuration.ProjectType == "HASM")
                            IDBpro(2);
                    }


                    //调用hdasm
                    Process p_hdasm = new Process();
                    // Unlike the single-object branch, this hdasm comes from c_bin_path and reads
                    // targetFile. A failure is logged but still ends with success.
                    p_hdasm.StartInfo.FileName = Configuration.c_bin_path + "\\" + Configuration.hdasmExeName;
                    string ini_path = Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini";
                    if (File.Exists(ini_path))
                    {
                        p_hdasm.StartInfo.Arguments = " -ide /p" + Configuration.processor + " -ini\"" + ini_path +
                            "\"  \"" + Configuration.targetFile + "\" \"" +
                                Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm\"";
                    }
                    else
                    {
                        p_hdasm.StartInfo.Arguments = " -ide /p" + Configuration.processor + " \"" + Configuration.targetFile + "\" \"" +
                        Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm\"";
                    }
                    p_hdasm.StartInfo.CreateNoWindow = true;
                    p_hdasm.StartInfo.UseShellExecute = false;
                    ProcessInfo.HostStart(p_hdasm);
                    p_hdasm.WaitForExit();
                    LogFile.LogMessage(string.Format("启动---hdasm---{0}", p_hdasm.StartInfo.Arguments));
                    if (p_hdasm.ExitCode == 0)
                    {
                        Log.LogMessage(MessageImportance.High, "\r\nExecute succeed...");
                        LogFile.LogMessage("hdasm完成");
                    }
                    else
                    {
                        Log.LogMessage(MessageImportance.High, "\r\nExecute failed...");
                        LogFile.LogMessage("hdasm失败");
                    }
                }
                catch (Exception e)
                {
                    // Any exception from option reading, process start or argument building fails
                    // the task here.
                    System.Console.Write(e.Message);
                    LogFile.LogException(e);
                    continueSwitch = 0;
                    return false;
                }
                continueSwitch = 1;
                return true;
            }
            catch (Exception ex)
            {
                // Catches exceptions from the earlier steps, such as file copies, timestamp reads
                // and the single-object branch.
                LogFile.LogException(ex);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every exit, including the early skips, so the end-of-compile cleanup is
                // never missed.
                Util.EndCompiling();

            }
        }


        /// <summary>
        /// Builds the hlink command line in a fixed order: processor, ini, switches, library and
        /// script paths, linker script, reservations, extra text, error and list files, dependency
        /// strings, objects, then output hex. Each piece ends with a space.
        /// </summary>
        private string GetHlinkParameter()
        {
            string strPara = "";

            strPara += "/p" + Configuration.processor + " ";
            string ini_path = "";
            // Other project types leave ini_path empty, and File.Exists("") is false, so no -ini
            // is added.
            if (Configuration.ProjectType == "HRCC")
            {
                ini_path = Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini";
            }
            else if (Configuration.ProjectType == "HASM")
            {
                ini_path = Configuration.asm_ext_processor_path + "\\" + Configuration.processor + ".ini";
            }
            if (File.Exists(ini_path))
            {
                strPara += "-ini\"" + ini_path + "\" ";
            }

            if (Configuration.InputSwitch(ol, Configuration.SearchOptions("OL").defaultval))
                strPara += "-" + Configuration.SearchOptions("OL").paraname + " ";
            //自动集成CC库文件和连接脚本
            strPara += "/lp\"" + Configuration.c_library_path + "\" ";
            strPara += "/sp\"" + Configuration.c_script_path + "\" ";
            if (Configuration.ProjectType == "HASM")
                strPara += "-ns ";

            if (Configuration.InputSwitch(nt, Configuration.SearchOptions("NT").defaultval))
                strPara += "-" + Configuration.SearchOptions("NT").paraname + " ";
            // The map switch is always present, either as "-name " when on or as "-name- " when
            // off.
            if (Configuration.InputSwitch(hlinkMap, Configuration.SearchOptions("HlinkMap").defaultval))
                strPara += "-" + Configuration.SearchOptions("HlinkMap").paraname + " ";
            else
                strPara += "-" + Configuration.SearchOptions("HlinkMap").paraname + "- ";
            // Only the first linker script is passed, even when lkr_files holds several.
            if (Configuration.lkr_files.Length > 0)
            {
                strPara += "\"" + Configuration.lkr_files[0] + "\" ";
            }

            if (Configuration.LinkReserved != null)
            {
                strPara += "/reserved\"" + Configuration.LinkReserved + "\" ";
            }

            if (Configuration.StackReserved != null)
            {
                strPara += "/ramrsv" + Configuration.StackReserved + " ";
            }
            if (hlinkOther != null) strPara += hlinkOther + " ";


            // The error and list files are named after the project in OutputPath, e.g.
            // "<OutputPath>\Demo.<ext>" using the option's ext.
            if (Configuration.InputSwitch(hlinkError, Configuration.SearchOptions("HlinkError").defaultval))
                strPara += "-" + Configuration.SearchOptions("HlinkError").paraname + "\""
                    + Configuration.OutputPath + "\\" + Configuration.ProjectName + "." + Configuration.SearchOptions("HlinkError").ext + "\" ";
            if (Configuration.InputSwitch(list, Configuration.SearchOptions("HlinkList").defaultval))
                strPara += "-" + Configuration.SearchOptions("HlinkList").paraname + "\""
                    + Configuration.OutputPath + "\\" + Configuration.ProjectName + "." + Configuration.SearchOptions("HlinkList").ext + "\" ";
            // These three switches are considered only when the project set the property; a null
            // value leaves them out entirely.
            if (tmpm != null)
            {
                if (Configuration.InputSwitch(tmpm, Configuration.SearchOptions("TMPM").defaultval))
                    strPara += "-" + Configuration.SearchOptions("TMPM").paraname + " ";
            }
            if (outcg != null)
            {
                if (Configuration.InputSwitch(outcg, Configuration.SearchOptions("OUTCG").defaultval))
                {
                    strPara += "-" + Configuration.SearchOptions("OUTCG").paraname + " ";
                }
            }
            if (fillnop != null)
            {
                if (Configuration.InputSwitch(fillnop, Configuration.SearchOptions("FILLNOP").defaultval))
                {
                    strPara += "-" + Configuration.SearchOptions("FILLNOP").paraname + " ";
                }
            }
            // Dependency strings are appended as they are, with no separator added.
            if (Configuration.hlink_depends != null && Configuration.hlink_depends != null)
            {
                strPara += Configuration.hlink_depends;
            }
            if (Configuration.hasm_to_hlink_depends != null && Configuration.hasm_to_hlink_depends != null)
            {
                strPara += Configuration.hasm_to_hlink_depends;
            }

            // Both strings are cleared after use, so a later build does not pass them again.
            Configuration.hlink_depends = "";
            Configuration.hasm_to_hlink_depends = "";

            // A .alist file maps to the .obj beside it, so C:\src\a.alist becomes C:\src\a.obj.
            // Any other file maps to the copy in OutputPath, so C:\obj\b.obj becomes
            // <OutputPath>\b.obj.
            foreach (string file in Configuration.obj_files)
            {
                if (Path.GetExtension(file).ToLower() == ".alist")
                {
                    strPara += "\"" + Path.ChangeExtension(file, ".obj") + "\" ";
                }
                else
                {
                    strPara += "\"" + Path.ChangeExtension(Configuration.OutputPath + "\\" + Path.GetFileName(file), ".obj") + "\" ";
                }
            }
            strPara += "/out\"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex\" ";

            return strPara;
        }
        /// <summary>
        /// Builds the eslink command line. It uses a fixed linker script beside c_bin_path and a
        /// fixed processor switch whatever Configuration.processor holds. It omits OL, NT, library
        /// and script paths, reservations and the tmpm, outcg and fillnop switches.
        /// </summary>
        private string GetESlinkParameter()
        {
            string strPara = "-lkr\"" + Configuration.c_bin_path + "\\../Scripts/ES7P85S.lkr\" ";
            strPara += "-pES7P85S ";
            string ini_path = "";
            if (Configuration.ProjectType == "HRCC")
            {
                ini_path = Configuration.c_ext_processor_path + "\\" + Configuration.processor + ".ini";
            }
            else if (Configuration.ProjectType == "HASM")
            {
                ini_path = Configuration.asm_ext_processor_path + "\\" + Configuration.processor + ".ini";
            }
            if (File.Exists(ini_path))
            {
                strPara += "-ini\"" + ini_path + "\" ";
            }

            if (Configuration.InputSwitch(hlinkMap, Configuration.SearchOptions("HlinkMap").defaultval))
            {
                // A three-character map switch takes "+" to turn it on; the off branch sends the
                // switch with "-".
                if (Configuration.SearchOptions("HlinkMap").paraname.Length == 3)
                {
                    strPara += "-" + Configuration.SearchOptions("HlinkMap").paraname + "+ ";
                }
                else
                {
                    strPara += "-" + Configuration.SearchOptions("HlinkMap").paraname + " ";
                }
            }
            else
                strPara += "-" + Configuration.SearchOptions("HlinkMap").paraname + "- ";


            if (Configuration.lkr_files.Length > 0)
            {
                strPara += "\"" + Configuration.lkr_files[0] + "\" ";
            }
            if (hlinkOther != null) strPara += hlinkOther + " ";

            // The error and list files use the same names as in GetHlinkParameter.
            if (Configuration.InputSwitch(hlinkError, Configuration.SearchOptions("HlinkError").defaultval))
                strPara += "-" + Configuration.SearchOptions("HlinkError").paraname + "\""
                    + Configuration.OutputPath + "\\" + Configuration.ProjectName + "." + Configuration.SearchOptions("HlinkError").ext + "\" ";
            if (Configuration.InputSwitch(list, Configuration.SearchOptions("HlinkList").defaultval))
                strPara += "-" + Configuration.SearchOptions("HlinkList").paraname + "\""
                    + Configuration.OutputPath + "\\" + Configuration.ProjectName + "." + Configuration.SearchOptions("HlinkList").ext + "\" ";
            if (Configuration.hlink_depends != null && Configuration.hlink_depends != null)
            {
                strPara += Configuration.hlink_depends;
            }
            if (Configuration.hasm_to_hlink_depends != null && Configuration.hasm_to_hlink_depends != null)
            {
                strPara += Configuration.hasm_to_hlink_depends;
            }

            // Cleared for the same reason as in GetHlinkParameter.
            Configuration.hlink_depends = "";
            Configuration.hasm_to_hlink_depends = "";

            foreach (string file in Configuration.obj_files)
            {
                if (Path.GetExtension(file).ToLower() == ".alist")
                {
                    strPara += "\"" + Path.ChangeExtension(file, ".obj") + "\" ";
                }
                else
                {
                    strPara += "\"" + Path.ChangeExtension(Configuration.OutputPath + "\\" + Path.GetFileName(file), ".obj") + "\" ";
                }
            }
            // The output switch is written "-out" here, where hlink uses "/out".
            strPara += "-out\"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex\" ";

            return strPara;
        }

        /// <summary>
        /// Starts the IDB tool on targetFile's debug output, waits for it, and returns true only
        /// for exit code 0. Type 1 selects the copy under the application's startup folder; any
        /// other value selects the one in asm_bin_path.
        /// </summary>
        private bool IDBpro(int type)
        {
            Process p_idb = new Process();
            if (type == 1)
            {
                p_idb.StartInfo.FileName = Path.Combine(System.Windows.Forms.Application.StartupPath, "Extensions\\Application\\" + Configuration.idbExeName);
            }
            else
            {
                p_idb.StartInfo.FileName = Path.Combine(Configuration.asm_bin_path, Configuration.idbExeName);
            }
            // A missing executable fails without starting anything.
            if (!File.Exists(p_idb.StartInfo.FileName))
            {
                // ErrorCount is shared across the build, so at most 50 errors reach the MSBuild
                // log; the log file records every miss.
                if (Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, p_idb.StartInfo.FileName + Message.DONOTEXIST);
                }
                LogFile.LogError("IDB文件不存在");
                return false;
            }
            // HRCC projects pass the .ccof and .rela files beside targetFile; all other types pass
            // only the .cof file.
            if (Configuration.ProjectType == "HRCC")
            {
                p_idb.StartInfo.Arguments = " -coff\"" + Path.ChangeExtension(Configuration.targetFile, ".ccof") + "\" ";
                p_idb.StartInfo.Arguments += " -rela\"" + Path.ChangeExtension(Configuration.targetFile, ".rela") + "\" ";
            }
            else
            {
                p_idb.StartInfo.Arguments = " -coff\"" + Path.ChangeExtension(Configuration.targetFile, ".cof") + "\" ";
            }
            Log.LogMessage(MessageImportance.High, "\r\n---idb---" + p_idb.StartInfo.Arguments + "------");
            p_idb.StartInfo.CreateNoWindow = true;
            p_idb.StartInfo.UseShellExecute = false;
            ProcessInfo.HostStart(p_idb);
            p_idb.WaitForExit();
            LogFile.LogMessage(string.Format("启动---idb---{0}", p_idb.StartInfo.Arguments));
            return p_idb.ExitCode == 0;

        }
        /// <summary>
        /// Returns true when any file in asm_bin_path has "IDB.EXE" in its full path, compared in
        /// upper case so the name's case does not matter. Directory.GetFiles throws if the folder
        /// is missing.
        /// </summary>
        private bool HasIDB()
        {
            string[] fileNames = Directory.GetFiles(Configuration.asm_bin_path);
            foreach (string fullPath in fileNames)
            {
                if (fullPath.ToUpper().Contains("IDB.EXE"))
                {
                    return true;
                }
            }
            return false;
        }



    }
}
