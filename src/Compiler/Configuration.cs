/*
 * Holds the build's shared settings as static fields: tool names, tool and include paths, project
 * details, task item arrays and shared lookup tables. The static constructor fills IICList from an
 * ini file before any member is first used. Initial builds a CompileOption and copies its paths
 * and tool settings into the fields, then derives the clang and include paths from the GCC bin
 * folder. project_path should be set before Initial, since Initial passes it to GetDependentLibs.
 * ReadOption copies the parameters of one category into taskOptions, and SearchOptions then looks
 * them up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Build.Utilities;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Build.Framework;

namespace Compiler
{
    public class Configuration
    {
        #region 定义类型   
        public const string CortexM0 = "Cortex-M0";
        public const string CortexM3 = "Cortex-M3";
        public const string CortexM7 = "Cortex-M7";
        /// <summary>
        /// One compile parameter copied by ReadOption from a CompileOption.ParaList entry; every
        /// field is kept as the raw string from that entry.
        /// </summary>
        public class Options
        {
            public string optionname;
            public string valtype;
            public string defaultval;
            public string contype;
            public string ishow;
            public string paraname;
            public string ext;
            public string textlist;

        }

        public class Switch
        {
            /// <summary>
            /// The texts that InputSwitch compares option values against, so a switch counts as on
            /// only when its text equals "True".
            /// </summary>
            public static string On = "True";
            public static string Off = "False";
        }
        #endregion   
        static bool coherence = true;
        
        /// <summary>
        /// The ParaList from the most recent ReadOption call, replaced on each call.
        /// </summary>
        static List<global::Configuration.Parameter> parameters;
        #region 变量定义
        internal static int ErrorCount = 0;
        internal static int WarningCount = 0;
        #region 编译器
        //hicc参数名称
        public static string hicpExeName = "hicp.exe";
        public static string hrccExeName = "hrcc.exe";
        public static string esccExeName = "clang.exe";
        public static string hrcoExeName = "hrco.exe";
        public static string escoExeName = "llvm-lto.exe";
        //hasm议参数名称
        public static string hasmExeName = "hasm.exe";
        public static string esasmExeName = "esasm.exe";
        public static string hlinkExeName = "hlink.exe";
        public static string eslinkExeName = "esld.exe";
        public static string hdasmExeName = "HDASM.exe";
        public static string idbExeName = "idb.exe";

        /// <summary>
        /// Filled by ReadOption and searched by SearchOptions; it is never cleared here, so
        /// repeated ReadOption calls add more entries and SearchOptions returns the first one whose
        /// name matches.
        /// </summary>
        public static List<Options> taskOptions = new List<Options>();

        public static DateTime compiler_time;
        public static string project_path;
        //编译器工程配置文件
        public static string option_path;
        //hrco中间文件依赖
        public static string hrco_depends = "";
        //hlink中间文件依赖
        public static string hlink_depends = "";
        //源文件到hlink中间文件依赖
        public static string hasm_to_hlink_depends = "";
        //库依赖文件
        public static string LibDependences = "";


        //hicc路径
        public static string c_bin_path;
        //库碎片路径
        public static string c_library_path;
        //脚本路径
        public static string c_script_path;
        //include路径
        public static string hicc_sysinclude;
        public static string hasm_sysinclude;
        //预处理器路径
        public static string c_ext_processor_path;

        public static string asm_bin_path;
        public static string asm_include_path;
        public static string asm_script_path;
        public static string asm_ext_processor_path;

        //GCC Bin 路径
        public static string gcc_bin = "";
        public static string llvm_bin = "";
        public static string CC = "";
        public static string llvm_CC = "";
        public static string OBJCOPY = "";
        public static string OBJDUMP = "";
        public static string SIZE = "";
        public static string llvm_size = "";
        public static string SizeText = "";

        public static string IsMagicoKit = "False";
        public static string DefaultRamSize = "";
        public static string DefaultRomSize = "";
        public static bool DoneGenO = false;
        /// <summary>
        /// Stays null until Initial replaces it with a new list of include folders.
        /// </summary>
        public static List<string> llvm_sys_include = null;

        public enum ToolChainType
        {
            TC_LLVM = 0,
            TC_GCC = 1,
            TC_ES32CC = 2
        }

        /// <summary>
        /// LLVM is the toolchain until other code assigns another value.
        /// </summary>
        public static ToolChainType tool_chain_type = ToolChainType.TC_LLVM;
        public static string BuildSingleFile = null;

        public static string LIBGEN;
        public static string STRIP;
        public static string GPP;
        public static string GCC_Name;
        public static string GCC_Version;

        #endregion
        //工程信息
        public static string processor;
        public static string OptimizationLevel = "O0";
        public static string ProjectName;
        public static string OutputPath;
        public static string ProjectType;
        //预处理只对进行一个单独文件时起作用
        public static bool preprocessIsolated = true;
        public static string preParameters = "";
        public static List<string> source_items;
        //文件对应项
        public static ITaskItem[] c_items;
        public static ITaskItem[] asm_items;
        public static ITaskItem[] obj_items;
        public static ITaskItem[] S_items;
        public static ITaskItem[] o_items;
        public static ITaskItem[] hicp_items;
        public static ITaskItem[] cpppre_items;
        public static ITaskItem[] lib_items;
        public static List<string> o_rebuild = new List<string>();
        
        //文件类型对应变量
        public static string[] asm_files;
        public static string[] obj_files;
        public static string[] lkr_files;
        public static ITaskItem[] cpp_items;


        public static string hrcoCompiledFile;
        public static string targetFile = "";
        //预处理中间文件时用安全同步
        public static object SafeVisitor = new System.Object();
        public static Dictionary<string, List<string>> dependence = new Dictionary<string, List<string>>();
        public static Dictionary<string, List<string>> Error = new Dictionary<string, List<string>>();
        /// <summary>
        /// One shared comparer instance for building case-insensitive collections.
        /// </summary>
        public static IgnoreCaseCompare iCompare = new IgnoreCaseCompare();
        public static List<string> IICList = new List<string>();
        /// <summary>
        /// Computed once when the type is initialised, as the folder of the running assembly
        /// followed by "\Log\Compiler"; ExceptionShoot writes its files here.
        /// </summary>
        public static string LogDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log\\Compiler";
        public static string ldFileName = "";
        private static string linkReserved;
        private static string stackReserved;
        public static string LinkReserved
        {
            get { return linkReserved; }
            set { linkReserved = value; }
        }
        public static string StackReserved
        {
            get { return stackReserved; }
            set { stackReserved = value; }
        }
            
        #endregion


        /// <summary>
        /// Every path taken from CompileOption has '/' changed to '\', so later string joins with
        /// "\\" give uniform Windows paths.
        /// </summary>
        public static void Initial()
        {
            global::Configuration.CompileOption co = new global::Configuration.CompileOption();
            //给工具路径赋值
            c_bin_path = co.CBinPath.Replace('/', '\\');
            c_library_path = co.CLibrayPath.Replace('/', '\\');
            c_script_path = co.CScriptPath.Replace('/', '\\');
            c_ext_processor_path = Path.Combine(c_bin_path, "processors");
            hicc_sysinclude = co.CIncludePath.Replace('/', '\\');
            hasm_sysinclude = co.CASMPath.Replace('/', '\\');

            //汇编参数赋值
            asm_bin_path = co.ASMBinPath.Replace('/', '\\');
            asm_include_path = co.ASMInludePath.Replace('/', '\\');
            asm_script_path = co.ASMScriptPath.Replace('/', '\\');
            asm_ext_processor_path = Path.Combine(asm_bin_path, "processors");
            //处理器型号
            processor = co.Processor;

            gcc_bin = co.GCCBin.Replace('/', '\\');
            CC = co.GCCExe.Replace('/', '\\');
            OBJCOPY = co.ObjCopy.Replace('/', '\\');
            OBJDUMP = co.ObjDump.Replace('/', '\\');
            SIZE = co.Size.Replace('/', '\\');

            // Both out arguments overwrite DefaultRomSize and DefaultRamSize, and LibDependences
            // is overwritten on the next line using the current project_path.
            co.GetSizeInfo(out DefaultRomSize, out DefaultRamSize);
            co.GetDependentLibs(project_path, out LibDependences);

            LIBGEN = co.ArExe;
            STRIP = co.StripExe;
            GPP = co.GppExe;
            GCC_Version = co.GCCVersion;
            GCC_Name = co.GCCName;

            llvm_sys_include = new List<string>();

            // Takes the parent of the GCC bin folder: "D:\gcc\bin\" is trimmed to "D:\gcc\bin",
            // the last segment is cut to give "D:\gcc", and llvm_bin becomes "D:\gcc\clang".
            String gcc_bin_path = gcc_bin.Trim();

            // Without removing a trailing backslash, the cut below would drop only that backslash
            // and leave the bin folder itself.
            if (gcc_bin_path.EndsWith(@"\"))
            {
                gcc_bin_path = gcc_bin_path.Substring(0, gcc_bin_path.Length - 1);
            }
            // A path with no backslash is left whole, so the clang folder is then built under that
            // string.
            if( gcc_bin_path.LastIndexOf('\\') != -1 )
            {
                gcc_bin_path = gcc_bin_path.Substring(0, gcc_bin_path.LastIndexOf('\\'));
            }
           
            llvm_bin = gcc_bin_path + "\\clang";
            llvm_CC = llvm_bin + "\\clang.exe";
            llvm_size = llvm_bin + "\\llvm-size.exe";

            // Folders are added in this order, GCC target headers first and the application's own
            // Configure folders after them, so the list order is the search order for anything
            // that walks it.
            llvm_sys_include.Add(gcc_bin_path + "\\arm-none-eabi\\include");
            llvm_sys_include.Add(gcc_bin_path + "\\lib\\gcc\\arm-none-eabi\\4.7.2\\include");
            llvm_sys_include.Add(Path.Combine(Application.StartupPath, @"Configure\include"));
            llvm_sys_include.Add(gcc_bin_path + "\\arm-none-eabi\\cmsis_core");
            llvm_sys_include.Add(Path.Combine(Application.StartupPath, @"Configure\include\cmsis_core"));
        }

        /// <summary>
        /// Runs once, before the first use of any member, so IICList is filled before any code
        /// reads it.
        /// </summary>
        static Configuration()
        {
            LoadIICProcessors();
        }


        private static void LoadIICProcessors()
        {
            // When the file is missing IICList stays empty; blank lines are skipped, and other
            // lines are added exactly as read, without trimming.
            string iicFile = (Application.StartupPath + "\\Extensions\\Application\\IICSpec.ini");
            if (!File.Exists(iicFile)) return;

            string[] iiclist = File.ReadAllLines(iicFile);
            foreach (string s in iiclist)
            {
                if (s.Trim() == "") continue;
                IICList.Add(s);
            }
        }

        /// <summary>
        /// A null input falls back to the default, which must equal "True" exactly; a non-null
        /// input is trimmed and then compared case-sensitively, so " True " gives true but "true"
        /// gives false.
        /// </summary>
        public static bool InputSwitch(String inputVal, String defaultVal)
        {
            if (inputVal == null && defaultVal == Configuration.Switch.On)
                return true;
            else if (inputVal != null && inputVal.Trim() == Configuration.Switch.On)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Each call builds a fresh CompileOption and adds the parameters whose category equals
        /// task to taskOptions, leaving earlier entries in place.
        /// </summary>
        public static void ReadOption(string task)
        {
            global::Configuration.CompileOption co = new global::Configuration.CompileOption();
            parameters = co.ParaList;
            foreach (var item in parameters)
            {
                if (item.category == task)
                {
                    Options io = new Options();
                    io.optionname = item.para_name;
                    io.valtype = item.value_type;
                    io.defaultval = item.default_value;
                    io.contype = item.control_type;
                    io.ishow = item.ishow;
                    io.paraname = item.para;
                    io.ext = item.other;
                    io.textlist = item.text_list;
                    taskOptions.Add(io);
                }
            }
        }

        /// <summary>
        /// Linear search with an exact, case-sensitive name match that returns the first hit, or
        /// null when nothing matches.
        /// </summary>
        public static Options SearchOptions(string optionname)
        {
            if (taskOptions == null) return null;

            foreach (var item in taskOptions)
            {
                if (item.optionname == optionname)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// The file name is DateTime.Now in the current culture's format, with '/', space and ':'
        /// turned into '-'. Two exceptions logged within the same second write to the same name,
        /// and the later one replaces the earlier.
        /// </summary>
        public static void ExceptionShoot(Exception e)
        {
            if (!Directory.Exists(LogDirectory)) Directory.CreateDirectory(LogDirectory);
            string fileName = LogDirectory + @"\" + DateTime.Now.ToString().Replace('/', '-').Replace(' ', '-').Replace(':', '-');
            // The stack trace is written first, then the message.
            File.WriteAllText(fileName, e.StackTrace + ":\n" + e.Message);
        }

        /// <summary>
        /// A case-insensitive test for "RV32" anywhere in the processor name; processor must be
        /// set, for example by Initial, before this is called.
        /// </summary>
        public static bool IsRV32()
        {
            return processor.ToUpper().Contains("RV32");
        }
    }



}
