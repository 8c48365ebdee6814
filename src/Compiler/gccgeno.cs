/*
 * Compiles C and assembly sources into object files, one asynchronous compiler process per file,
 * and reports compiler diagnostics to the build log. Execute walks Configuration.c_items and then
 * Configuration.S_items and keeps only files whose object name is in Configuration.o_rebuild. For
 * each, it picks a toolchain (GCC or LLVM) and an IsRV32 or default argument builder; the builders
 * turn the comma-separated task properties into define, undefine and include flags and add fixed
 * target flags plus an -o path under Configuration.OutputPath. LLVMOutputProc and LLVMErrorProc
 * drain a process's streams into its queues, and LLVMPrint or GCCPrint parse queued lines with
 * regexes, sharing 50-entry caps in Configuration.ErrorCount and WarningCount. continueSwitch is
 * set to 0 when Execute fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Compiler
{
using MessageProc = WaitCallback;
using MessagePrint = Action<CProcess>;
    /// <summary>
    /// MSBuild sets the public properties from the project before Execute runs; every builder reads
    /// them again on each call, so one set of settings applies to every file in the run.
    /// </summary>
    public class GccGenO : Task
    {
        /// <summary>
        /// Backing fields for the task properties; the define, undefine and include strings hold
        /// comma-separated lists that the builders split on ','.
        /// </summary>
        string _UserCInclude;
        string _UserSInclude;
        string _GccCDefine;
        string _GccCUndefine;
        string _GccAsmDefine;
        string _GccAsmUndefine;
        string _OptimizationSelect;
        string _ExtraOption;
        string _CExtraOption;
        string _SExtraOption;
        int _continueSwitch;

        /// <summary>
        /// Because of [Required], MSBuild will not run the task unless the project supplies this
        /// value; an empty value is allowed and just adds no user include flags.
        /// </summary>
        [Required]
        public string UserCInclude
        {
            get { return _UserCInclude; }
            set { _UserCInclude = value; }
        }


        /// <summary>
        /// Comma-separated include directories for assembly files, parsed the same way as
        /// UserCInclude but used only by the S builders.
        /// </summary>
        public string UserSInclude
        {
            get { return _UserSInclude; }
            set { _UserSInclude = value; }
        }


        /// <summary>
        /// Each entry that is neither "" nor a single space becomes " -" + the GCCCDefine option's
        /// paraname + the trimmed entry; with paraname P, "A=1, B" gives " -PA=1  -PB ".
        /// </summary>
        public string GccCDefine
        {
            get { return _GccCDefine; }
            set { _GccCDefine = value; }
        }


        /// <summary>
        /// Split and emitted like GccCDefine, but with the GCCCUndefine option's paraname.
        /// </summary>
        public string GccCUndefine
        {
            get { return _GccCUndefine; }
            set { _GccCUndefine = value; }
        }


        /// <summary>
        /// Assembly-side defines, emitted with the GCCASMDefine option's paraname by the S builders
        /// only.
        /// </summary>
        public string GccAsmDefine
        {
            get { return _GccAsmDefine; }
            set { _GccAsmDefine = value; }
        }


        /// <summary>
        /// Assembly-side undefines, emitted with the GCCASMUndefine option's paraname by the S
        /// builders only.
        /// </summary>
        public string GccAsmUndefine
        {
            get { return _GccAsmUndefine; }
            set { _GccAsmUndefine = value; }
        }


        /// <summary>
        /// Trimmed and prefixed with "-" (for example "O2" becomes " -O2 "); an empty or all-space
        /// value makes the builders fall back to the paraname plus defaultval of the
        /// GCCOptimizationSelect option.
        /// </summary>
        public string OptimizationSelect
        {
            get { return _OptimizationSelect; }
            set { _OptimizationSelect = value; }
        }


        public string ExtraOption
        {
            get { return _ExtraOption; }
            set { _ExtraOption = value; }
        }


        /// <summary>
        /// Appended verbatim to every C command line; in the LLVM C builder, the presence of
        /// "-nostdinc" anywhere in it also suppresses the system include directories.
        /// </summary>
        public string CExtraOption
        {
            get { return _CExtraOption; }
            set { _CExtraOption = value; }
        }

        /// <summary>
        /// Appended verbatim to every assembly command line, before the fixed target flags.
        /// </summary>
        public string SExtraOption
        {
            get { return _SExtraOption; }
            set { _SExtraOption = value; }
        }

        /// <summary>
        /// Task output that tells later targets whether to go on: Execute sets it to 1 at the start
        /// and lowers it to 0 only when errors were logged or an exception was caught.
        /// </summary>
        [Output]
        public int continueSwitch
        {
            get { return _continueSwitch; }
            private set { _continueSwitch = value; }
        }

        /// <summary>
        /// Queues every C file, then every S file, into one pool, waits for the whole pool, and
        /// decides success only afterwards from the task's logged errors.
        /// </summary>
        public override bool Execute()
        {
            try
            {

                // Holds every process created below so WaitAsyncPoolComplete can wait on all of
                // them before errors are checked.
                List<AsyncProcess> _pool = new List<AsyncProcess>();
                // Set before the CPP early return so that path still reports 1.
                continueSwitch = 1;
                // CPP projects skip this task: nothing is compiled and the task succeeds.
                if (Configuration.ProjectType == "CPP") return true;
                LogFile.LogMessage("开始C文件并发编译");
                if (Configuration.c_items != null)
                {
                    // A null c_items list simply skips C compilation.
                    foreach (ITaskItem item in Configuration.c_items)
                    {
                        LogFile.LogMessage(String.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        // A file is compiled only if its object name is in o_rebuild under the
                        // iCompare comparer; for example "...\src\main.c" is looked up as
                        // "main.o". When o_rebuild is null, no file is queued.
                        if (Configuration.o_rebuild != null && Configuration.o_rebuild.Contains(Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o"),Configuration.iCompare))
                        {
                            // Starts as null and is always assigned by one of the four branches
                            // below.
                            ProcessInfo info = null;
                            // Set ProcessInfo
                            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                            {
                                // The GCC branch passes null for both stream procedures; the
                                // IsRV32 case pairs the RV32 C arguments with LLVMPrint, the
                                // default case uses GCCPrint.
                                if (Configuration.IsRV32()) info = new ProcessInfo(Configuration.CC, GetRV32Cparameters(item), Configuration.gcc_bin, null, null, LLVMPrint);
                                else info = new ProcessInfo(Configuration.CC, GetCparameters(item), Configuration.gcc_bin, null, null, GCCPrint);
                            }
                            else
                            {
                                // The LLVM branch hands over LLVMOutputProc and LLVMErrorProc, so
                                // that process's stdout and stderr lines go into its OutputQ and
                                // ErrorQ, which LLVMPrint then reads.
                                if (Configuration.IsRV32()) info = new ProcessInfo(Configuration.llvm_CC, GetRV32Cparameters(item), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);
                                else info = new ProcessInfo(Configuration.llvm_CC, GetLLVMCparameters(item), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);

                            }
                            // Each file gets its own AsyncProcess; the pool is the only place it
                            // is kept.
                            AsyncProcess temp_process = new AsyncProcess(info);
                            _pool.Add(temp_process);
                            // Marks that at least one object was queued; it is left as it was when
                            // nothing matched o_rebuild.
                            Configuration.DoneGenO = true;
                        }
                    }
                }
                // Assembly files go through the same rebuild filter and the same pool as the C
                // files.
                LogFile.LogMessage("开始S文件并发编译");
                if (Configuration.S_items != null)
                {
                    foreach (ITaskItem item in Configuration.S_items)
                    {
                        LogFile.LogMessage(String.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                        if (Configuration.o_rebuild != null && Configuration.o_rebuild.Contains(Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o"),Configuration.iCompare))
                        {
                            ProcessInfo info = null;
                            // Set ProcessInfo
                            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                            {
                                // Unlike the C path, GCC with IsRV32 here uses GCCPrint.
                                if (Configuration.IsRV32()) info = new ProcessInfo(Configuration.CC, GetRV32Sparameters(item), Configuration.gcc_bin, null, null, GCCPrint);
                                else info = new ProcessInfo(Configuration.CC, GetSparameters(item), Configuration.gcc_bin, null, null, GCCPrint);
                            }
                            else
                            {
                                // The LLVM assembly path also passes the stream procedures, so
                                // LLVMPrint has queued lines to parse.
                                if (Configuration.IsRV32()) info = new ProcessInfo(Configuration.llvm_CC, GetRV32Sparameters(item), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);
                                else info = new ProcessInfo(Configuration.llvm_CC, GetLLVMSparameters(item), Configuration.llvm_bin, LLVMOutputProc, LLVMErrorProc, LLVMPrint);

                            }
                            AsyncProcess temp_process = new AsyncProcess(info);
                            _pool.Add(temp_process);
                            Configuration.DoneGenO = true;
                        }
                    }
                }

                // Blocks until every pooled process has completed, so the HasLoggedErrors check
                // below sees diagnostics from all files.
                Utils.WaitAsyncPoolComplete(_pool,this);

                // HasLoggedErrors includes errors logged through this task's Log by LLVMPrint and
                // GCCPrint, so a single reported compile error from any file fails the whole step.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    // Stops compiling only after the pool has drained, so no process is still
                    // running when it is called.
                    Util.EndCompiling();
                    return false;
                }
                else
                {
                    LogFile.LogMessage("编译完成");
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from a builder while the pool is being filled, is
                // passed to ExceptionShoot and ends the step the same way as a compile error.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }
        }

        /// <summary>
        /// Builds the clang-style C command line in this order: defines, undefines, optimization,
        /// fixed flags, CExtraOption, processor target flags, user includes, system includes, -o
        /// and the source path.
        /// </summary>
        public string GetLLVMCparameters(ITaskItem item)
        {
            // Called before any SearchOptions lookup in this method.
            Configuration.ReadOption("C Compiler");
            string cparam = "";
            if (GccCDefine != null)
            {
                // Split keeps empty entries, for example from "A,,B" or a trailing comma; the
                // filter below drops those and single-space entries.
                string[] tempdefs = GccCDefine.Split(',');
                foreach (string temp_str in tempdefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCCDefine").paraname + temp_str.Trim() + " ";
                }
            }


            if (GccCUndefine != null)
            {
                string[] tempundefs = GccCUndefine.Split(',');
                foreach (string temp_str in tempundefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + temp_str.Trim() + " ";
                }

            }


            // Unlike the GCC builders, this stores the chosen level in the shared
            // Configuration.OptimizationLevel before using it, so the value stays visible after
            // the call.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                // With an empty OptimizationSelect the level is paraname + defaultval of the
                // GCCOptimizationSelect option; the next line then adds " -" before it.
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            cparam = cparam + " -" + Configuration.OptimizationLevel + " ";
            cparam += " -mno-global-merge ";
            if (CExtraOption != null) cparam = cparam + CExtraOption + " ";
            // Configuration.processor picks the target and CPU flags; any processor other than the
            // two tested values gets the last branch.
            if (Configuration.processor == Configuration.CortexM0)
            {
                cparam += "-ffunction-sections -fdata-sections --target=armv6m-none-eabi -mcpu=cortex-m0 -c -gdwarf-3 -fpack-struct=4 ";

            }
            else if (Configuration.processor == Configuration.CortexM7)
            {
                cparam += "-ffunction-sections -fdata-sections --target=armv6m-none-eabi -mcpu=cortex-m7 -c -gdwarf-3 -fpack-struct=4 ";

            }
            else
            {
                cparam += "-ffunction-sections -fdata-sections --target=armv7m-none-eabi -mcpu=cortex-m3 -c -gdwarf-3 -fpack-struct=4 ";

            }
            // A null or all-space UserCInclude adds no user include flags.
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] templs;
                string tempdir;
                //将路径串解析
                templs = UserCInclude.Split(',');
                foreach (string temp_str in templs)
                {
                    if (temp_str != " " && temp_str != "")
                    {
                        // Trailing backslashes are stripped before the relative check; "inc\"
                        // becomes "inc", has no ':' and becomes "<project dir>\inc", while
                        // "C:\sdk\inc" has a ':' and is kept as is.
                        tempdir = temp_str;
                        while (tempdir[tempdir.Length-1] == '\\') tempdir = tempdir.Substring(0,tempdir.Length-1);
                        if (!tempdir.Contains(":")) tempdir = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempdir.Trim();
                        // Each directory is wrapped in quotes, so paths with spaces stay one
                        // argument.
                        cparam = cparam + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tempdir.Trim() + "\" ";
                    }
                }
            }
            // The substring test means any CExtraOption text containing "-nostdinc" turns off both
            // system include loops.
            if (CExtraOption==null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (var dir in Configuration.llvm_sys_include)
                {
                    cparam = cparam + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + dir.Trim() + "\" ";
                }
            }
            // The same llvm_sys_include directories are passed again, this time as -isystem
            // arguments.
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (var dir in Configuration.llvm_sys_include)
                {
                    cparam = cparam + " -isystem\"" + dir + "\" ";
                }
            }

            // The object goes straight into OutputPath under the source's file name with ".o", so
            // sources with the same name in different folders get the same object path.
            cparam = cparam + " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            // The quoted source path comes last, after every option.
            cparam = cparam + "\"" + item.GetMetadata("FullPath") + "\"";
            return cparam;
        }

        /// <summary>
        /// Builds the LLVM assembly command line; it adds no optimization flag and no system
        /// include directories.
        /// </summary>
        public string GetLLVMSparameters(ITaskItem item)
        {
            // Loads the "Assembler" option group before the lookups below.
            Configuration.ReadOption("Assembler");
            string cparam = "";
            if (GccAsmDefine != null)
            {
                string[] tempdefs = GccAsmDefine.Split(',');
                foreach (string temp_str in tempdefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + temp_str.Trim() + " ";
                }

            }

            if (GccAsmUndefine != null)
            {
                string[] tempundefs = GccAsmUndefine.Split(',');
                foreach (string temp_str in tempundefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + temp_str.Trim() + " ";
                }

            }

            // SExtraOption comes before the processor flags.
            if (SExtraOption != null) cparam = cparam + SExtraOption + " ";
            // Same processor selection as the C builder; values that match neither test get the
            // last branch.
            if (Configuration.processor == Configuration.CortexM0)
            {
                cparam += " --target=armv6m-none-eabi -mcpu=cortex-m0 -c -gdwarf-3 -integrated-as ";

            }
            else if (Configuration.processor == Configuration.CortexM7)
            {
                cparam += " -mcpu=cortex-m7 -c -gdwarf-3 -integrated-as ";

            }
            else
            {
                cparam += " --target=armv7m-none-eabi -mcpu=cortex-m3 -c -gdwarf-3 -integrated-as ";

            }
            // Assembly include directories are resolved like the C ones but emitted with the
            // GCCCInclude option's paraname.
            if (UserSInclude != null && UserSInclude.Trim() != "")
            {
                string[] templs;
                string tempdir;
                //将路径串解析
                templs = UserSInclude.Split(',');
                foreach (string temp_str in templs)
                {
                    if (temp_str != " " && temp_str != "")
                    {
                        tempdir = temp_str;
                        while (tempdir[tempdir.Length - 1] == '\\') tempdir = tempdir.Substring(0, tempdir.Length - 1);
                        if (!tempdir.Contains(":")) tempdir = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempdir.Trim();
                        cparam = cparam + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tempdir.Trim() + "\" ";
                    }
                }
            }

            // The object name comes from the source file name, as in the C builder.
            cparam = cparam + " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            // The input path is the item's full path with its extension forced to ".S", so
            // "boot.s" is passed as "boot.S".
            cparam = cparam + "\"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\"";

            return cparam;
        }


        /// <summary>
        /// Builds the GCC C command line for non-IsRV32 processors, logging a message after each
        /// stage.
        /// </summary>
        public string GetCparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("C Compiler");
            string cparam = "";
            if (GccCDefine != null)
            {
                string[] tempdefs = GccCDefine.Split(',');
                foreach (string temp_str in tempdefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCCDefine").paraname + temp_str.Trim() + " ";
                }


            }
            LogFile.LogMessage("GccCDefine完成");

            if (GccCUndefine != null)
            {
                string[] tempundefs = GccCUndefine.Split(',');
                foreach (string temp_str in tempundefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + temp_str.Trim() + " ";
                }

            }
            LogFile.LogMessage("GccCUndefine完成");


            // The optimization value is used directly and, unlike the LLVM builder, is not stored
            // in Configuration.OptimizationLevel.
            if (OptimizationSelect.Trim() != "") cparam = cparam + " -" + OptimizationSelect.Trim() + " ";
            else cparam += " -" + Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval + " ";
            LogFile.LogMessage("Ox完成");

            // CExtraOption comes before the fixed flags here, the reverse of its place in the LLVM
            // builder.
            if (CExtraOption != null) cparam = cparam + CExtraOption + " ";
            // These processor and debug flags do not depend on Configuration.processor.
            cparam += "-Wall -c -ffunction-sections -fmessage-length=0 -mcpu=cortex-m7 ";
            cparam += "-mthumb -mfloat-abi=soft -g3 -gdwarf-2 ";
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] templs;
                string tempdir;
                //将路径串解析
                templs = UserCInclude.Split(',');
                foreach (string temp_str in templs)
                {
                    if (temp_str != " " && temp_str != "")
                    {
                        tempdir = temp_str;
                        while (tempdir[tempdir.Length - 1] == '\\') tempdir = tempdir.Substring(0, tempdir.Length - 1);
                        if (!tempdir.Contains(":")) tempdir = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempdir.Trim();
                        cparam = cparam + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tempdir.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            // Adds one more include directory found from the running assembly's folder: two levels
            // up, then Configure\arm\m0\cmsis_core.
            cparam = cparam + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\..\\Configure\\arm\\m0\\cmsis_core\" ";
            // Same object path rule as the other builders: OutputPath plus the source file name
            // with ".o".
            cparam = cparam + " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            cparam = cparam + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("obj完成");
            return cparam;
        }

        /// <summary>
        /// Builds the GCC assembly command line for non-IsRV32 processors.
        /// </summary>
        public string GetSparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");
            string cparam = "";
            if (GccAsmDefine != null)
            {
                string[] tempdefs = GccAsmDefine.Split(',');
                foreach (string temp_str in tempdefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + temp_str.Trim() + " ";
                }

            }
            LogFile.LogMessage("GccAsmDefine完成");

            if (GccAsmUndefine != null)
            {
                string[] tempundefs = GccAsmUndefine.Split(',');
                foreach (string temp_str in tempundefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + temp_str.Trim() + " ";
                }

            }
            LogFile.LogMessage("GccAsmUndefine完成");
            if (SExtraOption != null) cparam = cparam + SExtraOption + " ";
            // "-x assembler-with-cpp" makes GCC run the C preprocessor on the source, so the
            // assembler defines and includes apply to it.
            cparam += " -x assembler-with-cpp -c -Wall -fmessage-length=0 -mcpu=cortex-m7 ";
            cparam += "-mthumb -mfloat-abi=soft -g3 -gdwarf-2 ";
            if (UserSInclude != null && UserSInclude.Trim() != "")
            {
                string[] templs;
                string tempdir;
                //将路径串解析
                templs = UserSInclude.Split(',');

                foreach (string temp_str in templs)
                {
                    if (temp_str != " " && temp_str != "")
                    {
                        tempdir = temp_str;
                        while (tempdir[tempdir.Length - 1] == '\\') tempdir = tempdir.Substring(0, tempdir.Length - 1);
                        if (!tempdir.Contains(":")) tempdir = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempdir.Trim();
                        // User assembly includes use the GCCCInclude option's paraname, as in the
                        // LLVM assembly builder.
                        cparam = cparam + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tempdir.Trim() + "\" ";
                    }
                }
            }

            LogFile.LogMessage("UserSInclude完成");
            cparam = cparam + " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            // Unlike the LLVM assembly builder, the source path is passed unchanged.
            cparam = cparam + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");
            return cparam;
        }


        /// <summary>
        /// Builds the IsRV32 C command line; Execute uses it with both toolchains, together with
        /// either Configuration.CC or Configuration.llvm_CC.
        /// </summary>
        public string GetRV32Cparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("C Compiler");
            string cparam = "";
            if (GccCDefine != null)
            {
                string[] tempdefs = GccCDefine.Split(',');
                foreach (string temp_str in tempdefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCCDefine").paraname + temp_str.Trim() + " ";
                }


            }
            LogFile.LogMessage("GccCDefine完成");

            if (GccCUndefine != null)
            {
                string[] tempundefs = GccCUndefine.Split(',');
                foreach (string temp_str in tempundefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + temp_str.Trim() + " ";
                }

            }
            LogFile.LogMessage("GccCUndefine完成");


            if (OptimizationSelect.Trim() != "") cparam = cparam + " -" + OptimizationSelect.Trim() + " ";
            else cparam += " -" + Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.SearchOptions("GCCOptimizationSelect").defaultval + " ";
            LogFile.LogMessage("Ox完成");

            if (CExtraOption != null) cparam = cparam + CExtraOption + " ";
            // Fixed flags for this target; CExtraOption has already been appended before them.
            cparam += "-g3 -Wall -c  -mcmodel=medany -std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf ";
            // The -march value is Configuration.processor as it stands, and -mabi is whatever
            // Util.GetRV32mabi returns for that same value.
            cparam += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] templs;
                string tempdir;
                //将路径串解析
                templs = UserCInclude.Split(',');
                foreach (string temp_str in templs)
                {
                    if (temp_str != " " && temp_str != "")
                    {
                        tempdir = temp_str;
                        while (tempdir[tempdir.Length - 1] == '\\') tempdir = tempdir.Substring(0, tempdir.Length - 1);
                        if (!tempdir.Contains(":")) tempdir = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempdir.Trim();
                        cparam = cparam + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tempdir.Trim() + "\" ";
                    }
                }
            }

            LogFile.LogMessage("UserCInclude完成");
            // Adds the same assembly-relative include directory as GetCparameters.
            cparam = cparam + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\..\\Configure\\arm\\m0\\cmsis_core\" ";
            cparam = cparam + " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            cparam = cparam + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("obj完成");
            return cparam;
        }

        /// <summary>
        /// Builds the IsRV32 assembly command line for either toolchain.
        /// </summary>
        public string GetRV32Sparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");
            string cparam = "";
            if (GccAsmDefine != null)
            {
                string[] tempdefs = GccAsmDefine.Split(',');
                foreach (string temp_str in tempdefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + temp_str.Trim() + " ";
                }

            }
            LogFile.LogMessage("GccAsmDefine完成");

            if (GccAsmUndefine != null)
            {
                string[] tempundefs = GccAsmUndefine.Split(',');
                foreach (string temp_str in tempundefs)
                {
                    if (temp_str != "" && temp_str != " ") cparam += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + temp_str.Trim() + " ";
                }

            }
            LogFile.LogMessage("GccAsmUndefine完成");
            if (SExtraOption != null) cparam = cparam + SExtraOption + " ";
            // Uses the same -march/-mabi derivation as the RV32 C builder, placed after
            // SExtraOption.
            cparam += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            // -Wa passes --gdwarf2 through to the assembler.
            cparam += " -c  -Wa,--gdwarf2 ";
            if (UserSInclude != null && UserSInclude.Trim() != "")
            {
                string[] templs;
                string tempdir;
                //将路径串解析
                templs = UserSInclude.Split(',');

                foreach (string temp_str in templs)
                {
                    if (temp_str != " " && temp_str != "")
                    {
                        tempdir = temp_str;
                        while (tempdir[tempdir.Length - 1] == '\\') tempdir = tempdir.Substring(0, tempdir.Length - 1);
                        if (!tempdir.Contains(":")) tempdir = Path.GetDirectoryName(Configuration.project_path) + "\\" + tempdir.Trim();
                        cparam = cparam + " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + tempdir.Trim() + "\" ";
                    }
                }
            }

            LogFile.LogMessage("UserSInclude完成");
            // The object path follows the same OutputPath plus file name with ".o" rule as the
            // other builders.
            cparam = cparam + " -o \"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            cparam = cparam + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");
            return cparam;
        }



        /// <summary>
        /// Runs as a WaitCallback with the AsyncProcess as its state; it reads stderr line by line
        /// until the stream ends, queues each line in ErrorQ and then sets ErrorFinished.
        /// </summary>
        public void LLVMErrorProc(Object stateInfo)
        {
            try
            {
                // A state object that is not an AsyncProcess throws InvalidCastException, which
                // the catch below logs.
                AsyncProcess OProcess = (AsyncProcess)stateInfo;
                if (OProcess != null) {
                     // The base stream is wrapped in a new UTF-8 reader, so compiler output is
                     // decoded as UTF-8.
                     StreamReader _reader = new StreamReader(OProcess.iProcess.StandardError.BaseStream, Encoding.UTF8);
                    string line = _reader.ReadLine();
                    // ReadLine returns null only at end of stream, that is, once the process
                    // closes stderr.
                    while (line != null)
                    {
                        OProcess.ErrorQ.Enqueue(line);
                        line = _reader.ReadLine();
                    }
                }
                else
                {
                    Utils.LogError(-1073741823);
                }
                // Set only after the stream has been drained, so the flag means ErrorQ holds every
                // stderr line.
                OProcess.ErrorFinished = true;
            }
            catch (System.Exception ex)
            {
                Utils.LogException(ex);
            }
        }



        /// <summary>
        /// Counterpart of LLVMErrorProc for stdout: it queues every line in OutputQ and then sets
        /// OutputFinished.
        /// </summary>
        public void LLVMOutputProc(Object stateInfo)
        {
            try
            {
                AsyncProcess OProcess = (AsyncProcess)stateInfo;
                if (OProcess != null) {
                    // Reads stdout as UTF-8 through its own reader on the base stream.
                    StreamReader _reader = new StreamReader(OProcess.iProcess.StandardOutput.BaseStream, Encoding.UTF8);
                    string line = _reader.ReadLine();
                    while (line != null)
                    {
                        OProcess.OutputQ.Enqueue(line);
                        line = _reader.ReadLine();
                    }
                }
                else
                {
                    Utils.LogError(-1073741823);
                }
                // Marks stdout as fully drained into OutputQ.
                OProcess.OutputFinished = true;
            }
            catch (System.Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Matches a "file:line:" header line that has no column. The file, with or without a drive
        /// letter, ends in .h, .c or .s in either case.
        /// </summary>
        Regex llvmerrh = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);
        /// <summary>
        /// Matches tool-level errors with no source location; "tool: error: bad option" gives
        /// errexe "tool" and message " bad option".
        /// </summary>
        Regex llvmerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);
        Regex llvmerrl = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Reports one process's diagnostics under a lock on the task, so concurrent processes
        /// never interleave their messages and the shared error and warning counters are updated
        /// one call at a time.
        /// </summary>
        public void LLVMPrint(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    // The combined stdout/stderr text is logged as a high-importance message
                    // before any parsing.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    string errors;
                    // Stdout lines are dequeued and dropped; only stderr is parsed for
                    // diagnostics.
                    while (cp.OutputQ.Count>0)
                    {
                        errors = cp.OutputQ.Dequeue();
                    }
                    // eri carries the diagnostic being built across lines, so a message and its
                    // source and caret lines become one log entry.
                    ErrorInfo eri = null;
                    while (cp.ErrorQ.Count > 0)
                    {
                        errors = cp.ErrorQ.Dequeue();
                        Match matchex_h = llvmerrh.Match(errors);
                        Match matchex_h2 = llvmerrh2.Match(errors);
                        Match matchex_l = llvmerrl.Match(errors);
                        // Tests run in order: header line, then located diagnostic, then tool
                        // error; the first match wins.
                        if (matchex_h.Success)
                        {
                            // A "file:line:" header with no column ends the current diagnostic, so
                            // the lines after it are not attached to it.
                            eri = null;
                        }
                        else if (matchex_l.Success)
                        {
                            string _err_inform = matchex_l.Result("${msg}");
                            string _file = matchex_l.Result("${file}");
                            int _line = int.Parse(matchex_l.Result("${line}"));
                            int _col = int.Parse(matchex_l.Result("${col}"));
                            string _err = matchex_l.Result("${err}");
                            string _war = matchex_l.Result("${war}");

                            // A located diagnostic is only started here, not logged; it is logged
                            // when its caret line arrives. The type text is the err capture
                            // followed by the war capture, so for the warning example it is "
                            // warning:".
                            eri = new ErrorInfo(_err + _war, _file, _line, _col, _err_inform, "");
                        }
                        else if (matchex_h2.Success)
                        {
                            string _err_inform = matchex_h2.Result("${message}");
                            string _file = matchex_h2.Result("${errexe}");
                            eri = new ErrorInfo("Error", _file, 1, 0, _err_inform, "");
                            // Configuration.ErrorCount is shared by every file, so at most 50
                            // errors are logged in total; once the cap is reached, later ones are
                            // dropped.
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, eri.FileName, eri.Line, eri.Column, eri.Line, eri.Column, eri.Information);
                            }
                        }
                        else 
                        {
                            // Unmatched lines extend the current diagnostic; with no diagnostic in
                            // progress they are skipped.
                            if (eri != null)
                            {
                                eri.Information = eri.Information + "\n" + errors;
                            }
                            else continue;

                            // A line containing "^" is taken as the caret marker that closes the
                            // block; "a.c:3:1: error: x", "  int y", "  ^" logs one error whose
                            // text is " x\n  int y\n  ^".
                            if (errors.Contains("^"))
                            {
                                if (eri.Type.Contains("error"))
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, eri.FileName, eri.Line, eri.Column, eri.Line, eri.Column, eri.Information);
                                    }
                                }
                                else if (eri.Type.Contains("warning"))
                                {
                                    // Warnings have their own cap of 50 in
                                    // Configuration.WarningCount.
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;
                                        Log.LogWarning(string.Empty, string.Empty, string.Empty, eri.FileName, eri.Line, eri.Column, eri.Line, eri.Column, eri.Information);
                                    }
                                }
                            }
                        }
                        
                    }
                    
                }
            }
            catch (System.Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Line and column are optional, and a missing one becomes 0; "main.c: In function 'f':"
        /// matches with no error or warning text, so GCCPrint does not log it.
        /// </summary>
        Regex gccerr=new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.[HhCcSs]):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>\s*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Parses GCC stderr lines one at a time with no state carried between lines, unlike
        /// LLVMPrint.
        /// </summary>
        public void GCCPrint(CProcess cp)
        {
            try
            {
                Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());

                
                // Only ErrorQ is parsed; OutputQ is left as it is.
                while (cp.ErrorQ.Count > 0)
                {
                    string errors = cp.ErrorQ.Dequeue();
                    Match matchex1 = gccerr.Match(errors);
                    if (matchex1.Success)
                    {
                        string _file = matchex1.Result("${file}");
                        // An empty line capture becomes 0; otherwise the spaces the group allows
                        // are trimmed before parsing.
                        int _line = matchex1.Result("${line}") == "" ? 0 : int.Parse(matchex1.Result("${line}").Trim());
                        int _col = matchex1.Result("${col}") == "" ? 0 : int.Parse(matchex1.Result("${col}").Trim());
                        string _err = matchex1.Result("${err}");
                        string _war = matchex1.Result("${war}");
                        string _message = matchex1.Result("${msg}");
                        ErrorInfo eri=new ErrorInfo(_err + _war, _file, _line, _col, _message, string.Empty);
                        // The ToLower check makes "Error:" and "error:" count the same way.
                        if (eri.Type.ToLower().Contains("error"))
                        {
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, eri.FileName, eri.Line, eri.Column, eri.Line, eri.Column, _message);
                            }
                        }
                        else if (eri.Type.ToLower().Contains("warning"))
                        {
                            if (Configuration.WarningCount < 50)
                            {
                                Configuration.WarningCount++;
                                Log.LogWarning(string.Empty, string.Empty, string.Empty, eri.FileName, eri.Line, eri.Column, eri.Line, eri.Column, _message);
                            }
                        }
                    }
                    else
                    {
                        // Any stderr line the regex cannot match is logged as a plain error
                        // without the cap or ErrorCount, and it still makes HasLoggedErrors true,
                        // so Execute fails.
                        Log.LogError(errors);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Utils.LogException(ex);
            }
        }



    }

}
