/*
 * Compiles, as an MSBuild task, every C++, C and assembly source whose ModifiedTime metadata is
 * newer than the project's .hex output, with one compiler process per stale file, and waits for
 * all of them. Configuration.IsRV32 picks the argument builders: RISC-V targets get the RV32
 * builders and all others get ARM Cortex-M flags. Each builder makes one command-line string from
 * the task's string properties and shared Configuration state, ending with -o and the source path.
 * Compiler stderr comes back through Print, which turns recognised gcc diagnostics into MSBuild
 * errors and warnings. GenerateDefaultLd fills a linker-script template with memory-region lines.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using Compiler;
using System.Linq;
using System.Windows.Forms;
namespace Compiler
{
    /// <summary>
    /// Gets Log and the error tracking behind Log.HasLoggedErrors from the MSBuild Task base class.
    /// Execute is the entry point MSBuild calls after it sets the properties below.
    /// </summary>
    public class CppGenO :  Task
    {

        /// <summary>
        /// Backing fields for the public task properties. Every value arrives as a string,
        /// including addresses, sizes and switch-like settings, and is parsed only where a method
        /// needs it.
        /// </summary>
        string outputmap;
        string outputlist;
        string outputsize;
        string gccdefine;
        string useuserldfile;
        string nodefaultlib;
        string nostdlib;
        string optimizationSelect;
        string ldfilepath;
        string ramStartAddress;
        string ramSize;
        string romStartAddress;
        string romSize;
        string userlibraryinclude;
        string userlibrary;
        string linkerextraoption;
        string ramfiles;
        string startup_rom;
        string optimize_lib;
        string user_c_include;
        string gppextraoption;

        /// <summary>
        /// OutputMap is marked Required, so MSBuild rejects the task invocation if it is missing.
        /// The other properties may stay null, and the builders null-check most of the ones they
        /// read.
        /// </summary>
        [Required]
        public string OutputMap { get => outputmap; set => outputmap = value; }
        public string OutputList { get => outputlist; set => outputlist = value; }
        public string OutputSize { get => outputsize; set => outputsize = value; }
        public string GccCPPDefine { get => gccdefine; set => gccdefine = value; }
        public string UseUserLDFile { get => useuserldfile; set => useuserldfile = value; }
        public string NoDefaultLibs { get => nodefaultlib; set => nodefaultlib = value; }
        public string NoStdLib { get => nostdlib; set => nostdlib = value; }
        public string OptimizationSelect { get => optimizationSelect; set => optimizationSelect = value; }
        public string LDFilePath { get => ldfilepath; set => ldfilepath = value; }
        public string RamStartAddress { get => ramStartAddress; set => ramStartAddress = value; }
        public string RamSize { get => ramSize; set => ramSize = value; }
        public string RomStartAddress { get => romStartAddress; set => romStartAddress = value; }
        public string RomSize { get => romSize; set => romSize = value; }
        public string UserLibraryInclude { get => userlibraryinclude; set => userlibraryinclude = value; }
        public string UserLibrary { get => userlibrary; set => userlibrary = value; }
        public string LinkerExtraOption { get => linkerextraoption; set => linkerextraoption = value; }
        public string RamFiles { get => ramfiles; set => ramfiles = value; }
        public string StartupRom { get => startup_rom; set => startup_rom = value; }
        public string OptimizeLibrary { get => optimize_lib; set => optimize_lib = value; }
        public string UserCInclude { get => user_c_include; set => user_c_include = value; }
        public string GccCPPExtraOption { get => gppextraoption; set => gppextraoption = value; }

        /// <summary>
        /// Set to 1 when Execute starts. Set to 0 when a compile error is logged or an exception is
        /// caught, so later build steps can read whether to continue.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }

        
        /// <summary>
        /// Queues one AsyncProcess per out-of-date source, in the fixed order C++, C, then
        /// assembly, and hands the whole list to Utils.WaitAsyncPoolComplete. Each argument string
        /// is built when its ProcessInfo is created. So every C/C++ argument string exists before
        /// the assembly builders call Configuration.ReadOption("Assembler").
        /// </summary>
        public override bool Execute()
        {
            try
            {
                List<AsyncProcess> pq = new List<AsyncProcess>();
                continueSwitch = 1;

                // Loads the C++ compiler option section before any builder asks
                // Configuration.SearchOptions for define, include or optimization prefixes.
                Configuration.ReadOption("C++ Compiler");

                

                // The .hex image is the timestamp reference for incremental builds. If the file
                // does not exist, FileInfo.LastWriteTime returns a fixed time far in the past, so
                // every item is recompiled.
                string filePath = Configuration.OutputPath + @"\" + Configuration.ProjectName + @".hex";
                FileInfo fileInfo = new FileInfo(filePath);

                LogFile.LogMessage("g++");
                if (Configuration.cpp_items != null)
                    foreach (var item in Configuration.cpp_items)
                    {
                        // Only strictly newer sources are rebuilt: an item whose ModifiedTime
                        // equals the .hex time is skipped. A missing ModifiedTime reads as empty
                        // text, and DateTime.Parse throws on it, as it does on malformed text; the
                        // catch below then fails the task.
                        if (fileInfo.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime")))
                        {
                            ProcessInfo pi = null;
                            LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                            if (Configuration.IsRV32())
                            {
                                // ProcessInfo receives the GPP executable, the full argument
                                // string, Configuration.gcc_bin, and Print as the callback for the
                                // captured output.
                                pi = new ProcessInfo(Configuration.GPP, GetRV32Parameters(item), Configuration.gcc_bin, null, null, new MessagePrint(this.Print));
                            }
                            else
                            {
                                pi = new ProcessInfo(Configuration.GPP, GetParameters(item), Configuration.gcc_bin, null, null, new MessagePrint(this.Print));
                            }
                            AsyncProcess apItem = new AsyncProcess(pi);
                            pq.Add(apItem);

                            // Marks that at least one C++ or C object was rebuilt. Assembly items
                            // below do not set this flag.
                            Configuration.DoneGenO = true;
                        }
                    }

                // C sources use the same GPP executable and the same argument builders as C++
                // sources.
                if (Configuration.c_items != null)
                    foreach (var item in Configuration.c_items)
                    {
                        if (fileInfo.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime")))
                        {
                            ProcessInfo pi = null;
                            LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                            if (Configuration.IsRV32())
                            {
                                pi = new ProcessInfo(Configuration.GPP, GetRV32Parameters(item), Configuration.gcc_bin, null, null, new MessagePrint(this.Print));
                            }
                            else
                            {
                                pi = new ProcessInfo(Configuration.GPP, GetParameters(item), Configuration.gcc_bin, null, null, new MessagePrint(this.Print));
                            }
                            AsyncProcess apItem = new AsyncProcess(pi);
                            pq.Add(apItem);

                            Configuration.DoneGenO = true;
                        }
                    }

                LogFile.LogMessage("开始S文件并发编译");
                if (Configuration.S_items != null)
                    foreach (var item in Configuration.S_items)
                    {
                        // Assembly items use the same staleness test but go through the S-specific
                        // builders.
                        if (fileInfo.LastWriteTime < DateTime.Parse(item.GetMetadata("ModifiedTime")))
                        {
                            LogFile.LogMessage(string.Format("开始编译文件：,{0}", item.GetMetadata("FullPath")));
                            ProcessInfo pi = null;
                            if (Configuration.IsRV32())
                            {
                                pi = new ProcessInfo(Configuration.GPP, GetRV32Sparameters(item), Configuration.gcc_bin, null, null, new MessagePrint(this.Print));
                            }
                            else
                            {
                                pi = new ProcessInfo(Configuration.GPP, GetSparameters(item), Configuration.gcc_bin, null, null, new MessagePrint(this.Print));
                            }
                            AsyncProcess apItem = new AsyncProcess(pi);
                            pq.Add(apItem);
                        }
                    }
                // Blocks until the queued compilers are done. Print, registered with each
                // ProcessInfo, is where their diagnostics reach this task's Log.
                Utils.WaitAsyncPoolComplete(pq, this);
                // This is true once Print has called LogError at least once. Warnings alone never
                // fail the task.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("编译完成");
                return true;
            }
            catch (Exception error)
            {
                // Catches exceptions from option loading, timestamp parsing or argument building,
                // marks the task as failed and reports through Configuration.ExceptionShoot. If
                // the throw happens before the wait, the processes already queued are not waited
                // on.
                Configuration.ExceptionShoot(error);
                continueSwitch = 0;
                return false;
            }
        }

        /// <summary>
        /// Builds the ARM Cortex-M compile command for one C or C++ item. The pieces go in this
        /// order: -c, optimization, fixed debug/ABI/section flags, -mcpu and -mthumb, defines, kit
        /// extras, linker extra text, user includes, toolchain include, LLVM-only flags, then -o
        /// and the quoted source. As a side effect it overwrites the shared
        /// Configuration.OptimizationLevel.
        /// </summary>
        public string GetParameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string Para = " -c ";

            // OptimizationSelect must not be null, because calling Trim on null throws and
            // Execute's catch fails the task. An empty selection falls back to the option table's
            // paraname joined with its defaultval.
            if (OptimizationSelect.Trim() != "")
            {

                Configuration.OptimizationLevel = OptimizationSelect.Trim();


            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname +
                                                Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            // Example: a selection of O2 produces " -O2 ".
            Para = Para + " -" + Configuration.OptimizationLevel + " ";

            // Adds DWARF 3 debug info, the soft-float ABI, no RTTI or C++ exceptions, and one
            // section per function and per data object.
            Para += "-gdwarf-3 -mfloat-abi=soft -fno-rtti -fno-exceptions -ffunction-sections  -fdata-sections ";


            // Only Cortex-M0 and Cortex-M7 get their own flag. Any other processor value compiles
            // for Cortex-M3.
            if (Configuration.processor == Configuration.CortexM0)
            {
                Para += " -mcpu=cortex-m0 ";
            }
            else if (Configuration.processor == Configuration.CortexM7)
            {
                Para += " -mcpu=cortex-m7 ";
            }
            else
            {
                Para += " -mcpu=cortex-m3 ";
            }
            Para += "-mthumb ";

            if (GccCPPDefine != null)
            {

                // Defines are comma-separated. Only entries that are exactly empty or a single
                // space are skipped; the rest are trimmed and given the GCCCPPDefine prefix.
                // Example: "DEBUG, USE_HAL" gives two defines, and the second is trimmed to
                // USE_HAL.
                string[] cboDefine = GccCPPDefine.Split(',');
                    foreach (string define in cboDefine)
                    {
                        if ((define != "") && (define != " "))
                        {
                            Para = Para + " -" + Configuration.SearchOptions("GCCCPPDefine").paraname +
                            define.Trim() + " ";
                        }
                    }

            }

            // IsMagicoKit is compared with the exact text True. Any other value, such as lowercase
            // true, leaves out the kit settings.
            string IsMagicoKit = Configuration.IsMagicoKit;
            List<string> allLibraryList = new List<string>();
            if (IsMagicoKit == "True")
            {
                // Kit builds keep intermediate files under save/, relax conformance and pack
                // structs to 4 bytes. They also add the kit's include and library folders under
                // the application's Configure directory. These flags come after the fixed ones, so
                // -fexceptions follows -fno-exceptions on the command line.
                Para += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";
                Para = Para + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include") + "\" ";

                Para = Para + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include_view") + "\" ";

                Para = Para + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Lib") + "\" ";
            }
            // A null or single-space LinkerExtraOption adds nothing. Any other text is appended as
            // it is, with no space added before it.
            if ((LinkerExtraOption != null) && (LinkerExtraOption != " "))
            {
                if (IsMagicoKit == "True")
                {
                    string[] linkerExtraOptions = LinkerExtraOption.Split(' ');
                    foreach (string linkeroption in linkerExtraOptions)
                    {
                        if (linkeroption.IndexOf("-l") >= 0)
                        {
                            allLibraryList.Add(linkeroption.Trim());
                        }
                    }
                    // For kit builds only the text before the first -l reaches the compile
                    // command. Example: "-Wall -lm" has -l at index 6, so "-Wall " is appended.
                    int pos = LinkerExtraOption.IndexOf("-l");
                    Para += pos >= 0 ? LinkerExtraOption.Substring(0, pos) : LinkerExtraOption;
                }
                else
                {
                    Para += LinkerExtraOption;
                }

            }



            if ((UserCInclude!=null) && (UserCInclude.Trim()!=""))
            {
                // Include folders are comma-separated. A path with no colon is taken as relative
                // to the project file's folder. Example: " inc\" with project_path
                // C:\proj\app.proj becomes C:\proj\inc.
                string[] Include = UserCInclude.Split(',');
                foreach(string path in Include)
                {
                    if ((path != " ")&&(path!=""))
                    {
                        string path2 = path;
                        // Removes trailing backslashes so that none comes right before the closing
                        // quote added below. Under Windows argument parsing, a backslash there
                        // would escape the quote.
                        while (path2[path2.Length - 1] == '\\')
                        {
                            path2 = path2.Substring(0, path2.Length - 1);
                        }
                        if (!path2.Contains(":"))
                            path2 = Path.GetDirectoryName(Configuration.project_path) + @"\" + path2.Trim();
                        Para = Para + "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" +
                path2.Trim() + "\" ";
                    }
                }
            }

            // Always adds the toolchain's arm-none-eabi include folder, found relative to gcc_bin.
            // It comes after the user folders, so those are searched first.
            Para = Para + " -I\"" + Configuration.gcc_bin + @"\..\arm-none-eabi\include" + "\" ";
            // The LLVM toolchain type also gets linker-map, enum-size and interworking flags.
            // -mthumb appears a second time here.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM) {
                Para += "-nostartfiles -Xlinker --print-map ";
                Para += "-Xlinker --no-enum-size-warning ";
                Para += "-mthumb  -mthumb-interwork ";
            }

            LogFile.LogMessage("obj完成");
            // The object goes straight into OutputPath, named after the source file with a .o
            // extension. For example, C:\src\main.cpp becomes <OutputPath>\main.o. Sources with
            // the same file name in different folders therefore map to the same object path.
            Para = Para + " -o \"" + Configuration.OutputPath + @"\" + System.IO.Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            Para = Para + "\"" + item.GetMetadata("FullPath") + "\"";

            return Para;
        }

        /// <summary>
        /// Builds the ARM assembler command for one item: -c, DWARF 3, -mthumb, the same Cortex-M
        /// mapping, and defines with the assembler prefix, then -o and the source. It adds no
        /// optimization, include or extra options. It loads the Assembler option section before
        /// looking up GCCASMDefine.
        /// </summary>
        public string GetSparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");

            string Para = " -c ";
            Para += "-gdwarf-3 -mthumb ";
            if (Configuration.processor == Configuration.CortexM0)
            {
                Para += " -mcpu=cortex-m0 ";
            }
            else if (Configuration.processor == Configuration.CortexM7)
            {
                Para += " -mcpu=cortex-m7 ";
            }
            else
            {
                Para += " -mcpu=cortex-m3 ";
            }
            // Reads the same GccCPPDefine list as the C/C++ builders, with the same rule for
            // skipping empty and single-space entries.
            if (GccCPPDefine != null)
            {

                string[] cboDefine = GccCPPDefine.Split(',');
                    foreach (string define in cboDefine)
                    {
                        if ((define != "") && (define != " "))
                        {
                            Para = Para + " -" + Configuration.SearchOptions("GCCASMDefine").paraname +
                            define.Trim() + " ";
                        }
                    }
            }

            LogFile.LogMessage("GccAsmDefine完成");
            Para = Para + " -o \"" + Configuration.OutputPath + @"\" + System.IO.Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            Para = Para + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");
            return Para;
        }

        /// <summary>
        /// Builds the RISC-V compile command for one C or C++ item. Configuration.processor is
        /// passed directly as -march and selects -mabi through Util.GetRV32mabi, and that abi
        /// string is reused in both library search paths. Besides compile flags it adds library
        /// folders, libraries, --gc-sections and default runtime libraries. Like GetParameters, it
        /// overwrites Configuration.OptimizationLevel.
        /// </summary>
        public string GetRV32Parameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            string Para = " -c ";
            string abi = Util.GetRV32mabi(Configuration.processor);
            Para += $" -march={Configuration.processor} -mabi={abi} ";

            if (GccCPPDefine != null)
            {
                string[] cboDefine = GccCPPDefine.Split(',');
                
                    foreach (string define in cboDefine)
                    {
                        if ((define != "") && (define != " "))
                        {
                            Para = Para + " -" + Configuration.SearchOptions("GCCCPPDefine").paraname +
                            define.Trim() + " ";
                        }
                    }
            }

            // Uses the same optimization rule as GetParameters, so OptimizationSelect must not be
            // null here either.
            if (OptimizationSelect.Trim() != "")
            {

                Configuration.OptimizationLevel = OptimizationSelect.Trim();


            }
            else
            {
                Configuration.OptimizationLevel = Configuration.SearchOptions("GCCOptimizationSelect").paraname +
                                                Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }
            Para += " -" + Configuration.OptimizationLevel + " ";

            Para += " -gdwarf-3 ";
            // Uses the medany code model and an 8-byte small-data limit, then adds per-function
            // and per-data sections, signed char, and no loop-invariant motion.
            Para += " -mcmodel=medany -msmall-data-limit=8 ";
            Para += " -fmessage-length=0 -fsigned-char -ffunction-sections -fdata-sections -fno-move-loop-invariants ";


            if ((UserLibraryInclude!=null) && (UserLibraryInclude.Trim()!=""))
            {
                // Library folders are normalised the same way as UserCInclude: trailing
                // backslashes are removed and colon-less entries are resolved against the project
                // file's folder. Each one is quoted after the GCCLibraryInclude prefix.
                string[] gcclibraryInclude = UserLibraryInclude.Split(',');
                foreach(string path in gcclibraryInclude)
                {
                    if ((path != " ")&&(path!=""))
                    {
                        string path2 = path;
                        while (path2[path2.Length - 1] == '\\')
                        {
                            path2 = path2.Substring(0, path2.Length - 1);
                        }
                        if (!path2.Contains(":"))
                            path2 = Path.GetDirectoryName(Configuration.project_path) + @"\" + path2.Trim();
                        Para = Para + "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" +
                    path2.Trim() + "\" ";
                    }
                }
            }


            LogFile.LogMessage("UserLibraryInclude完成");

            if ((UserLibrary!=null) && (UserLibrary.Trim()!=""))
            {
                // Each non-empty library name is trimmed and added after the GCCLibrary prefix and
                // a space.
                string[] gcclibrary = UserLibrary.Split(',');
                foreach(string gcclib in gcclibrary)
                {
                    if ((gcclib != " ")&&(gcclib!=""))
                    {
                        Para = Para + "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " +
                    gcclib.Trim() + " ";
                    }
                }
            }

            LogFile.LogMessage("UserLibrary完成");


            // Selects the latest C++ ABI version and turns off exceptions, RTTI and thread-safe
            // static guards. Static destructors are registered with atexit instead of
            // __cxa_atexit.
            Para += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            Para += "-Wl,--gc-sections ";

            // Default runtime libraries are added only if the argument text built so far contains
            // neither -nodefaultlibs nor -nostdlib.
            if (!Para.Contains("-nodefaultlibs") && !Para.Contains("-nostdlib"))
            {
                string Library = "-lgcc";
                // libgcc is searched in
                // gcc_bin\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<abi>. The C++,
                // newlib-nano and nosys libraries are searched in
                // gcc_bin\..\<GCC_Name>\lib\<processor>\<abi>.
                Para += Library + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, abi) + "\" ";
                Para += "-lstdc++ -lc_nano -lg_nano -lnosys " + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name, "lib", Configuration.processor, abi) + "\" ";
            }


            Para = Para + " -o \"" + Configuration.OutputPath + @"\" + System.IO.Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            Para = Para + "\"" + item.GetMetadata("FullPath") + "\"";
            return Para;
        }

        /// <summary>
        /// Builds the RISC-V assembler command: defines first, then the same -march/-mabi pair as
        /// the C builder, then -c with DWARF 2 passed to the assembler through -Wa, then -o and the
        /// source. The string starts empty, so each define brings its own leading space.
        /// </summary>
        public string GetRV32Sparameters(ITaskItem item)
        {
            LogFile.LogMessage("生成编译参数");
            Configuration.ReadOption("Assembler");

            string Para = "";
            if (GccCPPDefine != null)
            {
                string[] cboDefine = GccCPPDefine.Split(',');

                foreach (string define in cboDefine)
                {
                    if ((define != "") && (define != " "))
                    {
                        Para = Para + " -" + Configuration.SearchOptions("GCCASMDefine").paraname +
                        define.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("GccCPPDefine完成");
            Para += $" -march={Configuration.processor} -mabi={Util.GetRV32mabi(Configuration.processor)} ";
            Para += " -c  -Wa,--gdwarf2 ";

            Para = Para + " -o \"" + Configuration.OutputPath + @"\" + System.IO.Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

            Para = Para + "\"" + item.GetMetadata("FullPath") + "\"";
            LogFile.LogMessage("-o完成");
            return Para;
        }


        /// <summary>
        /// These patterns are compiled once per task instance and shared by every Print call. err1
        /// matches a file name, an optional line and column, and an error or sorry keyword in any
        /// case, and keeps the rest of the line as the message. war2 has the same shape but needs a
        /// lowercase warning keyword.
        /// </summary>
        private Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*(?i:error|sorry)[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        private Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*warning[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// gccerrh matches a line that ends in a drive-letter path to a .h, .c or .s file (either
        /// case) followed by :line:, such as C:\src\a.h:12:. gccerrh2 matches a tool name, a colon
        /// and an error: message, with no source position.
        /// </summary>
        private Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);
        private Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Callback given to every compiler process. Locking on this task keeps parallel compilers
        /// from interleaving their parsing and keeps updates to the shared ErrorCount and
        /// WarningCount in order. Standard output lines are dequeued and dropped. Standard error
        /// lines are parsed in order, with ei carrying the current diagnostic across continuation
        /// lines.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    // Logs the text returned by PrintStandardOuputError at high importance,
                    // separate from the parsing below.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.OutputQ.Count > 0)
                    {
                        string line = cp.OutputQ.Dequeue();
                        
                    }

                    // ei lives only for this call, so a diagnostic split across two Print calls is
                    // never joined.
                    ErrorInfo ei = null;

                    while (cp.ErrorQ.Count > 0)
                    {
                        string line = cp.ErrorQ.Dequeue();

                        var match = err1.Match(line);
                        var matchWar = war2.Match(line);

                        var gccerrhmatch = gccerrh.Match(line);
                        var gccerrh2match = gccerrh2.Match(line);

                        // check new begining message
                        if (gccerrhmatch.Success)
                        {
                            // The bare file:line: header is checked first and drops any pending
                            // diagnostic, so the lines after it are not appended to that
                            // diagnostic.
                            ei = null;
                        }
                        else if (match.Success)
                        {
                            // An error line with a position starts a new diagnostic but does not
                            // log it yet. The line and column groups must both be captured,
                            // because int.Parse throws on the empty text of a missing group.
                            string message = match.Result("${message}");
                            string srcFile = match.Result("${file}");
                            int line2 = int.Parse(match.Result("${line}"));
                            int column = int.Parse(match.Result("${column}"));
                            string type = match.Result("${error}");

                            ei = new ErrorInfo(type, srcFile, line2, column, message, "");
                        }
                        // check new begining message
                        else if (matchWar.Success)
                        {
                            // Warning lines work the same way and are logged only when a later
                            // line contains ^.
                            string message = matchWar.Result("${message}");
                            string srcFile = matchWar.Result("${file}");
                            int line2 = int.Parse(matchWar.Result("${line}"));
                            int column = int.Parse(matchWar.Result("${column}"));
                            string type = matchWar.Result("${warning}");

                            ei = new ErrorInfo(type, srcFile, line2, column, message, "");
                        }
                        // gcc errors with filename
                        else if (gccerrh2match.Success)
                        {

                            string message = gccerrh2match.Result("${message}");
                            Regex pathRegex = new Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)", RegexOptions.Compiled);
                            string srcFile = pathRegex.Match(line).Value;
                            ei = new ErrorInfo("Error", srcFile, 1, 0, message, "");

                            // One error counter is shared across all files and processes. After 50
                            // logged errors further ones are dropped, but HasLoggedErrors is
                            // already true by then.
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                this.Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                            }
                        }
                        else
                        {

                            //otherwise this is a continuation of previous
                            if (ei != null)
                                ei.Information += "\n" + line;
                            else
                                continue;
                            // Any other line is a continuation: it is appended to the pending
                            // diagnostic, or ignored if none is pending. A line containing ^,
                            // gcc's column marker, reports the diagnostic as an error or a
                            // warning, depending on its type text.
                            if (line.Contains("^"))
                            {
                                if (ei.Type.Contains("error"))
                                {
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        this.Log.LogError(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                                    }
                                }
                                else if (ei.Type.Contains("warning"))
                                {
                                    // Warnings have their own cap of 50, counted in
                                    // Configuration.WarningCount.
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;

                                        this.Log.LogWarning(string.Empty, string.Empty, string.Empty, ei.FileName, ei.Line, ei.Column, ei.Line, ei.Column, ei.Information);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A parse exception is logged here instead of failing the compile. Lines not yet
                // dequeued stay in ErrorQ.
                Utils.LogException(e);
            }
        }

        /// <summary>
        /// Writes Default.ld into OutputPath from a template in the application's Configure folder
        /// and returns its path. The template's $$$FLASH$$$ and $$$RAM$$$ placeholders are replaced
        /// with one MEMORY line per ROM or RAM region. Regions come from a decoded RomStartAddress
        /// when StartupRom is an integer and decoding works. Otherwise they come from the scalar
        /// ROM/RAM properties plus fixed zero-length extra regions.
        /// </summary>
        public string GenerateDefaultLd()
        {
            string ldpath;
            if (Configuration.IsMagicoKit == "True")
            {
                ldpath = Path.Combine(Application.StartupPath, "Configure\\Default_MagicoKit.ld");
            }
            else
            {
                ldpath = Path.Combine(Application.StartupPath, "Configure\\Default_CPP.ld");
            }
            string defaultLdText = File.ReadAllText(ldpath);
            int rom_start;
            Dictionary<string, Tuple<string, string>> rmdict;
            Dictionary<string, List<string>> ramdict;
            // A numeric StartupRom selects the encoded form. RomStartAddress and RamFiles are then
            // decoded by GccGenH.Decode after leading and trailing $ and spaces are removed.
            if (int.TryParse(StartupRom, out rom_start))
            {
                try
                {
                    rmdict = (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));

                }
                catch
                {
                    // Any decode failure falls back to the scalar layout. ROM1 uses
                    // RomStartAddress only when RomSize is set; otherwise it is 0x0 with
                    // DefaultRomSize. RAM1 follows the same rule, falling back to 0x20000000 with
                    // DefaultRamSize.
                    rmdict = new Dictionary<string, Tuple<string, string>>();
                    if ((RomSize != null) && (RomSize.Trim() != ""))
                    {
                        rmdict["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        rmdict["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }
                    if ((RamSize != null) && (RamSize.Trim() != ""))
                    {
                        rmdict["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        rmdict["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }
                    // The extra regions always exist with zero length, so the template also gets
                    // FLASH2, FLASH3, RAM2 and RAM3 lines.
                    rmdict["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    rmdict["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    rmdict["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    rmdict["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }
                try
                {
                    ramdict = (Dictionary<string, List<string>>)GccGenH.Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));

                }
                catch
                {
                    ramdict = null;
                }
                // A failed decode and a null result are treated the same way: six empty file
                // lists, one per region name.
                if (ramdict == null)
                {
                    ramdict = new Dictionary<string, List<string>>();
                    ramdict["RAM1"] = new List<string>();
                    ramdict["RAM2"] = new List<string>();
                    ramdict["RAM3"] = new List<string>();
                    ramdict["ROM1"] = new List<string>();
                    ramdict["ROM2"] = new List<string>();
                    ramdict["ROM3"] = new List<string>();
                }

            }
            else
            {
                // When StartupRom is missing or not numeric, this uses the same scalar layout as
                // the fallback above. RamFiles is then read as a semicolon-separated list, and all
                // of it goes to RAM1.
                rom_start = 1;
                rmdict = new Dictionary<string, Tuple<string, string>>();
                if ((RomSize != null) && (RomSize.Trim() != ""))
                {
                    rmdict["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    rmdict["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }
                if ((RamSize != null) && (RamSize.Trim() != ""))
                {
                    rmdict["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    rmdict["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }
                rmdict["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                rmdict["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                rmdict["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                rmdict["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                ramdict = new Dictionary<string, List<string>>();
                ramdict["RAM1"] = new List<string>();
                ramdict["RAM2"] = new List<string>();
                ramdict["RAM3"] = new List<string>();
                ramdict["ROM1"] = new List<string>();
                ramdict["ROM2"] = new List<string>();
                ramdict["ROM3"] = new List<string>();
                if ((RamFiles != null) && (RamFiles.Trim() != ""))
                {
                    string[] ramfiles = RamFiles.Trim().Split(';');
                    foreach (string f in ramfiles)
                    {
                        ramdict["RAM1"].Add(f);
                    }
                }
            }
            string flashSetting = "";
            foreach (var item in rmdict)
            {
                // Only keys containing ROM become FLASH lines. The text after the first three
                // characters becomes the line's suffix, so ROM1 becomes FLASH1.
                if (item.Key.Contains("ROM"))
                {
                    // Start addresses are parsed as hexadecimal (a 0x prefix is accepted) and
                    // rounded up to a multiple of 4. Example: 0x08000002 gives (0x08000005/4)*4
                    // and is written as 0x8000004 in lowercase hex. An address that is already
                    // aligned keeps its original text, and lengths are copied unchanged. Non-hex
                    // text throws, and this method does not catch it.
                    UInt32 b = Convert.ToUInt32(item.Value.Item1.Trim(), 16);
                    UInt32 c = ((b + 3) / 4) * 4;
                    String rom_addr;
                    if (c != b)
                    {
                        rom_addr = "0x" + Convert.ToString(c, 16);
                    }
                    else
                    {
                        rom_addr = item.Value.Item1;
                    }
                    string temp = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", item.Key.Substring(3), rom_addr, item.Value.Item2);
                    flashSetting += temp;
                }
            }
            // Every occurrence of the placeholder is replaced. A template without it comes back
            // unchanged.
            defaultLdText = defaultLdText.Replace("$$$FLASH$$$", flashSetting);
            string ramSetting = "";
            foreach (var item in rmdict)
            {
                // RAM regions use the same alignment rule and are written as RAM lines with the wx
                // attributes.
                if (item.Key.Contains("RAM"))
                {
                    UInt32 b = Convert.ToUInt32(item.Value.Item1.Trim(), 16);
                    UInt32 c = ((b + 3) / 4) * 4;
                    String rom_addr;
                    if (c != b)
                    {
                        rom_addr = "0x" + Convert.ToString(c, 16);
                    }
                    else
                    {
                        rom_addr = item.Value.Item1;
                    }
                    string temp = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", item.Key.Substring(3), rom_addr, item.Value.Item2);
                    ramSetting += temp;
                }
            }
            defaultLdText = defaultLdText.Replace("$$$RAM$$$", ramSetting);
            // The script always goes to OutputPath\Default.ld, and WriteAllText overwrites any
            // earlier file there.
            string path = Configuration.OutputPath + "\\Default.ld";
            File.WriteAllText(path, defaultLdText);
            return path;
        }

    }

}
