/*
 * Prepares an incremental build by checking that a startup file and the compiler exist. It then
 * runs the toolchain in dependency-listing mode over every assembler source and records which
 * object files need rebuilding. Execute builds each command line with the parameter helpers,
 * queues one asynchronous process per source and waits on the pool. Meanwhile OutputProc parses
 * each process's make-style output into the shared Configuration.dependence map, and Print turns
 * compiler diagnostics into MSBuild errors and warnings. Both callbacks lock the task instance
 * because processes finish concurrently. Finally Execute compares each object's timestamp with its
 * dependencies to fill Configuration.o_rebuild, and continueSwitch reports whether the build may
 * go on.
 */
namespace Compiler
{
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Task class for checking the startup file "_startup.S" and analysing source dependencies
    /// </summary>
    public class CppGenPre : Task
    {
        #region Properties
        /// <summary>
        /// Matches a path that starts with a drive letter C to Z and ends in .c, .h or .s in either
        /// case. The middle may hold slashes, backslashes, word characters, dots, hyphens and
        /// whitespace. A single match can therefore run across several space-separated paths, up to
        /// the last such extension it can reach.
        /// </summary>
        private Regex FileRegex = new Regex("[C-Zc-z]:[\\\\\\w\\.\\s\\-/]+\\.[cChHsS]", RegexOptions.Compiled);
        /// <summary>
        /// Splits a compiler diagnostic into the groups file, line, col, err, war and msg. For
        /// C:\p\a.S:12:5: error: bad, file is C:\p\a.S, line is 12, col is 5, err is " error:" and
        /// msg is " bad". Line and column are optional, so a diagnostic with only a file prefix
        /// still matches.
        /// </summary>
        private Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Comma-separated include directories for C sources. Relative entries are resolved against
        /// the project file's directory when parameters are built.
        /// </summary>
        [Required]
        public string UserCInclude { get; set; }
        /// <summary>
        /// Same list format as UserCInclude, used for assembler sources.
        /// </summary>
        public string UserSInclude { get; set; }
        /// <summary>
        /// The define and undefine properties are comma-separated lists. Each entry other than ""
        /// or " " is trimmed and appended after the flag name that Configuration.SearchOptions
        /// returns for its option key.
        /// </summary>
        public string GccCDefine { get; set; }
        public string GccCUndefine { get; set; }
        public string GccAsmDefine { get; set; }
        public string GccAsmUndefine { get; set; }
        /// <summary>
        /// Raw option text placed first on the command line. For C, containing -nostdinc also
        /// suppresses the system include directories.
        /// </summary>
        public string CExtraOption { get; set; }
        public string SExtraOption { get; set; }
        /// <summary>
        /// Read by the build after this task: it stays 1 while dependency analysis may proceed and
        /// becomes 0 after any failure.
        /// </summary>
        [Output]
        public int continueSwitch { get; set; }
        #endregion

        #region Main
        /// <summary>
        /// Execute precompile for c/c++
        /// </summary>
        public override bool Execute()
        {
            try
            {
                continueSwitch = 1; //Init task successful for continueOnError

                // Holds one process per assembler source. All of them are queued before the pool
                // is awaited as a whole.
                List<AsyncProcess> AsyncPool = new List<AsyncProcess>();
                string startupFile = "_startup.S";
                bool find = false;

                //Check startup
                Compiler.LogFile.LogMessage("检查启动文件");
                // The test is a case-insensitive substring match on the file name, so a name such
                // as my_startup.s also satisfies it.
                foreach (var item in Configuration.S_items)
                {
                    ITaskItem taskItem = item;
                    if (Path.GetFileName(taskItem.GetMetadata("FullPath")).ToLower().Contains(startupFile.ToLower()))
                    {
                        find = true;
                        break;
                    }
                }
                // An empty S_items list also fails here. Every false return in Execute first sets
                // continueSwitch to 0 and calls Util.EndCompiling.
                if (Enumerable.Count(Configuration.S_items) == 0 || !find)
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, startupFile + " " + Message.DONOTEXIST);
                    }
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                //Check Toolchain
                Compiler.LogFile.LogMessage("检查工具链");
                // The toolchain check uses the GPP path, and a missing file fails the task before
                // any process is started.
                if (!File.Exists(Configuration.GPP))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Configuration.CC + " " + Message.DONOTEXIST);
                    }
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                // dependence is shared Configuration state filled by OutputProc. Clearing it first
                // keeps entries from an earlier run out of this analysis.
                Configuration.dependence.Clear();
                Compiler.LogFile.LogMessage("读取C编译参数");
                Configuration.ReadOption("C++ Compiler");

                #region 分析C依赖文件
                List<ITaskItem> tmp_Citem = new List<ITaskItem>();
                string hex_file = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".hex";
                foreach (var item in Configuration.c_items)
                {
                    ITaskItem taskItem = item;
                    FileInfo info_hex = new FileInfo(hex_file);
                    if (info_hex.LastWriteTime < DateTime.Parse(taskItem.GetMetadata("ModifiedTime")))
                    {
                    }
                }
                #endregion
                Compiler.LogFile.LogMessage("读取汇编参数");
                Configuration.ReadOption("Assembler");
                #region 分析S依赖
                foreach (var item in Configuration.S_items)
                {
                    ITaskItem taskItem = item;
                    LogFile.LogMessage(string.Format("分析S依赖，文件：{0}", taskItem.GetMetadata("FullPath")));

                    // The GCC toolchain runs Configuration.CC from gcc_bin, and any other
                    // toolchain type runs llvm_CC from llvm_bin. RV32 targets use
                    // GetRV32SParameters for their architecture and ABI flags. Every process gets
                    // OutputProc for its standard output and Print for its diagnostics.
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if (Configuration.IsRV32())
                        {
                            ProcessInfo pi = new ProcessInfo(Configuration.CC, GetRV32SParameters(taskItem), Configuration.gcc_bin, OutputProc, null, Print);
                            AsyncProcess ap = new AsyncProcess(pi);
                            ap.Log = this.Log;
                            AsyncPool.Add(ap);
                        }
                        else
                        {
                            ProcessInfo pi = new ProcessInfo(Configuration.CC, GetSParameters(taskItem), Configuration.gcc_bin, OutputProc, null, Print);
                            AsyncProcess ap = new AsyncProcess(pi);
                            ap.Log = this.Log;
                            AsyncPool.Add(ap);
                        }
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                        {
                            ProcessInfo pi = new ProcessInfo(Configuration.llvm_CC, GetRV32SParameters(taskItem), Configuration.llvm_bin, OutputProc, null, Print);
                            AsyncProcess ap = new AsyncProcess(pi);
                            ap.Log = this.Log;
                            AsyncPool.Add(ap);
                        }
                        else
                        {
                            ProcessInfo pi = new ProcessInfo(Configuration.llvm_CC, GetSParameters(taskItem), Configuration.llvm_bin, OutputProc, null, Print);
                            AsyncProcess ap = new AsyncProcess(pi);
                            ap.Log = this.Log;
                            AsyncPool.Add(ap);
                        }
                    }
                }
                // Called before the comparison below, which reads the dependence entries the
                // processes produce. Any error that Print has logged by then stops the task.
                Utils.WaitAsyncPoolComplete(AsyncPool, this);
                if (this.Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                #endregion

                #region 比对依赖文件和限制文件的依赖关系
                Compiler.LogFile.LogMessage("依赖结果检查");
                // o_rebuild is refilled from scratch. An object is listed when its file is missing
                // from OutputPath, or when any dependency was written after it; a.o is listed if
                // a.S was saved after a.o was produced.
                Configuration.o_rebuild.Clear();
                foreach (var obj in Configuration.dependence.Keys)
                {
                    // Keys are make rule targets such as _startup.o, so the object is looked up
                    // relative to OutputPath.
                    string objFile = Configuration.OutputPath + "\\" + obj;
                    FileInfo objinfotest = new FileInfo(objFile);
                    if (!File.Exists(objFile))
                    {
                        Configuration.o_rebuild.Add(obj);
                        continue;
                    }
                    else
                    {
                        foreach (string line in Configuration.dependence[obj])
                        {
                            string[] refer_file = GetIsolateFile(line);
                            foreach (var refer in refer_file)
                            {
                                FileInfo info = new FileInfo(refer);
                                // A missing dependency is reported but does not stop the loop.
                                // FileInfo gives a nonexistent file the earliest possible write
                                // time, so a missing file never marks the object stale by itself.
                                if (!info.Exists)
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, refer + " " + Message.DONOTEXIST);
                                    }
                                }
                                if (objinfotest.LastWriteTime < info.LastWriteTime)
                                {
                                    Configuration.o_rebuild.Add(obj);
                                    // Leaves only the path loop for this line, so later lines of
                                    // the same object are still examined.
                                    break;
                                }
                            }
                        }
                        continue;
                    }
                }
                #endregion
                Compiler.LogFile.LogMessage("依赖分析完成");
                // Missing-dependency errors logged during the comparison do not change
                // continueSwitch, so they do not by themselves make this method return false.
                if (continueSwitch == 0)
                {
                    Util.EndCompiling();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is handed to Configuration.ExceptionShoot and ends the build the
                // same way as the checked failures.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Collects the drive-letter paths in one dependency line. After each match, the matched
        /// length is cut from the front of the text and the search repeats until nothing matches.
        /// For C:\src\a.S the result is that single path, and a line with no drive-letter path
        /// gives an empty array.
        /// </summary>
        private string[] GetIsolateFile(string line)
        {
            string[] result = new string[0];
            string targetLine = line;
            Match fm = FileRegex.Match(targetLine);
            while (fm.Success && fm.Value.Trim() != "")
            {
                result = result.Concat(new string[] { fm.Value }).ToArray();
                targetLine = targetLine.Remove(0, fm.Value.Length);
                fm = FileRegex.Match(targetLine);
            }
            return result;
        }

        /// <summary>
        /// Build the dependency scan parameters for a C source file
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private string GetCParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string parameters = "";

            #region -options
            // Extra options are placed ahead of all generated flags.
            if (CExtraOption != null)
                parameters += CExtraOption + " ";
            #endregion
            LogFile.LogMessage("ExtraOption完成");

            #region -D
            if (GccCDefine != null)
            {
                // Each kept entry becomes " -" plus the flag name plus the trimmed value. A list
                // "A=1, B" therefore yields two flags, carrying A=1 and B.
                string[] defines = GccCDefine.Split(',');
                foreach (var define in defines)
                {
                    if (define != "" && define != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + define.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("Define完成");

            #region -U
            if (GccCUndefine != null)
            {
                string[] undefines = GccCUndefine.Split(',');
                foreach (var undefine in undefines)
                {
                    if (undefine != "" && undefine != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + undefine.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("Undefine完成");

            #region -I
            if (UserCInclude != null)
            {
                foreach (var premacro in UserCInclude.Split(','))
                {
                    if (premacro != " " && premacro != "")
                    {
                        string refitem = premacro;
                        // Trailing backslashes are stripped so that they cannot escape the closing
                        // quote. An entry without ':' is treated as relative and joined to the
                        // project file's directory. For example, inc\ with project D:\proj\p.x
                        // becomes "D:\proj\inc".
                        while (refitem[refitem.Length - 1] == '\\')
                        {
                            refitem = refitem.Substring(0, refitem.Length - 1);
                        }
                        if (!refitem.Contains(":"))
                            refitem = Path.GetDirectoryName(Configuration.project_path) + "\\" + refitem.Trim();
                        parameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + refitem.Trim() + "\" ";
                    }
                }
            }

            #endregion
            LogFile.LogMessage("UserCInclude完成");

            #region default include
            //system include folder
            if (CExtraOption == null || (!CExtraOption.Contains("-nostdinc")))
            {
                foreach (string dir in Configuration.llvm_sys_include)
                {
                    parameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + dir.Trim() + "\"";
                }
            }
            #endregion
            LogFile.LogMessage("System Include to User Include完成");

            #region c system folder
            //system include folder
            if (CExtraOption == null || (!CExtraOption.Contains("-nostdinc")))
            {
                foreach (string dir in Configuration.llvm_sys_include)
                {
                    parameters += " -isystem" + "\"" + dir + "\" ";
                }
            }
            #endregion
            LogFile.LogMessage("System Include完成");

            // -M asks for a make-style dependency rule for the source instead of an object file.
            parameters += "-M " + "\"" + item.GetMetadata("FullPath") + "\" ";

            return parameters;
        }


        /// <summary>
        /// Build the dependency scan parameters for a C source file on RV32
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private string GetRV32CParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string parameters = "";

            #region -options
            if (CExtraOption != null)
                parameters += CExtraOption + " ";
            #endregion
            LogFile.LogMessage("ExtraOption完成");

            #region -D
            if (GccCDefine != null)
            {
                string[] defines = GccCDefine.Split(',');
                foreach (var define in defines)
                {
                    if (define != "" && define != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCCDefine").paraname + define.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("Define完成");

            #region -U
            if (GccCUndefine != null)
            {
                string[] undefines = GccCUndefine.Split(',');
                foreach (var undefine in undefines)
                {
                    if (undefine != "" && undefine != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + undefine.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("Undefine完成");

            #region -I
            if (UserCInclude != null)
            {
                foreach (var premacro in UserCInclude.Split(','))
                {
                    if (premacro != " " && premacro != "")
                    {
                        string refitem = premacro;
                        while (refitem[refitem.Length - 1] == '\\')
                        {
                            refitem = refitem.Substring(0, refitem.Length - 1);
                        }
                        if (!refitem.Contains(":"))
                            refitem = Path.GetDirectoryName(Configuration.project_path) + "\\" + refitem.Trim();
                        parameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + refitem.Trim() + "\" ";
                    }
                }
            }

            #endregion
            LogFile.LogMessage("UserCInclude完成");

            #region default include
            //system include folder
            if (CExtraOption == null || (!CExtraOption.Contains("-nostdinc")))
            {
                foreach (string dir in Configuration.llvm_sys_include)
                {
                    parameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + dir.Trim() + "\"";
                }
            }
            #endregion
            LogFile.LogMessage("System Include to User Include完成");

            #region c system folder
            //system include folder
            if (CExtraOption == null || (!CExtraOption.Contains("-nostdinc")))
            {
                foreach (string dir in Configuration.llvm_sys_include)
                {
                    parameters += " -isystem" + "\"" + dir + "\" ";
                }
            }
            #endregion
            LogFile.LogMessage("System Include完成");

            // -march is the configured processor, and -mabi comes from Util.GetRV32mabi for that
            // processor.
            parameters += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));

            // -MM leaves system headers out of the rule, and -MG lists headers that do not exist
            // yet as dependencies instead of failing.
            parameters += " -MM -MG -P -w -O0 -g3 -Wall -c -mcmodel=medany -std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf  ";
            parameters += " \"" + item.GetMetadata("FullPath") + "\" ";

            return parameters;
        }

        /// <summary>
        /// Builds the assembler dependency command from the extra options, the assembler define and
        /// undefine lists, the user include directories and then -M on the source. Include flags
        /// reuse the C include flag name from SearchOptions.
        /// </summary>
        private string GetSParameters(ITaskItem item)
        {
            string parameters = "";

            LogFile.LogMessage("生成编译参数");
            #region -options
            if (SExtraOption != null)
                parameters += SExtraOption + " ";
            #endregion
            LogFile.LogMessage("SExtraOption完成");

            #region -D
            if (GccAsmDefine != null)
            {
                string[] defines = GccAsmDefine.Split(',');
                foreach (var define in defines)
                {
                    if (define != "" && define != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + define.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("GccAsmDefine完成");

            #region -U
            if (GccAsmUndefine != null)
            {
                string[] undefines = GccAsmUndefine.Split(',');
                foreach (var undefine in undefines)
                {
                    if (undefine != "" && undefine != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + undefine.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("GccAsmUndefine完成");

            #region -I
            if (UserSInclude != null)
            {
                string[] premacros = UserSInclude.Split(',');
                foreach (var premacro in premacros)
                {
                    if (premacro != " " && premacro != "")
                    {
                        string refitem = premacro;
                        // Uses the same trailing-backslash and relative-path handling as the C
                        // include list.
                        while (refitem[refitem.Length - 1] == '\\')
                        {
                            refitem = refitem.Substring(0, refitem.Length - 1);
                        }
                        if (!refitem.Contains(":"))
                            refitem = Path.GetDirectoryName(Configuration.project_path) + "\\" + refitem.Trim();
                        parameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + refitem.Trim() + "\" ";
                    }
                }
            }

            #endregion
            LogFile.LogMessage("UserSInclude完成");

            // The source path's extension is changed to .S, so a.s becomes a.S. GCC-style drivers
            // preprocess .S files before assembling, and on a case-insensitive file system the
            // name still refers to the same file.
            parameters += " -M " + "\"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ";
            return parameters;
        }

        /// <summary>
        /// RV32 variant of GetSParameters that is identical through the include list. It then adds
        /// -march and -mabi, the depend-only flags -MM -MG, and DWARF2 debug info passed to the
        /// assembler through -Wa.
        /// </summary>
        private string GetRV32SParameters(ITaskItem item)
        {
            string parameters = "";

            LogFile.LogMessage("生成编译参数");
            #region -options
            if (SExtraOption != null)
                parameters += SExtraOption + " ";
            #endregion
            LogFile.LogMessage("SExtraOption完成");

            #region -D
            if (GccAsmDefine != null)
            {
                string[] defines = GccAsmDefine.Split(',');
                foreach (var define in defines)
                {
                    if (define != "" && define != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + define.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("GccAsmDefine完成");

            #region -U
            if (GccAsmUndefine != null)
            {
                string[] undefines = GccAsmUndefine.Split(',');
                foreach (var undefine in undefines)
                {
                    if (undefine != "" && undefine != " ")
                        parameters += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + undefine.Trim() + " ";
                }
            }
            #endregion
            LogFile.LogMessage("GccAsmUndefine完成");

            #region -I
            if (UserSInclude != null)
            {
                string[] premacros = UserSInclude.Split(',');
                foreach (var premacro in premacros)
                {
                    if (premacro != " " && premacro != "")
                    {
                        string refitem = premacro;
                        while (refitem[refitem.Length - 1] == '\\')
                        {
                            refitem = refitem.Substring(0, refitem.Length - 1);
                        }
                        if (!refitem.Contains(":"))
                            refitem = Path.GetDirectoryName(Configuration.project_path) + "\\" + refitem.Trim();
                        parameters += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + refitem.Trim() + "\" ";
                    }
                }
            }

            #endregion
            LogFile.LogMessage("UserSInclude完成");

            parameters += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            parameters += " -MM -MG -P -w -c -Wa,--gdwarf2  ";
            parameters += " \"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ";
            return parameters;
        }
        #endregion
        #region Process's external event
        /// <summary>
        /// Reads one dependency process's standard output as UTF-8 make rules, such as a.o:
        /// C:\src\a.S \ followed by continuation lines. Every raw line is also queued on OutputQ
        /// before it is parsed.
        /// </summary>
        public void OutputProc(object stateInfo)
        {
            try
            {
                // The lock serializes callbacks from concurrently running processes, because all
                // of them write into the shared Configuration.dependence map.
                lock (this)
                {
                    CProcess single_proc = (CProcess)stateInfo;
                    if (single_proc != null)
                    {
                        StreamReader r = new StreamReader(single_proc.iProcess.StandardOutput.BaseStream, System.Text.Encoding.UTF8);
                        string line = r.ReadLine();
                        string objKey = "";
                        while (line != null)
                        {
                            single_proc.OutputQ.Enqueue(line);

                            // A line containing ".o" starts a rule. The text before the first ':'
                            // becomes the key, and the rest is kept as the first dependency text.
                            // For a.o: C:\src\a.S \ the key is a.o and the remainder is C:\src\a.S
                            // \.
                            if (line.Contains(".o"))
                            {
                                objKey = line.Substring(0, line.IndexOf(':'));
                                line = line.Substring(line.IndexOf(':') + 1).Trim();
                            }

                            if (objKey != "")
                            {
                                if (!Configuration.dependence.ContainsKey(objKey))
                                    Configuration.dependence.Add(objKey, new List<string>());

                                // Make escapes spaces in paths as backslash-space, so those are
                                // restored, and the trailing backslash continuation mark is
                                // dropped. C:\src\a.S \ thus becomes C:\src\a.S, and empty or
                                // repeated entries are not stored.
                                string analyize_line = line.Replace(@"\ ", " ");
                                if (analyize_line[analyize_line.Length - 1] == '\\')
                                    analyize_line = analyize_line.Substring(0, analyize_line.Length - 1).Trim();
                                if (analyize_line != "" && !Configuration.dependence[objKey].Contains(analyize_line))
                                    Configuration.dependence[objKey].Add(analyize_line);
                            }

                            line = r.ReadLine();
                        }
                        r.Close();
                    }
                    else
                    {
                        Utils.LogError(-1073741823);
                    }

                    // Flags that this process's standard output has been read to its end.
                    single_proc.OutputFinished = true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }
        /// <summary>
        /// Logs the process's collected output, then drains ErrorQ. A line matching gccerr becomes
        /// an MSBuild error when its err and war text contains "error", or a warning when it
        /// contains "warning". Other lines are dropped, and errors and warnings are each capped at
        /// 50 through the shared counters.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.ErrorQ.Count > 0)
                    {
                        string line = cp.ErrorQ.Dequeue();
                        Match m = gccerr.Match(line);
                        if (m.Success)
                        {
                            string errfile = m.Result("${file}");
                            // A missing line or column group becomes 0. The captured digits may
                            // carry spaces, hence the Trim before parsing.
                            int lineno = m.Result("${line}") == "" ? 0 : int.Parse(m.Result("${line}").Trim());
                            int column = m.Result("${col}") == "" ? 0 : int.Parse(m.Result("${col}").Trim());
                            string errtext = m.Result("${err}");
                            string warntext = m.Result("${war}");
                            string msgtext = m.Result("${msg}");

                            ErrorInfo err = new ErrorInfo(errtext + warntext, errfile, lineno, column, msgtext, string.Empty);
                            if (err.Type.ToLower().Contains("error"))
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Log.LogError(string.Empty, string.Empty, string.Empty, err.FileName, err.Line, err.Column, err.Line, err.Column, msgtext);
                                }
                            }
                            else if (err.Type.ToLower().Contains("warning"))
                            {
                                if (Configuration.WarningCount < 50)
                                {
                                    Configuration.WarningCount++;
                                    Log.LogWarning(string.Empty, string.Empty, string.Empty, err.FileName, err.Line, err.Column, err.Line, err.Column, msgtext);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }
        #endregion
    }
}
