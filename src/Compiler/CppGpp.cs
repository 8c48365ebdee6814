/*
 * Links a project's compiled objects into a firmware image as an MSBuild task, using either an ARM
 * Cortex-M or a RISC-V command line chosen by Configuration.IsRV32. Execute runs g++ with
 * arguments from GetParameters or GetRV32Parameters, then objcopy to turn the resulting .elf into
 * an Intel HEX targetFile, then size to report section sizes. It stops at the first failing step
 * and sets continueSwitch to 0, or to 1 once all three pass. Both argument builders pick a linker
 * script, and they fall back to GenerateDefaultLd, which fills a template with the ROM/RAM
 * settings. Each tool's output goes through Print, which turns diagnostics into MSBuild errors and
 * warnings, capped at 50 each by the shared Configuration counters.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Threading;
using Configuration;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using AhaEnum;

namespace Compiler
{
    /// <summary>
    /// MSBuild sets the string properties below from the project's task invocation before calling
    /// Execute; each one is read only through its public property.
    /// </summary>
    public class CppGpp : Task
    {
        private string outputmap;

        /// <summary>
        /// MSBuild stops before Execute if the project does not supply a value for a [Required]
        /// property.
        /// </summary>
        [Required]
        public string OutputMap
        {
            get { return outputmap; }
            set { outputmap = value; }
        }

        private string outputlist;

        public string OutputList
        {
            get { return outputlist; }
            set { outputlist = value; }
        }

        private string outputsize;

        public string OutputSize
        {
            get { return outputsize; }
            set { outputsize = value; }
        }

        /// <summary>
        /// Comma-separated preprocessor definitions. Each entry other than "" or " " is trimmed and
        /// emitted as "-" plus the GCCCPPDefine option's parameter name plus the entry.
        /// </summary>
        private string gccCPPDefine;

        public string GccCPPDefine
        {
            get { return gccCPPDefine; }
            set { gccCPPDefine = value; }
        }

        /// <summary>
        /// Read through Configuration.InputSwitch, falling back to the UseUserLDFile option's
        /// default; when it is on, LDFilePath is used if that file exists.
        /// </summary>
        private string useUserLDFile;

        public string UseUserLDFile
        {
            get { return useUserLDFile; }
            set { useUserLDFile = value; }
        }

        private string noDefaultLibs;

        public string NoDefaultLibs
        {
            get { return noDefaultLibs; }
            set { noDefaultLibs = value; }
        }

        private string noStdLib;

        public string NoStdLib
        {
            get { return noStdLib; }
            set { noStdLib = value; }
        }

        /// <summary>
        /// Must be non-null, because both parameter builders call Trim on it directly. An empty or
        /// blank value selects the GCCOptimizationSelect option's parameter name plus its default
        /// value.
        /// </summary>
        private string optimizationSelect;

        public string OptimizationSelect
        {
            get { return optimizationSelect; }
            set { optimizationSelect = value; }
        }

        /// <summary>
        /// Checked with File.Exists exactly as given; if it contains no ':' it is then prefixed
        /// with the project file's directory before being stored as Configuration.ldFileName.
        /// </summary>
        private string ldFilePath;

        public string LDFilePath
        {
            get { return ldFilePath; }
            set { ldFilePath = value; }
        }

        /// <summary>
        /// Hex origin of RAM1 in the plain form; when StartupRom parses as an integer,
        /// RomStartAddress carries the encoded region table instead (see GenerateDefaultLd).
        /// </summary>
        private string ramStartAddress;

        public string RamStartAddress
        {
            get { return ramStartAddress; }
            set { ramStartAddress = value; }
        }

        private string ramSize;

        public string RamSize
        {
            get { return ramSize; }
            set { ramSize = value; }
        }

        /// <summary>
        /// Either a hex origin for ROM1 or, when StartupRom is an integer, a '$'-wrapped encoded
        /// dictionary of region name to (origin, length).
        /// </summary>
        private string romStartAddress;

        public string RomStartAddress
        {
            get { return romStartAddress; }
            set { romStartAddress = value; }
        }

        private string romSize;

        public string RomSize
        {
            get { return romSize; }
            set { romSize = value; }
        }

        private string userLibraryInclude;

        public string UserLibraryInclude
        {
            get { return userLibraryInclude; }
            set { userLibraryInclude = value; }
        }

        private string userLibrary;

        public string UserLibrary
        {
            get { return userLibrary; }
            set { userLibrary = value; }
        }

        private string linkerExtraOption;

        public string LinkerExtraOption
        {
            get { return linkerExtraOption; }
            set { linkerExtraOption = value; }
        }

        /// <summary>
        /// Either a ';'-separated list added under RAM1 or, when StartupRom is an integer, an
        /// encoded dictionary of region name to file list.
        /// </summary>
        private string ramFiles;

        public string RamFiles
        {
            get { return ramFiles; }
            set { ramFiles = value; }
        }

        /// <summary>
        /// Only whether this parses as an integer matters to the code shown: it decides how
        /// RomStartAddress and RamFiles are interpreted.
        /// </summary>
        private string startupRom;

        public string StartupRom
        {
            get { return startupRom; }
            set { startupRom = value; }
        }

        private string optimizeLibrary;

        public string OptimizeLibrary
        {
            get { return optimizeLibrary; }
            set { optimizeLibrary = value; }
        }

        /// <summary>
        /// Comma-separated include directories; trailing backslashes are removed and entries
        /// without a drive colon are resolved against the project directory.
        /// </summary>
        private string userCInclude;

        public string UserCInclude
        {
            get { return userCInclude; }
            set { userCInclude = value; }
        }

        private int continueswitch;
        /// <summary>
        /// Output read by the build after Execute: 1 only when link, objcopy and size all succeed,
        /// 0 on every failure path, including exceptions.
        /// </summary>
        [Output]
        public int continueSwitch
        {
            get { return continueswitch; }
            private set { continueswitch = value; }
        }
        public override bool Execute()
        {
            try
            {
                // Runs before either parameter builder, which look up option names such as
                // GCCCInclude and GCCLibrary through SearchOptions.
                Configuration.Configuration.ReadOption("C++ Compiler");

                LogFile.LogMessage("g++");

                ProcessInfo pi;

                // Both branches start the same GPP executable with gcc_bin and Print; only the
                // argument string differs (RISC-V versus ARM Cortex-M).
                if (Configuration.Configuration.IsRV32())
                {
                    pi = new ProcessInfo(
                           Configuration.Configuration.GPP,
                           GetRV32Parameters(),
                           Configuration.Configuration.gcc_bin,
                           null,
                           null,
                           new MessagePrint(Print));
                }
                else
                {
                    pi = new ProcessInfo(
                          Configuration.Configuration.GPP,
                          GetParameters(),
                          Configuration.Configuration.gcc_bin,
                          null,
                          null,
                          new MessagePrint(Print));
                }

                SyncProcess sp = new SyncProcess(pi);

                // The link exit code is kept and checked only after objcopy has run, together with
                // objcopy's own code.
                int exitCode2 = sp.Execute();

                //只检查是否执行成功，不马上打印错误
                while (sp.IsExited() == false)
                {
                    Thread.Sleep(10);
                }

                //链接不通过
                if (Log.HasLoggedErrors)
                {
                    // 错误中断
                    continueSwitch = 0;
                    return false;
                }
                LogFile.LogMessage("生成目标文件");
                //生成目标文件
                if (!File.Exists(Configuration.Configuration.OBJCOPY))
                {
                    if (Configuration.Configuration.ErrorCount < 50)
                    {
                        Configuration.Configuration.ErrorCount++;
                        this.Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.Configuration.targetFile,
                                               1, 1, 0, 0, Configuration.Configuration.OBJCOPY + " " + Message.DONOTEXIST);
                    }
                }

                // Converts the linked image to Intel HEX: for targetFile "out\app.hex" the input
                // is "out\app.elf" and the output is "out\app.hex" itself.
                pi = new ProcessInfo(
                    Configuration.Configuration.OBJCOPY,
                    String.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.Configuration.targetFile, ".elf"),
                        Configuration.Configuration.targetFile),
                    Configuration.Configuration.gcc_bin,
                    null,
                    null,
                    new MessagePrint(Print));
                sp = new SyncProcess(pi);

                int exitCode = sp.Execute();

                // A non-zero code from either g++ or objcopy fails the task. The hex code in the
                // message is objcopy's exitCode.
                if (exitCode != 0 || exitCode2 != 0)
                {
                    //exit code 另外检查
                    ErrorInfo error = new ErrorInfo("error", pi.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(exitCode, 16)), "");
                    this.Log.LogError(string.Empty, string.Empty, string.Empty, error.FileName, error.Line,
                        error.Column, error.Line, error.Column, error.Information);
                    continueSwitch = 0;
                    return false;
                }
                // Called before HasLoggedErrors is read again, so objcopy diagnostics routed
                // through Print are included in the check.
                Utils.WaitSyncComplete(sp);
                if (Log.HasLoggedErrors)
                {
                    // 错误中断
                    continueSwitch = 0;
                    return false;
                }
                LogFile.LogMessage("空间分析");
                //执行SIZE命令
                if (!File.Exists(Configuration.Configuration.SIZE))
                {
                    if (Configuration.Configuration.ErrorCount < 50)
                    {
                        Configuration.Configuration.ErrorCount++;
                        this.Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.Configuration.targetFile,
                                               1, 1, 0, 0, Configuration.Configuration.llvm_size + " " + Message.DONOTEXIST);
                    }
                }
                // Berkeley format with -x prints the text, data and bss sizes of the .elf in
                // hexadecimal; the report reaches the build log through Print.
                pi = new ProcessInfo(
                   Configuration.Configuration.SIZE,
                   String.Format(" --format=berkeley -x  \"{0}\"",
                        Path.ChangeExtension(Configuration.Configuration.targetFile, ".elf")),
                   Configuration.Configuration.gcc_bin,
                   null,
                   null,
                   new MessagePrint(Print));
                sp = new SyncProcess(pi);

                exitCode = sp.Execute();

                if (exitCode != 0)
                {
                    //exit code 另外检查
                    ErrorInfo error = new ErrorInfo("error", pi.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(exitCode, 16)), "");
                    this.Log.LogError(string.Empty, string.Empty, string.Empty, error.FileName, error.Line,
                        error.Column, error.Line, error.Column, error.Information);
                    continueSwitch = 0;
                    return false;
                }

                Utils.WaitSyncComplete(sp);
                if (Log.HasLoggedErrors)
                {
                    // 错误中断
                    continueSwitch = 0;
                    return false;
                }
                // Reached only when all three tools returned 0 and no errors were logged.
                continueSwitch = 1;

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the builders, file access or process handling is reported
                // through ExceptionShoot and fails the task.
                Configuration.Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every exit, including each early return, so EndCompiling is always
                // paired with this Execute.
                Util.EndCompiling();
            }

        }

        /// <summary>
        /// Builds the ARM g++ link command line in a fixed order: optimisation and CPU flags,
        /// defines, toolchain paths, linker script, MagicoKit extras, extra linker options, LLVM
        /// flags, user include and library directories, user libraries, then -T, the map file, -o,
        /// the object files and the libraries last. As side effects it sets
        /// Configuration.OptimizationLevel and Configuration.ldFileName and may write Default.ld.
        /// </summary>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            //编译参数
            string sPara = "";
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                // Example: with parameter name "O" and default value "s" the level is "Os", which
                // the next line emits as " -Os ".
                Configuration.Configuration.OptimizationLevel = Configuration.Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }

            // OptimizationLevel is stored without a dash, so a user value is expected in a form
            // like "O2".
            sPara += " -" + Configuration.Configuration.OptimizationLevel + " ";
            sPara += "-gdwarf-3 -mfloat-abi=soft -fno-rtti -fno-exceptions -ffunction-sections  -fdata-sections ";

            // Only the exact text "Cortex-M0" selects cortex-m0; any other processor value,
            // including empty, gets cortex-m3.
            if (Configuration.Configuration.processor == "Cortex-M0")
            {
                sPara += " -mcpu=cortex-m0 ";
            }
            else
            {
                sPara += " -mcpu=cortex-m3 ";
            }

            //处理c预处理定义
            if (GccCPPDefine != null)
            {
                // Split keeps empty and spaced entries, which the test below skips. For example,
                // "A, B,," yields "A" and "B", because " B" is trimmed and the empty entries are
                // dropped.
                string[] items = GccCPPDefine.Split(',');
                foreach (string item in items)
                {
                    if (item != "" && item != " ")
                    {
                        sPara += " -" + Configuration.Configuration.SearchOptions("GCCCPPDefine").paraname + item.Trim() + " ";
                    }
                }
            }
            // Toolchain paths are relative to gcc_bin. The two library directories are fixed to
            // the thumb\v6-m folders and the 7.3.1 directory, whatever -mcpu was chosen above.
            sPara += " -I\"" + Configuration.Configuration.gcc_bin + @"\..\arm-none-eabi\include\" + "\" ";
            sPara += " -L\"" + Configuration.Configuration.gcc_bin + @"\..\arm-none-eabi\lib\thumb\v6-m\" + "\" ";
            sPara += " -L\"" + Configuration.Configuration.gcc_bin + @"\..\arm-none-eabi\lib\gcc\arm-none-eabi\7.3.1\thumb\v6-m\" + "\" ";
            //.LD文件
            if (Configuration.Configuration.InputSwitch(UseUserLDFile, Configuration.Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                if (File.Exists(LDFilePath))
                {
                    string P = LDFilePath.Trim();
                    // Any path containing ':' is taken as absolute. For example, "link\app.ld"
                    // with project_path "C:\proj\a.cppproj" becomes "C:\proj\link\app.ld".
                    if (!P.Contains(":"))
                    {
                        P = Path.GetDirectoryName(Configuration.Configuration.project_path) + "\\" + P.Trim();
                    }
                    Configuration.Configuration.ldFileName = P;
                }
                else
                {
                    // A missing user script falls back to a generated one, counts a warning (not
                    // subject to the 50 cap here) and names the generated file in the log.
                    string targetLDFile = GenerateDefaultLd();
                    Configuration.Configuration.WarningCount++;
                    this.Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.Configuration.targetFile,
                        1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);

                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + targetLDFile);
                    Configuration.Configuration.ldFileName = targetLDFile;
                }
            }
            else
            {
                // When the user script is off, an existing Default.ld in OutputPath is reused as
                // is. The ROM/RAM properties therefore only affect the script when that file does
                // not yet exist.
                string defaultLd = Path.Combine(Configuration.Configuration.OutputPath, "Default.ld");
                string targetLDFile = "";
                if (File.Exists(defaultLd))
                {
                    targetLDFile = defaultLd;
                }
                else
                {
                    targetLDFile = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + targetLDFile);
                Configuration.Configuration.ldFileName = targetLDFile;

            }
            LogFile.LogMessage("LD文件完成");
            // Only the exact string "True" turns on the MagicoKit flags, include paths and
            // libraries below.
            string IniMagicoKit = Configuration.Configuration.IsMagicoKit;
            List<string> ldf = new List<string>();
            if (IniMagicoKit == "True")
            {

                // Adds extra compiler flags and the Include, Include_view and Lib folders under
                // the application's Configure\MagicoKitInclude directory.
                sPara += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";
                sPara += "-" + Configuration.Configuration.SearchOptions("GCCCInclude").paraname + "\"" +
                    Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include") + "\" ";

                sPara += "-" + Configuration.Configuration.SearchOptions("GCCCInclude").paraname + "\"" +
                    Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include_view") + "\" ";

                sPara += "-" + Configuration.Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" +
                    Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Lib") + "\" ";

            }
            // An empty string passes this test but appends nothing; " " alone is skipped.
            if (LinkerExtraOption != null && LinkerExtraOption != " ")
            {
                if (IniMagicoKit == "True")
                {
                    // For MagicoKit, every space-separated token containing "-l" is moved into ldf
                    // so it can follow the object files, and only the text before the first "-l"
                    // stays here. For example, "-Wl,-x -lfoo -static" keeps "-Wl,-x ", queues
                    // "-lfoo" and drops "-static".
                    string[] ldpara = LinkerExtraOption.Split(' ');
                    foreach (string s1 in ldpara)
                    {
                        if (s1.IndexOf("-l") >= 0)
                        {
                            ldf.Add(s1.Trim());
                        }                     
                    }
                    int end = LinkerExtraOption.IndexOf("-l");
                    sPara += end >= 0 ? LinkerExtraOption.Substring(0, end) : LinkerExtraOption;
                }
                else
                {
                    // Appended verbatim with no separator, so the value must end in a space, or
                    // the next option is joined to its last token.
                    sPara += LinkerExtraOption;
                }
            }

            // The LLVM toolchain also gets no startup files, a printed map, the enum-size warning
            // suppressed and Thumb code generation.
            if (Configuration.Configuration.tool_chain_type == Configuration.Configuration.ToolChainType.TC_LLVM)
            {
                sPara += "-nostartfiles -Xlinker --print-map ";
                sPara += "-Xlinker --no-enum-size-warning ";
                sPara += "-mthumb  -mthumb-interwork ";
            }

            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] items_include = UserCInclude.Split(',');

                foreach (string item_include in items_include)
                {
                    string one_item = item_include;
                    if (one_item != " " && one_item != "")
                    {
                        string includePath = one_item;

                        // Strips every trailing backslash, e.g. "inc\\" becomes "inc", so the
                        // closing quote added below is not escaped by a backslash. Entries are not
                        // trimmed first, so a trailing space stops the stripping.
                        while (includePath[includePath.Length - 1] == '\\')
                        {
                            includePath = includePath.Substring(0, includePath.Length - 1);
                        }

                        //只允许绝对路径，相对路径自动添加工程根目录为前缀
                        if (!includePath.Contains(":"))
                            includePath = Path.GetDirectoryName(Configuration.Configuration.project_path) + "\\" + includePath.Trim();

                        sPara += "-" + Configuration.Configuration.SearchOptions("GCCCInclude").paraname + "\"" +  includePath.Trim() + "\" ";
                    }
                }
            }
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                string[] items_library_include = UserLibraryInclude.Split(',');

                foreach (string item_library_include in items_library_include)
                {
                    string one_item = item_library_include;
                    if (one_item != " " && one_item != "")
                    {
                        string LibraryIncludePath = one_item;

                        // Same trailing-backslash stripping and project-relative resolution as the
                        // include directories, emitted with the GCCLibraryInclude parameter name.
                        while (LibraryIncludePath[LibraryIncludePath.Length - 1] == '\\')
                        {
                            LibraryIncludePath = LibraryIncludePath.Substring(0, LibraryIncludePath.Length - 1);
                        }

                        //只允许绝对路径，相对路径自动添加工程根目录为前缀
                        if (!LibraryIncludePath.Contains(":"))
                            LibraryIncludePath = Path.GetDirectoryName(Configuration.Configuration.project_path) + "\\" + LibraryIncludePath.Trim();

                        sPara += "-" + Configuration.Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + LibraryIncludePath.Trim() + "\" ";
                    }
                }
            }
            //库文件
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                string[] items_library = UserLibrary.Split(',');

                foreach (string item_library in items_library)
                {
                    string one_item = item_library;
                    if (one_item != " " && one_item != "")
                    {
                        // Each library name is trimmed and passed after the GCCLibrary parameter
                        // name, separated by a space.
                        sPara += "-" + Configuration.Configuration.SearchOptions("GCCLibrary").paraname + " " + one_item.Trim() + " ";
                    }
                }
            }

            LogFile.LogMessage("UserLibrary完成");
            // --gc-sections works with -ffunction-sections and -fdata-sections above to drop
            // unreferenced code and data. The map file is written next to targetFile with a .map
            // extension.
            sPara += " -T \"" + Configuration.Configuration.ldFileName + "\" ";
            sPara += "-Wl,--gc-sections ";
            sPara += "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.Configuration.targetFile,".map") + "\" ";

            //处理obj文档    
            string objstr = "";
            // Each of the four item lists is optional; every item contributes its quoted FullPath,
            // in the order cpp_items, c_items, S_items, o_items.
            if (Configuration.Configuration.cpp_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.cpp_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");
            if (Configuration.Configuration.c_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.c_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.Configuration.S_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.S_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.Configuration.o_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.o_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");
            string projectName = Path.ChangeExtension(Configuration.Configuration.targetFile, ".elf");
            // The output .elf and the objects come before the libraries appended next, so the
            // linker sees the references from the objects before it searches the libraries.
            sPara += "-o \"" + projectName + "\" " + objstr;

            //添加库文件
            foreach (ITaskItem item in Configuration.Configuration.lib_items)
            {
                string s1 = System.IO.Path.GetFileNameWithoutExtension(item.GetMetadata("FullPath"));
                if (s1.StartsWith("lib"))
                {
                    s1 = s1.Substring(3);
                }
                sPara += " -l" + s1 + " ";
            }
            // MagicoKit libraries go first, followed by the "-l" tokens taken out of
            // LinkerExtraOption, preserving their order.
            if (IniMagicoKit == "True")
            {
                sPara += " -lBattleArea -lPicturePuzzle -lES_MagicoKit_Go -lbasic_type_v7m ";
                foreach (string item in ldf)
                {
                    sPara += " " + item + " ";
                }
            }

            // The nano C/C++ runtime libraries and nosys are always added last, after every user
            // library.
            sPara += "  -lstdc++_nano -lc_nano -lg_nano -lnosys ";
            return sPara;
        }

        /// <summary>
        /// Builds the RISC-V link command line. It differs from GetParameters in taking -march
        /// directly from the processor name and -mabi from Util.GetRV32mabi, adding no toolchain
        /// include paths and no MagicoKit handling, and appending the default libraries only when
        /// the finished string mentions neither -nodefaultlibs nor -nostdlib. It has the same side
        /// effects on OptimizationLevel, ldFileName and Default.ld.
        /// </summary>
        public string GetRV32Parameters()
        {
            LogFile.LogMessage("生成编译参数");
            //编译参数

            string sParam = "";
            string sMabi = Util.GetRV32mabi(Configuration.Configuration.processor);


            // The processor string is used verbatim as the ISA name, and the ABI derived from it
            // is reused below for the library search directories.
            sParam += string.Format(" -march={0} -mabi={1} ", Configuration.Configuration.processor, sMabi);

            //处理c预处理定义
            if (GccCPPDefine != null)
            {
                string[] items = GccCPPDefine.Split(',');
                foreach (string item in items)
                {
                    if (item != "" && item != " ")
                    {
                        sParam += " -" + Configuration.Configuration.SearchOptions("GCCCPPDefine").paraname + item.Trim() + " ";
                    }
                }
            }

            // Same optimisation selection as the ARM builder; OptimizationSelect must be non-null.
            if (OptimizationSelect.Trim() != "")
            {
                Configuration.Configuration.OptimizationLevel = OptimizationSelect.Trim();
            }
            else
            {
                Configuration.Configuration.OptimizationLevel = Configuration.Configuration.SearchOptions("GCCOptimizationSelect").paraname + Configuration.Configuration.SearchOptions("GCCOptimizationSelect").defaultval;
            }

            sParam += " -" + Configuration.Configuration.OptimizationLevel + " ";
            sParam += " -gdwarf-3 ";
            // Medium-any code model and an 8-byte small-data limit for the generated code.
            sParam += " -mcmodel=medany -msmall-data-limit=8 ";
            sParam += " -fmessage-length=0 -fsigned-char -ffunction-sections -fdata-sections -fno-move-loop-invariants ";

            //.LD文件
            if (Configuration.Configuration.InputSwitch(UseUserLDFile, Configuration.Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // Linker script selection identical to GetParameters: a user file if present,
                // otherwise a generated script with a warning, or an existing or generated
                // Default.ld when the user script is off.
                if (File.Exists(LDFilePath))
                {
                    string P = LDFilePath.Trim();
                    if (!P.Contains(":"))
                    {
                        P = Path.GetDirectoryName(Configuration.Configuration.project_path) + "\\" + P.Trim();
                    }
                    Configuration.Configuration.ldFileName = P;
                }
                else
                {
                    string targetLDFile = GenerateDefaultLd();
                    Configuration.Configuration.WarningCount++;
                    this.Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.Configuration.targetFile,
                        1, 1, 0, 0, LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);

                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + targetLDFile);
                    Configuration.Configuration.ldFileName = targetLDFile;
                }
            }
            else
            {
                string defaultLd = Path.Combine(Configuration.Configuration.OutputPath, "Default.ld");
                string targetLDFile = "";
                if (File.Exists(defaultLd))
                {
                    targetLDFile = defaultLd;
                }
                else
                {
                    targetLDFile = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + targetLDFile);
                Configuration.Configuration.ldFileName = targetLDFile;
            }

            LogFile.LogMessage("LD文件完成");

            //处理链接参数
            if (LinkerExtraOption != null)
                sParam += LinkerExtraOption;
            //头文件路径
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                string[] items_include = UserCInclude.Split(',');

                foreach (string item_include in items_include)
                {
                    string one_item = item_include;
                    if (one_item != " " && one_item != "")
                    {
                        string includePath = one_item;

                        // Same trailing-backslash stripping and project-relative resolution as in
                        // GetParameters.
                        while (includePath[includePath.Length - 1] == '\\')
                        {
                            includePath = includePath.Substring(0, includePath.Length - 1);
                        }

                        //只允许绝对路径，相对路径自动添加工程根目录为前缀
                        if (!includePath.Contains(":"))
                            includePath = Path.GetDirectoryName(Configuration.Configuration.project_path) + "\\" + includePath.Trim();
                        sParam += "-" + Configuration.Configuration.SearchOptions("GCCCInclude").paraname +
                            "\"" +  includePath.Trim() + "\" ";
                    }
                }
            }
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                string[] items_library_include = UserLibraryInclude.Split(',');

                foreach (string item_library_include in items_library_include)
                {
                    string one_item = item_library_include;
                    if (one_item != " " && one_item != "")
                    {
                        string LibraryIncludePath = one_item;

                        while (LibraryIncludePath[LibraryIncludePath.Length - 1] == '\\')
                        {
                            LibraryIncludePath = LibraryIncludePath.Substring(0, LibraryIncludePath.Length - 1);
                        }

                        //只允许绝对路径，相对路径自动添加工程根目录为前缀
                        if (!LibraryIncludePath.Contains(":"))
                            LibraryIncludePath = Path.GetDirectoryName(Configuration.Configuration.project_path) + "\\" + LibraryIncludePath.Trim();

                        sParam += "-" + Configuration.Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" +
                            LibraryIncludePath.Trim() + "\" ";
                    }
                }
            }

            LogFile.LogMessage("UserLibraryInclude完成");
            //库文件
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                string[] items_library = UserLibrary.Split(',');

                foreach (string item_library in items_library)
                {
                    string one_item = item_library;
                    if (one_item != " " && one_item != "")
                    {
                        sParam += "-" + Configuration.Configuration.SearchOptions("GCCLibrary").paraname +
                            " " + one_item.Trim() + " ";
                    }
                }
            }

            // C++ runtime features are turned off and startup files are omitted here.
            sParam += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            sParam += " -nostartfiles -Xlinker ";
            LogFile.LogMessage("UserLibrary完成");
            // Linker script, section garbage collection and map file, as in the ARM builder.
            sParam += " -T \"" + Configuration.Configuration.ldFileName + "\" ";
            sParam += "-Wl,--gc-sections ";
            sParam += "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.Configuration.targetFile,".map") + "\" ";

            //处理obj文档    
            string objstr = "";
            // Object inputs are gathered in the same order as GetParameters: cpp_items, c_items,
            // S_items, o_items.
            if (Configuration.Configuration.cpp_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.cpp_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");
            if (Configuration.Configuration.c_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.c_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.Configuration.S_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.S_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            if (Configuration.Configuration.o_items != null)
            {
                foreach (ITaskItem item in Configuration.Configuration.o_items)
                {
                    objstr += "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");

            string projectName = Path.ChangeExtension(Configuration.Configuration.targetFile, ".elf");
            sParam += "-o \"" + projectName + "\" " + objstr;

            //判断是否使用了标准库
            if (!sParam.Contains("-nodefaultlibs") && !sParam.Contains("-nostdlib"))
            {
                string gcc_lib_path = "-lgcc";

                // Adds libgcc with its search directory
                // gcc_bin\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<mabi>, so the multilib
                // folder follows the selected ISA and ABI.
                sParam += gcc_lib_path
                    + " -L\""
                    + Path.Combine(Configuration.Configuration.gcc_bin + "\\..\\lib\\gcc",
                       Configuration.Configuration.GCC_Name,
                       Configuration.Configuration.GCC_Version,
                       Configuration.Configuration.processor,
                       sMabi)
                    + "\" ";


                // The C/C++ runtime libraries are searched in
                // gcc_bin\..\<GCC_Name>\lib\<processor>\<mabi>.
                sParam += "-lstdc++ -lc_nano -lg_nano -lnosys  "
                    + " -L\"" + Path.Combine(Configuration.Configuration.gcc_bin + "\\..",
                        Configuration.Configuration.GCC_Name,
                        "lib", Configuration.Configuration.processor,
                        sMabi) + "\" ";


            }

            return sParam;
        }

        /// <summary>
        /// Callback for every tool process. It locks on the task so output from several calls is
        /// printed in order, echoes the process text, discards the stdout queue, and parses the
        /// stderr queue line by line. A header line matched by err1 or war2 starts a pending
        /// diagnostic, the lines after it are appended, and a line containing '^' logs the pending
        /// item as an error or a warning.
        /// </summary>
        public void Print(CProcess p)
        {
            try
            {
                lock (this)
                {
                    //单元测试等用例采用异步方式打印可能乱码，故采用同一方式打印保证有序
                    Log.LogMessage(MessageImportance.High, p.PrintStandardOuputError());

                    //消费掉输出
                    //但不是所有的编译器都有意义
                    while (p.OutputQ.Count > 0)
                    {
                        string s1 = p.OutputQ.Dequeue();
                    }

                    // Holds the pending diagnostic across loop iterations; it is reset only by a
                    // gccerrh line or replaced by a new header.
                    ErrorInfo error = null;
                    while (p.ErrorQ.Count > 0)
                    {
                        string line = p.ErrorQ.Dequeue();
                        Match m1 = err1.Match(line);
                        Match w1 = war2.Match(line);

                        Match geh = gccerrh.Match(line);
                        Match geh2 = gccerrh2.Match(line);

                        // A "file:line:" line with nothing after it clears the pending diagnostic,
                        // so the lines that follow are not attached to it.
                        if (geh.Success)
                        {
                            //极个别情况没有行号
                            error = null;
                            continue;
                        }

                        if (m1.Success)
                        {
                            String message = m1.Result("${message}");
                            String file = m1.Result("${file}");

                            // When a header match captured no line or column, int.Parse throws,
                            // and the outer catch ends processing of the remaining queued lines
                            // for this call.
                            int lineNumber = int.Parse(m1.Result("${line}"));
                            int column = int.Parse(m1.Result("${column}"));
                            String er = m1.Result("${error}");

                            // For err1 matches the Type text contains "error", and for war2
                            // matches it contains "warning"; that decides how the '^' line below
                            // logs the item.
                            error = new ErrorInfo(er, file, lineNumber, column, message, "");
                            continue;
                        }

                        if (w1.Success)
                        {
                            String message = w1.Result("${message}");
                            String file = w1.Result("${file}");

                            int lineNumber = int.Parse(w1.Result("${line}"));
                            int column = int.Parse(w1.Result("${column}"));
                            String er = w1.Result("${warning}");

                            error = new ErrorInfo(er, file, lineNumber, column, message, "");
                            continue;
                        }

                        if (geh2.Success)
                        {
                            String message = geh2.Result("${message}");

                            //找出文件名和路径
                            Regex rx = new Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)",
                                RegexOptions.Compiled);
                            String file = rx.Match(line).Value;

                            error = new ErrorInfo("Error", file, 1, 0, message, "");
                            if (Configuration.Configuration.ErrorCount < 50)
                            {
                                Configuration.Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, error.FileName, error.Line,
                                      error.Column, error.Line, error.Column, error.Information);
                            }
                            continue;
                        }

                        // Lines arriving while no diagnostic is pending are dropped; otherwise
                        // they build up the message text, e.g. the quoted source line.
                        if (error != null)
                        {
                            error.Information += "\n" + line;
                        }
                        else
                        {
                            continue;
                        }

                        // The caret line under the source marks the end of a diagnostic. Errors
                        // and warnings each have their own cap of 50, shared through Configuration
                        // across tasks.
                        if (line.Contains("^"))
                        {
                            if (error.Type.Contains("error"))
                            {
                                if (Configuration.Configuration.ErrorCount < 50)
                                {
                                    Configuration.Configuration.ErrorCount++;
                                    Log.LogError(string.Empty, string.Empty, string.Empty, error.FileName, error.Line,
                                        error.Column, error.Line, error.Column, error.Information);
                                }
                            }
                            else if (error.Type.Contains("warning"))
                            {
                                if (Configuration.Configuration.WarningCount < 50)
                                {
                                    Configuration.Configuration.WarningCount++;
                                    Log.LogWarning(string.Empty, string.Empty, string.Empty, error.FileName, error.Line,
                                       error.Column, error.Line, error.Column, error.Information);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Parsing failures are logged rather than rethrown, so a bad line never fails the
                // link step by itself.
                Utils.LogException(ex);
            }

        }

        /// <summary>
        /// Matches an optionally drive-rooted path, optional ":line" and ":column" parts, and then
        /// text containing "error" or "Error", with the rest of the line as the message.
        /// </summary>
        private Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Same shape as err1, but it keys on "warning" or "Warning" and allows backslash-separated
        /// directory parts.
        /// </summary>
        private Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)", RegexOptions.Compiled);

        private Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Matches only a line that ends right after "drive-path.ext:line:", where the extension is
        /// a single letter H, C or S in either case.
        /// </summary>
        private Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches "name: error: message" where the name is letters, digits, dashes or spaces; the
        /// first ":" must follow the name directly.
        /// </summary>
        private Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)",
            RegexOptions.Compiled);
        private Regex gccerrl = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Builds a linker script from the Default_MagicoKit.ld or Default_CPP.ld template under
        /// the application's Configure folder. It replaces $$$FLASH$$$ and $$$RAM$$$ with MEMORY
        /// lines for the ROM and RAM regions, overwrites OutputPath\Default.ld and returns that
        /// path.
        /// </summary>
        public string GenerateDefaultLd()
        {
            string defaultLdPath;

            if (Configuration.Configuration.IsMagicoKit == "True")
            {
                defaultLdPath = Path.Combine(Application.StartupPath, "Configure\\Default_MagicoKit.ld");
            }
            else
            {
                defaultLdPath = Path.Combine(Application.StartupPath, "Configure\\Default_CPP.ld");
            }

            string content = File.ReadAllText(defaultLdPath);

            int iStartRom;
            Dictionary<string, Tuple<string, string>> romInfos;
            Dictionary<string, List<string>> ramInfos;
            // An integer StartupRom means the memory settings arrive in encoded form; anything
            // else, including null, takes the plain single-region path below.
            if (int.TryParse(StartupRom, out iStartRom))
            {

                try
                {
                    // '$' characters and spaces are trimmed from both ends before decoding. Any
                    // exception, including a null RomStartAddress, switches to the plain-region
                    // fallback in the catch block.
                    romInfos = (Dictionary<string, Tuple<string, string>>)
                        GccGenH.Decode(RomStartAddress.Trim(new char[2] { '$', ' ' }),
                        typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch
                {
                    romInfos = new Dictionary<string, Tuple<string, string>>();

                    if (RomSize != null && RomSize.Trim() != "")
                    {
                        // When RomSize is given, RomStartAddress is used as the ROM1 origin text,
                        // so it must hold a hex number for the parsing below.
                        romInfos["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        // Defaults are ROM1 at 0x0 with DefaultRomSize and RAM1 at 0x20000000 with
                        // DefaultRamSize. ROM2, ROM3, RAM2 and RAM3 are added with a length of
                        // 0x0, so the template always receives three FLASH and three RAM lines.
                        romInfos["ROM1"] = new Tuple<string, string>("0x0", Configuration.Configuration.DefaultRomSize);
                    }
                    if (RamSize != null && RamSize.Trim() != "")
                    {
                        romInfos["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        romInfos["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.Configuration.DefaultRamSize);
                    }
                    romInfos["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    romInfos["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    romInfos["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    romInfos["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }

                try
                {
                    ramInfos = (Dictionary<string, List<string>>)
                        GccGenH.Decode(RamFiles.Trim(new char[2] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
                }
                catch
                {
                    // Any decoding failure, including a null RamFiles, falls back to empty file
                    // lists for every region.
                    ramInfos = null;
                }
                if (ramInfos == null)
                {
                    ramInfos = new Dictionary<string, List<string>>();
                    ramInfos["RAM1"] = new List<string>();
                    ramInfos["RAM2"] = new List<string>();
                    ramInfos["RAM3"] = new List<string>();
                    ramInfos["ROM1"] = new List<string>();
                    ramInfos["ROM2"] = new List<string>();
                    ramInfos["ROM3"] = new List<string>();
                }
            }
            else
            {
                // Plain path: it builds the same six regions as the fallback above from
                // RomStartAddress, RomSize, RamStartAddress and RamSize.
                iStartRom = 1;
                romInfos = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                {
                    romInfos["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    romInfos["ROM1"] = new Tuple<string, string>("0x0", Configuration.Configuration.DefaultRomSize);
                }
                if (RamSize != null && RamSize.Trim() != "")
                {
                    romInfos["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    romInfos["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.Configuration.DefaultRamSize);
                }
                romInfos["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                romInfos["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                romInfos["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                romInfos["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");

                ramInfos = new Dictionary<string, List<string>>();
                ramInfos["RAM1"] = new List<string>();
                ramInfos["RAM2"] = new List<string>();
                ramInfos["RAM3"] = new List<string>();
                ramInfos["ROM1"] = new List<string>();
                ramInfos["ROM2"] = new List<string>();
                ramInfos["ROM3"] = new List<string>();
                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    // Each ';'-separated entry is added to RAM1's list without trimming, so "a.o;
                    // b.o" stores " b.o".
                    foreach (string g in RamFiles.Trim().Split(';'))
                    {
                        ramInfos["RAM1"].Add(g);
                    }
                }
            }

            string texts1 = "";
            foreach (KeyValuePair<string, Tuple<string, string>> item in romInfos)
            {
                // Region names containing "ROM" become FLASH lines; Substring(3) keeps the suffix,
                // so "ROM2" becomes "FLASH2". Lines follow the dictionary's enumeration order.
                if (item.Key.Contains("ROM"))
                {
                    //起始地址按4字节对齐
                    uint origin = Convert.ToUInt32(item.Value.Item1.Trim(), 16);
                    uint alignedOrigin = (origin + 3u) / 4u * 4u;
                    string originText = alignedOrigin != origin ? "0x" + Convert.ToString((long)alignedOrigin, 16) : item.Value.Item1;
                    //  FLASH1 (rx)  : ORIGIN = 0x0, LENGTH = 256K
                    string aaString = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", item.Key.Substring(3), originText, item.Value.Item2);
                    texts1 += aaString;
                }

            }

            // Only the exact $$$FLASH$$$ marker is replaced; a template without it is left
            // unchanged for this part.
            content = content.Replace(@"$$$FLASH$$$", texts1);

            string texts2 = "";
            foreach (KeyValuePair<string, Tuple<string, string>> item in romInfos)
            {
                // Region names containing "RAM" become RAM lines with the same 4-byte origin
                // rounding; for example, "RAM1" at 0x20000002 is emitted as 0x20000004.
                if (item.Key.Contains("RAM"))
                {
                    //起始地址按4字节对齐
                    uint origin = Convert.ToUInt32(item.Value.Item1.Trim(), 16);
                    uint alignedOrigin = (origin + 3u) / 4u * 4u;
                    string originText = alignedOrigin != origin ? "0x" + Convert.ToString((long)alignedOrigin, 16) : item.Value.Item1;
                    // RAM1  (wx)  : ORIGIN = 0x20000000, LENGTH = 32K
                    string aaString = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", item.Key.Substring(3), originText, item.Value.Item2);
                    texts2 += aaString;
                }
            }
            content = content.Replace(@"$$$RAM$$$", texts2);

            // This is the same OutputPath\Default.ld that the parameter builders check for, so a
            // later build with the user script off reuses this file.
            string outputFile = Configuration.Configuration.OutputPath + "\\Default.ld";
            File.WriteAllText(outputFile, content);

            return outputFile;
        }
    }
}
