/*
 * Implements an MSBuild task that works out which object files must be rebuilt before compiling a
 * C/assembly project. Execute checks for the startup file and the compiler, then builds one
 * dependency-listing command line per C and assembly source. It runs them through
 * Utils.WaitAsyncPoolComplete. OutputProc parses each process's make-style output into
 * Configuration.dependence (object name to dependency lines), and Print turns stderr lines into
 * MSBuild errors and warnings. Execute then compares file timestamps to fill
 * Configuration.o_rebuild and reports through continueSwitch whether the build may go on.
 * Configuration.dependence must be cleared before any process starts, because every process adds
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
namespace Compiler
{
    /// <summary>
    /// MSBuild sets the public properties from the project before calling Execute; every
    /// command-line builder below reads them when it runs.
    /// </summary>
    public class GccGenPre : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// The include, define and undefine fields hold comma-separated lists; entries that are
        /// empty or a single space are skipped when command lines are built.
        /// </summary>
        private string userCInclude;
        private string userSInclude;
        private string gccCDefine;
        private string gccCUndefine;
        private string gccAsmDefine;
        private string gccAsmUndefine;
        private string cExtraOption;
        private string sExtraOption;
        /// <summary>
        /// Set to 1 at the start of each Execute and to 0 when the build must stop; callers read it
        /// through the continueSwitch output.
        /// </summary>
        private int continueSwitchValue;

        /// <summary>
        /// MSBuild fails the task before Execute if the project does not set this; the other inputs
        /// may stay null, and every builder checks for null before splitting.
        /// </summary>
        [Required]
        public string UserCInclude
        {
            get
            {
                return userCInclude;
            }
            set
            {
                userCInclude = value;
            }
        }
        public string UserSInclude
        {
            get
            {
                return userSInclude;
            }
            set
            {
                userSInclude = value;
            }
        }
        public string GccCDefine
        {
            get
            {
                return gccCDefine;
            }
            set
            {
                gccCDefine = value;
            }
        }
        public string GccCUndefine
        {
            get
            {
                return gccCUndefine;
            }
            set
            {
                gccCUndefine = value;
            }
        }
        public string GccAsmDefine
        {
            get
            {
                return gccAsmDefine;
            }
            set
            {
                gccAsmDefine = value;
            }
        }
        public string GccAsmUndefine
        {
            get
            {
                return gccAsmUndefine;
            }
            set
            {
                gccAsmUndefine = value;
            }
        }
        public string CExtraOption
        {
            get
            {
                return cExtraOption;
            }
            set
            {
                cExtraOption = value;
            }
        }
        public string SExtraOption
        {
            get
            {
                return sExtraOption;
            }
            set
            {
                sExtraOption = value;
            }
        }
        /// <summary>
        /// Read back by the calling project after Execute: 1 means the build may go on, 0 means it
        /// stopped.
        /// </summary>
        [Output]
        public int continueSwitch
        {
            get
            {
                return continueSwitchValue;
            }
            set
            {
                continueSwitchValue = value;
            }
        }

        /// <summary>
        /// Returns true only when the dependency scan finished with continueSwitch still 1. Every
        /// failure path sets continueSwitch to 0 and calls Util.EndCompiling before returning
        /// false, and the catch block does the same for any exception.
        /// </summary>
        public override bool Execute()
        {
            // 预处理C的依赖关系
            try
            {
                // Reset first so a 0 left by an earlier run does not stop this one.
                continueSwitch = 1;
                //如果是C类型工程，就直接返回
                if (Configuration.ProjectType == "CPP")
                {
                    // The whole dependency scan is skipped for CPP projects, and o_rebuild and
                    // dependence are left as they are.
                    return true;
                }

                List<AsyncProcess> aps = new List<AsyncProcess>();
                // Matched case-insensitively as a substring of each assembly file's name, so
                // "my_startup.s" also counts as the startup file.
                string startFileName = "_startup.S";
                if (Configuration.ProjectType == "HR32Bit")
                {
                    // 检查启动文件是否存在
                    bool start = false;
                    LogFile.LogMessage("检查启动文件");
                    foreach (ITaskItem item in Configuration.S_items)
                    {
                        if (Path.GetFileName(item.GetMetadata("FullPath")).ToLower().Contains(startFileName.ToLower()))
                        {
                            start = true;
                            break;
                        }
                    }
                    // Each error report increments Configuration.ErrorCount, and once it reaches
                    // 50 no more are logged, though the task still stops.
                    if (Configuration.S_items.Count() == 0 || !start)
                    {
                        if (Configuration.ErrorCount<50)
                        {
                            Configuration.ErrorCount++;
                            Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, startFileName + " " + Message.DONOTEXIST);
                        }                        
                        continueSwitch = 0;
                        Util.EndCompiling();
                        return false;
                    }
                }

                // 预处理C的依赖关系
                LogFile.LogMessage("检查工具链");
                // Only Configuration.CC is checked, even when the LLVM toolchain is selected
                // below.
                if (!File.Exists(Configuration.CC))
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

                // Must be emptied before the processes start, because OutputProc only adds to it
                // and would otherwise merge this run with the previous one.
                Configuration.dependence.Clear();
                LogFile.LogMessage("读取C编译参数");
                // Loads the "C Compiler" option set, which Configuration.SearchOptions presumably
                // reads when the C builders look up option names; the assembler set is loaded only
                // after every C command line has been built.
                Configuration.ReadOption("C Compiler");
                foreach (ITaskItem item in Configuration.c_items)
                {
                    LogFile.LogMessage(string.Format("分析C依赖，文件：{0}", item.GetMetadata("FullPath")));
                    ProcessInfo pi = null;
                    
                    // Any toolchain other than TC_GCC uses the LLVM compiler and bin directory;
                    // RV32 targets get the builder that adds -march/-mabi and -MM.
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if(Configuration.IsRV32())
                            pi = new ProcessInfo(Configuration.CC, GetRV32CParameters(item), Configuration.gcc_bin, (MessageProc)OutputProc, null, (MessagePrint)Print);
                        else
                            pi = new ProcessInfo(Configuration.CC, GetCParameters(item), Configuration.gcc_bin, (MessageProc)OutputProc, null, (MessagePrint)Print);
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                            pi = new ProcessInfo(Configuration.llvm_CC, GetRV32CParameters(item), Configuration.llvm_bin, (MessageProc) OutputProc, null, (MessagePrint) Print);
                        else
                            pi = new ProcessInfo(Configuration.llvm_CC, GetCParameters(item), Configuration.llvm_bin, (MessageProc)OutputProc, null, (MessagePrint)Print);
                    }

                    // Processes are only created here; none start until WaitAsyncPoolComplete.
                    AsyncProcess ap = new AsyncProcess(pi);
                    ap.Log = this.Log;
                    aps.Add(ap);
                }
                LogFile.LogMessage("读取汇编参数");
                // Reloads the option table for assembler names such as GCCASMDefine before the
                // assembly command lines are built.
                Configuration.ReadOption("Assembler");
                foreach (ITaskItem item in Configuration.S_items)
                {
                    LogFile.LogMessage(string.Format("分析S依赖，文件：{0}", item.GetMetadata("FullPath")));
                    ProcessInfo pi = null;
                    if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC)
                    {
                        if (Configuration.IsRV32())
                            pi = new ProcessInfo(Configuration.CC, GetRV32SParameters(item), Configuration.gcc_bin, (MessageProc)OutputProc, null, (MessagePrint)Print);
                        else
                            pi = new ProcessInfo(Configuration.CC, GetSParameters(item), Configuration.gcc_bin, (MessageProc)OutputProc, null, (MessagePrint)Print);
                    }
                    else
                    {
                        if (Configuration.IsRV32())
                            pi = new ProcessInfo(Configuration.llvm_CC, GetRV32SParameters(item), Configuration.llvm_bin, (MessageProc) OutputProc, null, (MessagePrint) Print);
                        else
                            pi = new ProcessInfo(Configuration.llvm_CC, GetSParameters(item), Configuration.llvm_bin, (MessageProc)OutputProc, null, (MessagePrint)Print);
                    }
                    AsyncProcess ap = new AsyncProcess(pi);
                    ap.Log = this.Log;
                    aps.Add(ap);
                }

                // Starts at most five processes at a time and blocks until the pool is empty or a
                // start fails; exit-code failures are written to this task's Log.
                Utils.WaitAsyncPoolComplete(aps,this);

                // Any error logged so far, including compiler errors passed on by Print, stops the
                // build before timestamps are compared.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }

                LogFile.LogMessage("依赖结果检查");
                // 时间依赖分析
                // 需要重新编译的链表
                Configuration.o_rebuild.Clear();
                // Keys are object names as the compiler printed them, such as "main.o", and each
                // value holds the dependency lines that follow that name.
                foreach (string item in Configuration.dependence.Keys)
                {
                    // The object is looked up directly under OutputPath, so a key of "main.o" with
                    // OutputPath "D:\out" checks "D:\out\main.o".
                    string oPath = Configuration.OutputPath + "\\" + item;
                    FileInfo oFile = new FileInfo(oPath);
                    // A missing object file always needs a rebuild, whatever its sources'
                    // timestamps are.
                    if (!File.Exists(oPath))
                    {
                        Configuration.o_rebuild.Add(item);
                    }
                    else
                    {
                        foreach (string dependFile in Configuration.dependence[item])
                        {
                            // One stored line can name several headers, so it is split into single
                            // paths before any timestamp is compared.
                            string[] files = GetIsolateFile(dependFile);
                            foreach (string newFile in files)
                            {
                                FileInfo nFile = new FileInfo(newFile);
                                // A missing dependency is reported as an error, but nothing in
                                // this method clears continueSwitch for it.
                                if (!nFile.Exists)
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, newFile + " " + Message.DONOTEXIST);
                                    }                                    
                                }
                                // An object older than any one of its dependencies is queued for a
                                // rebuild.
                                if (oFile.LastWriteTime < nFile.LastWriteTime)
                                {
                                    Configuration.o_rebuild.Add(item);
                                    // Leaves only the loop over the paths of this line; the
                                    // remaining lines for the same object are still checked.
                                    break;
                                }
                            }
                        }
                    }
                }
                LogFile.LogMessage("依赖分析完成");
                // Nothing between the pool wait and here sets continueSwitch to 0 within this
                // method.
                if (continueSwitch == 0)
                {
                    Util.EndCompiling();
                    return false;
                }
                else
                {                    
                    return true;
                }
                
            }
            catch (Exception e)
            {
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }
        }

        /// <summary>
        /// Matches an absolute Windows path, drive letters C to Z only, or an absolute path of this
        /// host without spaces, that ends in a .c, .h or .s extension. Relative paths and paths on
        /// drives A or B are not picked up.
        /// </summary>
        private Regex FileRegex = new Regex(@"[C-Zc-z]:[\\\w\.\s\-/]+\.[cChHsS]|/[\w\.\-/]+\.[cChHsS]", System.Text.RegularExpressions.RegexOptions.Compiled);
        // 资源占用比较大，不建议经常while(1)每次循环
        private string[] GetIsolateFile(string line)
        {
            // Returns an empty array when the line holds no path that FileRegex matches.
            string[] results = new string[] { };
            string formatline = line;
            // The extension check does not need the path to end there, so "C:\x\a.cpp" yields
            // "C:\x\a.c".
            Match result = FileRegex.Match(formatline);
            // Each match is appended in order. For "C:\a\b.h C:\a\c.h" the first match is
            // "C:\a\b.h", because ':' stops the character class, and the second pass finds
            // "C:\a\c.h".
            while (result.Success && result.Value.Trim() != "")
            {
                results = results.Concat(new string[] { result.Value }).ToArray();
                // Cuts as many leading characters as the match was long, then searches the
                // shortened line again.
                formatline = formatline.Remove(0, result.Value.Length);
                result = FileRegex.Match(formatline);
            }
            return results;
        }

        /// <summary>
        /// Builds the non-RV32 C dependency command in this order: extra options, -D-style defines,
        /// undefines, user includes, system includes twice, then -M and the source path. -M makes
        /// the compiler print a make rule listing every header, system headers included, instead of
        /// compiling.
        /// </summary>
        private string GetCParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string parameter = "";
            // Extra options go first, so the -nostdinc test further down looks at exactly what was
            // passed here.
            if (CExtraOption != null) parameter += CExtraOption + " ";
            LogFile.LogMessage("ExtraOption完成");
            if (GccCDefine != null)
            {
                // Each define is trimmed and appended to the option name from the GCCCDefine
                // entry; for example, "A=1, B" gives two options for "A=1" and "B".
                string[] defs = GccCDefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCCDefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("Define完成");
            if (GccCUndefine != null)
            {
                string[] defs = GccCUndefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("Undefine完成");
            if (UserCInclude != null)
            {
                foreach (string includepath in UserCInclude.Split(','))
                {
                    if (includepath != " " && includepath != "")
                    {
                        string path = includepath;
                        // Trailing backslashes are removed so that the quoted path does not end in
                        // \" and escape its closing quote.
                        while (path[path.Length-1] == '\\')
                        {
                            path = path.Substring(0, path.Length - 1);
                        }
                        // A path without a drive colon is treated as relative to the project
                        // file's folder; with the project at "D:\proj\p.prj", "inc\" becomes
                        // "D:\proj\inc".
                        if (!path.Contains(":")) path = Path.GetDirectoryName(Configuration.project_path) + "\\" + path.Trim();
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + path.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            // Unless -nostdinc was given, each llvm_sys_include folder is added once as an
            // ordinary include path here.
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string path in Configuration.llvm_sys_include)
                {
                    parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + path.Trim() + "\"";
                }
            }
            LogFile.LogMessage("System Include to User Include完成");
            // The same folders are added again as -isystem paths, so they are also searched as
            // system headers.
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string path in Configuration.llvm_sys_include)
                {
                    parameter += " -isystem\"" + path + "\" ";
                }
            }
            LogFile.LogMessage("System Include完成");
            // The source path is quoted so that folders with spaces stay a single argument.
            parameter += "-M \"" + item.GetMetadata("FullPath") + "\" ";
            return parameter;
        }

        /// <summary>
        /// Same as GetCParameters, but it adds the RISC-V architecture and ABI and uses -MM -MG.
        /// These list only non-system headers and accept headers that do not exist yet, so a
        /// missing generated header does not stop the scan.
        /// </summary>
        private string GetRV32CParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string parameter = "";
            if (CExtraOption != null) parameter += CExtraOption + " ";
            LogFile.LogMessage("ExtraOption完成");
            if (GccCDefine != null)
            {
                string[] defs = GccCDefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCCDefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("Define完成");
            if (GccCUndefine != null)
            {
                string[] defs = GccCUndefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCCUndefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("Undefine完成");
            if (UserCInclude != null)
            {
                foreach (string includepath in UserCInclude.Split(','))
                {
                    if (includepath != " " && includepath != "")
                    {
                        string path = includepath;
                        while (path[path.Length - 1] == '\\')
                        {
                            path = path.Substring(0, path.Length - 1);
                        }
                        if (!path.Contains(":")) path = Path.GetDirectoryName(Configuration.project_path) + "\\" + path.Trim();
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + path.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserCInclude完成");
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string path in Configuration.llvm_sys_include)
                {
                    parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + path.Trim() + "\"";
                }
            }
            LogFile.LogMessage("System Include to User Include完成");
            if (CExtraOption == null || !CExtraOption.Contains("-nostdinc"))
            {
                foreach (string path in Configuration.llvm_sys_include)
                {
                    parameter += " -isystem\"" + path + "\" ";
                }
            }
            LogFile.LogMessage("System Include完成");
            // The ABI is derived from the processor name by Util.GetRV32mabi, so both flags always
            // match the configured processor.
            parameter += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            // -P, -c and the optimisation and code-model flags are passed together with the -MM
            // dependency request.
            parameter += " -MM -MG -P -w -O0 -g3 -Wall -c -mcmodel=medany -std=gnu99 -static -ffast-math -fno-common -fno-builtin-printf  ";
            parameter += " \"" + item.GetMetadata("FullPath") + "\" ";
            return parameter;
        }

        /// <summary>
        /// Builds the non-RV32 assembly dependency command. It uses the assembler define and
        /// undefine option names but the C include option name, and adds no system include folders.
        /// </summary>
        private string GetSParameters(ITaskItem item)
        {
            string parameter = "";
            LogFile.LogMessage("生成编译参数");
            if (SExtraOption != null) parameter += SExtraOption + " ";
            LogFile.LogMessage("SExtraOption完成");
            if (GccAsmDefine != null)
            {
                string[] defs = GccAsmDefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            if (GccAsmUndefine != null)
            {
                string[] defs = GccAsmUndefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");
            if (UserSInclude != null)
            {
                foreach (string includepath in UserSInclude.Split(','))
                {
                    if (includepath != " " && includepath != "")
                    {
                        string path = includepath;
                        while (path[path.Length - 1] == '\\')
                        {
                            path = path.Substring(0, path.Length - 1);
                        }
                        if (!path.Contains(":")) path = Path.GetDirectoryName(Configuration.project_path) + "\\" + path.Trim();
                        // Assembly include paths get the same backslash trimming and
                        // project-relative expansion as C include paths.
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + path.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            // The extension is rewritten to uppercase ".S", the form gcc runs through the C
            // preprocessor, so that #include lines in assembly are followed.
            parameter += " -M \"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ";
            return parameter;
        }

        /// <summary>
        /// RV32 version of GetSParameters, adding -march/-mabi, -MM -MG and DWARF2 debug info for
        /// the assembler.
        /// </summary>
        private string GetRV32SParameters(ITaskItem item)
        {
            string parameter = "";
            LogFile.LogMessage("生成编译参数");
            if (SExtraOption != null) parameter += SExtraOption + " ";
            LogFile.LogMessage("SExtraOption完成");
            if (GccAsmDefine != null)
            {
                string[] defs = GccAsmDefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCASMDefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("GccAsmDefine完成");
            if (GccAsmUndefine != null)
            {
                string[] defs = GccAsmUndefine.Split(',');
                foreach (string s in defs)
                {
                    if (s != "" && s != " ")
                        parameter += " -" + Configuration.SearchOptions("GCCASMUndefine").paraname + s.Trim() + " ";
                }
            }
            LogFile.LogMessage("GccAsmUndefine完成");
            if (UserSInclude != null)
            {
                foreach (string includepath in UserSInclude.Split(','))
                {
                    if (includepath != " " && includepath != "")
                    {
                        string path = includepath;
                        while (path[path.Length - 1] == '\\')
                        {
                            path = path.Substring(0, path.Length - 1);
                        }
                        if (!path.Contains(":")) path = Path.GetDirectoryName(Configuration.project_path) + "\\" + path.Trim();
                        parameter += " -" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + path.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserSInclude完成");
            parameter += string.Format(" -march={0} -mabi={1} ", Configuration.processor, Util.GetRV32mabi(Configuration.processor));
            // -MG lets a missing included file be listed instead of failing the assembly scan.
            parameter += " -MM -MG -P -w -c -Wa,--gdwarf2  ";
            // The rewritten ".S" path is passed, as in GetSParameters.
            parameter += " \"" + Path.ChangeExtension(item.GetMetadata("FullPath"), ".S") + "\" ";
            return parameter;
        }

        // 获取输出流
        public void OutputProc(Object stateInfo)
        {
            try
            {
                // Locking on the task serialises this with Print and with the other processes'
                // readers, since every process writes into the shared Configuration.dependence.
                lock (this)
                {
                    CProcess cp = (CProcess)stateInfo;
                    if (cp != null)
                    {
                        //使用 StreamReader 的 special UTF8Encoding 重新指定信息编码
                        StreamReader stdOutReader = new StreamReader(cp.iProcess.StandardOutput.BaseStream, Encoding.UTF8);
                        //这样就能使用如下代码来显示中文信息
                        string strLine = stdOutReader.ReadLine();
                        string ObjName = "";
                        // Reads until the compiler closes stdout; each line is also queued on
                        // OutputQ for later display.
                        while (strLine != null)
                        {
                            //订阅输出消息
                            cp.OutputQ.Enqueue(strLine);
                            // A line with ".o" is taken as the start of a rule: the text before
                            // the first ':' becomes the object name and the rest is parsed as
                            // dependencies.
                            if (strLine.Contains(".o"))
                            {
                                // ObjName keeps its value across lines, so continuation lines that
                                // follow are filed under the last object seen.
                                ObjName = strLine.Substring(0, strLine.IndexOf(':'));
                                strLine = strLine.Substring(strLine.IndexOf(':') + 1).Trim();                                
                            }
                            // Lines before the first rule line are queued but not stored as
                            // dependencies.
                            if (ObjName != "")
                            {
                                if(!Configuration.dependence.ContainsKey(ObjName))
                                    Configuration.dependence.Add(ObjName, new List<string>());

                                // The compiler escapes spaces in paths as "\ ", so they are turned
                                // back into plain spaces before storing.
                                string depfile = strLine.Replace(@"\ ", " ");
                                // Removes the trailing line-continuation backslash. For example,
                                // "main.o: D:\p\main.c D:\p\a.h \" is stored as "D:\p\main.c
                                // D:\p\a.h" under "main.o".
                                if (depfile[depfile.Length - 1] == '\\') depfile = depfile.Substring(0, depfile.Length - 1).Trim();
                                // Exact duplicate lines for the same object are stored only once;
                                // a line may still name several files, which GetIsolateFile later
                                // splits apart.
                                if (depfile != "" && !Configuration.dependence[ObjName].Contains(depfile))
                                    Configuration.dependence[ObjName].Add(depfile);
                            }
                            strLine = stdOutReader.ReadLine();
                        }
                        stdOutReader.Close();
                    }
                    else
                    {
                        Utils.LogError(Constants.E_T_CONVERTOBJECT);
                    }
                    // Signals that stdout has been fully read, whether or not any rule was parsed.
                    cp.OutputFinished = true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        private Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Called with a finished process: its collected output goes to the build log, then each
        /// queued stderr line is reported as an MSBuild error or warning.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                // Shares the lock with OutputProc so that log writes and the counters do not
                // interleave between processes.
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.ErrorQ.Count > 0)
                    {
                        string error = cp.ErrorQ.Dequeue();
                        // Lines that do not match are dropped silently, and so are matched lines
                        // with neither an error nor a warning tag.
                        Match result = gccerr.Match(error);
                        if (result.Success)
                        {
                            string file = result.Result("${file}");
                            // A missing line or column becomes 0, which MSBuild shows as an
                            // unknown position.
                            int line = result.Result("${line}") == "" ? 0 : int.Parse(result.Result("${line}").Trim());
                            int col = result.Result("${col}") == "" ? 0 : int.Parse(result.Result("${col}").Trim());
                            string errMsg = result.Result("${err}");
                            string warMsg = result.Result("${war}");
                            string msg = result.Result("${msg}");

                            ErrorInfo ei = new ErrorInfo(errMsg + warMsg, file, line, col, msg, string.Empty);
                            // The type is the error tag followed by the warning tag, so a line
                            // tagged as an error is reported as an error even when a warning tag
                            // also matched.
                            if (ei.Type.ToLower().Contains("error"))
                            {
                                // Errors and warnings each have their own cap of 50 reports; later
                                // ones are counted nowhere and not shown.
                                if(Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, msg);
                                }
                                
                            }
                            else if (ei.Type.ToLower().Contains("warning"))
                            {
                                if (Configuration.WarningCount < 50)
                                {
                                    Configuration.WarningCount++;
                                    Log.LogWarning(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, msg);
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
    }

    /// <summary>
    /// Carries one parsed diagnostic between the regex match and the MSBuild log call.
    /// </summary>
    public class ErrorInfo
    {
        public string Type;
        public string FileName;
        public int Column;
        public int Line;
        public string Information;
        public string Code;
        public ErrorInfo(string Type, string FileName, int Line, int Column, string Information, string Code = "")
        {
            this.Type = Type;
            // Collapses doubled backslashes, then turns forward slashes into backslashes, so
            // "D:/p/a.c" and "D:\\p\\a.c" both become "D:\p\a.c".
            this.FileName = FileName.Replace("\\\\","\\").Replace("/","\\");
            this.Column = Column;
            this.Line = Line;
            this.Information = Information;
            this.Code = Code;
        }
    }    
}
