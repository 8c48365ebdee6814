/*
 * Loads the compile settings from a JSON file in the program folder into a private Settings object
 * and exposes them as tool paths, processor values, default sizes and the option table. Each
 * tool-path property resolves its key through ToolPath on every read, so relative entries are
 * anchored to the program folder. The static constructor builds one instance the first time the
 * type is used and copies the gcc and objdump paths and HRType into statics. The first access to
 * any static here, Compiling included, therefore reads the settings file. If that read or parse
 * throws, the type is unusable for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Configuration
{
    /// <summary>
    /// IDE 的编译配置，读自程序目录下的 Configure\CompileOption.json。相对路径以程序目录为准，
    /// 例如 "toolchain\bin" 是程序目录下捆绑的工具链。
    /// </summary>
    public class CompileOption
    {
        /// <summary> IDE 正在编译时为 true。 </summary>
        public static bool Compiling;
        /// <summary> 链接文件编辑器用来编译和分析 C 文件的 gcc 与 objdump。 </summary>
        public static string gcc_ld;
        /// <summary>
        /// Set by the static constructor from the ObjDump entry; it is "" when that key is missing.
        /// </summary>
        public static string obj_ld;
        /// <summary> HR 8 位项目的编译器类型，"ESCC" 时使用 ES 链接器。 </summary>
        public static string HRType;

        public static string SettingsFile
        {
            // Application.StartupPath is the folder of the running executable, so the file is
            // found there whatever the current directory is.
            get { return Path.Combine(Application.StartupPath, "Configure", "CompileOption.json"); }
        }

        /// <summary>
        /// Json.NET matches the file's keys to these field names; a key that is absent leaves Paths
        /// and Parameters as their empty initial collections and the strings null.
        /// </summary>
        private class Settings
        {
            public Dictionary<string, string> Paths = new Dictionary<string, string>();
            public string Processor;
            public string RomSize;
            public string RamSize;
            public string HRType;
            public string GCCName;
            public string GCCVersion;
            public List<Parameter> Parameters = new List<Parameter>();
        }

        /// <summary>
        /// Filled once per instance; a later edit to the file is seen only by a new CompileOption.
        /// </summary>
        private readonly Settings settings;

        static CompileOption()
        {
            CompileOption co = new CompileOption();
            gcc_ld = co.GCCExe;
            obj_ld = co.ObjDump;
            HRType = co.settings.HRType;
        }

        public CompileOption()
        {
            // Every construction reads and parses the file again, including the ones made by the
            // static constructor and by DebugConfig.
            settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsFile));
        }

        private string ToolPath(string key)
        {
            string path;
            // A missing key yields "" rather than null.
            if (!settings.Paths.TryGetValue(key, out path)) return "";
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            // For example, "toolchain\bin" on a '/' host becomes "toolchain/bin", is joined to
            // StartupPath and is normalised by GetFullPath. A value that is rooted after the
            // separator swap is returned as is.
            return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(Application.StartupPath, path));
        }

        /// <summary>
        /// The property names, spellings included, are the keys looked up in Paths; each read
        /// recomputes the path.
        /// </summary>
        public string CBinPath { get { return ToolPath("CBinPath"); } }
        public string CLibrayPath { get { return ToolPath("CLibrayPath"); } }
        public string CScriptPath { get { return ToolPath("CScriptPath"); } }
        public string CIncludePath { get { return ToolPath("CIncludePath"); } }
        public string CASMPath { get { return ToolPath("CASMPath"); } }
        public string ASMBinPath { get { return ToolPath("ASMBinPath"); } }
        public string ASMInludePath { get { return ToolPath("ASMInludePath"); } }
        public string ASMScriptPath { get { return ToolPath("ASMScriptPath"); } }
        public string GCCBin { get { return ToolPath("GCCBin"); } }
        public string GCCExe { get { return ToolPath("GCCExe"); } }
        public string GppExe { get { return ToolPath("GppExe"); } }
        public string ObjCopy { get { return ToolPath("ObjCopy"); } }
        public string ObjDump { get { return ToolPath("ObjDump"); } }
        public string Size { get { return ToolPath("Size"); } }
        public string ArExe { get { return ToolPath("ArExe"); } }
        public string StripExe { get { return ToolPath("StripExe"); } }
        /// <summary>
        /// Taken straight from the file; null when the key is absent.
        /// </summary>
        public string Processor { get { return settings.Processor; } }
        public string GCCName { get { return settings.GCCName; } }
        public string GCCVersion { get { return settings.GCCVersion; } }

        /// <summary> 编译选项表：每项属于一个类别（C Compiler、Assembler、Linker、C++ Compiler、hlink）。 </summary>
        public List<Parameter> ParaList { get { return settings.Parameters; } }

        /// <summary> 处理器默认的 ROM 与 RAM 大小，如 "0x40000"。 </summary>
        public void GetSizeInfo(out string romSize, out string ramSize)
        {
            // Returned as the file's strings without parsing; DebugConfig converts them from
            // hexadecimal.
            romSize = settings.RomSize;
            ramSize = settings.RamSize;
        }

        /// <summary>
        /// 工程依赖的库：工程文件中 DependentLibs 属性列出的文件（逗号分隔，相对路径以工程目录为准），
        /// 以逗号连接；没有时为 ""。
        /// </summary>
        public void GetDependentLibs(string projectPath, out string libs)
        {
            libs = "";
            // A null, empty or nonexistent path gives "" without loading anything.
            if (string.IsNullOrEmpty(projectPath) || !File.Exists(projectPath)) return;
            string folder = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            // Matches every DependentLibs element at any depth by local name, so namespaces do not
            // matter; several elements are joined in document order. With folder "/p", the text
            // "a.a, , lib/b.a" gives "/p/a.a,/p/lib/b.a", and the blank entry is dropped.
            IEnumerable<string> names = XDocument.Load(projectPath).Descendants()
                .Where(e => e.Name.LocalName == "DependentLibs")
                .SelectMany(e => e.Value.Split(','))
                .Select(s => s.Trim())
                .Where(s => s != "")
                .Select(s => Path.IsPathRooted(s) ? s : Path.Combine(folder, s));
            libs = string.Join(",", names);
        }
    }

    /// <summary>
    /// 编译选项表的一项：para 是命令行开关（如 "D"、"I"），default_value 是缺省值，other 是扩展名等附加值。
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// Json.NET fills these public fields from the Parameters entries; every value, including
        /// flags such as ishow, stays a string.
        /// </summary>
        public string category;
        public string para_name;
        public string value_type;
        public string default_value;
        public string control_type;
        public string ishow;
        public string para;
        public string other;
        public string text_list;
    }

    /// <summary>
    /// 调试配置：处理器的 ROM 与 RAM 大小（字节）。
    /// </summary>
    public class DebugConfig
    {
        public int RomSize;
        public int RamSize;

        public DebugConfig()
        {
            string rom, ram;
            new CompileOption().GetSizeInfo(out rom, out ram);
            // Base 16 accepts a leading "0x", so "0x40000" becomes 262144; a null size string
            // converts to 0.
            RomSize = Convert.ToInt32(rom, 16);
            RamSize = Convert.ToInt32(ram, 16);
        }
    }
}
