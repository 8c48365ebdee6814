/*
 * Manages memory-layout settings for the view: flash regions, RAM regions, sections and memory
 * allocations, held in static observable collections. The constructor fills these with defaults.
 * Add and delete commands send each change to a captured UI synchronization context. The
 * constructor builds a first allocation by compiling every project source and reading each object
 * file's symbol table, while the add command builds later allocations through the HRCC parser.
 * Every collection change and every item property change raises ProjectIsDirty. State is saved to
 * and restored from ld.ldstate in the output folder with BinaryFormatter, and restoring goes
 * through a binder that admits only a fixed set of types.
 */
using IXBEREX.HRCCManager;
using LdFile;
using System.Windows.Input;
using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Compiler
{

    public class MainViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Raised with no arguments after any change. During construction nothing can have
        /// subscribed yet, so the defaults and any loaded state added there notify nobody.
        /// </summary>
        public event Action ProjectIsDirty;

        /// <summary>
        /// Shared by all instances and filled lazily by UIContext. The command handlers read this
        /// field directly, so they rely on the constructor having touched UIContext first.
        /// </summary>
        private static SynchronizationContext _uiContext;

        public HRCCParser parser;
        public HRCCLanguageService language_service;

        private int flash_num = 2;
        private int ram_num = 4;
        private global::Configuration.DebugConfig debug_config = new global::Configuration.DebugConfig();

        /// <summary>
        /// Captures SynchronizationContext.Current on first access and caches it. Called from a
        /// thread with no context, such as a thread-pool thread, it throws
        /// InvalidOperationException and caches nothing, so a later call from the UI thread can
        /// still succeed.
        /// </summary>
        public static SynchronizationContext UIContext
        {
            get
            {
                if (_uiContext == null)
                {
                    // 在首次访问时捕获当前 UI 线程的上下文
                    _uiContext = SynchronizationContext.Current;
                    if (_uiContext == null)
                        throw new InvalidOperationException("上下文未创建在UI线程上");
                }
                return _uiContext;
            }
        }

        /// <summary>
        /// Reports whether a context is cached, without triggering a capture.
        /// </summary>
        public static bool IsUIContextSet
        {
            get { return _uiContext != null; }
        }

        /// <summary>
        /// The next UIContext access recaptures from whichever thread makes it. The command
        /// handlers read the field directly, so UIContext must be touched again before they run.
        /// </summary>
        public static void ResetUIContext()
        {
            _uiContext = null; // 允许用户重置 UI 上下文
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The four collections are static, so constructing another MainViewModel replaces the
        /// collections that every instance sees.
        /// </summary>
        public static ObservableCollection<LdFile.FlashMemory> FlashMemories { get; set; }

        public static ObservableCollection<LdFile.RamMemory> RamMemories { get; set; }

        public static ObservableCollection<LdFile.Section> Sections { get; set; }

        public static ObservableCollection<LdFile.MemoryAllocation> MemoryAllocations { get; set; }

        /// <summary>
        /// Builds a new list on every read, flash names first and then RAM names. With the defaults
        /// it yields FLASH1, RAM1, RAM2, RAM3. Later changes to the collections do not update a
        /// list already handed out.
        /// </summary>
        public ObservableCollection<string> SectionName
        {
            get
            {
                var names = new ObservableCollection<string>();
                foreach (var item in FlashMemories)
                {
                    names.Add(item.flashName);
                }
                foreach (var item in RamMemories)
                {
                    names.Add(item.ramName);
                }
                return names;
            }
        }


        /// <summary>
        /// Save and load both combine this name with Configuration.OutputPath, so they use the same
        /// file.
        /// </summary>
        public readonly static string StateFileName = "ld.ldstate";

        /// <summary>
        /// Assigned once in the constructor. The delete commands take the item to remove as their
        /// command parameter.
        /// </summary>
        public ICommand AddFlashMemoryCommand { get; set; }
        public ICommand AddRamMemoryCommand { get; set; }

        public ICommand DeleteFlashMemoryCommand { get; set; }
        public ICommand DeleteRamMemoryCommand { get; set; }

        public ICommand AddSectionCommand { get; set; }
        public ICommand DeleteSectionCommand { get; set; }

        public ICommand AddMemoryAllocationCommand { get; set; }
        public ICommand DeleteMemoryAllocationCommand { get; set; }


        /// <summary>
        /// Subscribes saving to GlobalEvents.ApplyChanges, then creates the collections and hooks
        /// their change handlers before any item is added, so every default item gets its property
        /// listener.
        /// </summary>
        public MainViewModel()
        {
            GlobalEvents.ApplyChanges += SaveStateToFile;
            FlashMemories = new ObservableCollection<LdFile.FlashMemory>();
            RamMemories = new ObservableCollection<LdFile.RamMemory>();
            Sections = new ObservableCollection<LdFile.Section>();
            MemoryAllocations = new ObservableCollection<LdFile.MemoryAllocation>();
            FlashMemories.CollectionChanged += OnCollectionChanged;
            RamMemories.CollectionChanged += OnCollectionChanged;
            Sections.CollectionChanged += OnCollectionChanged;
            MemoryAllocations.CollectionChanged += OnCollectionChanged;

            AddFlashMemoryCommand = new RelayCommand(() => AddFlashMemory());
            DeleteFlashMemoryCommand = new RelayCommand<LdFile.FlashMemory>(DeleteFlashMemory);

            AddRamMemoryCommand = new RelayCommand(() => AddRamMemory());
            DeleteRamMemoryCommand = new RelayCommand<LdFile.RamMemory>(DeleteRamMemory);

            AddSectionCommand = new RelayCommand(() => AddSection());
            DeleteSectionCommand = new RelayCommand<LdFile.Section>(DeleteSection);

            AddMemoryAllocationCommand = new RelayCommand(() => AddMemoryAllocation());
            DeleteMemoryAllocationCommand = new RelayCommand<LdFile.MemoryAllocation>(DeleteMemoryAllocation);

            parser = new HRCCParser();
            language_service = new HRCCLanguageService();
            // Touching UIContext here captures the current context for the command handlers.
            // Constructing this object off the UI thread throws at this point.
            var uiContext = UIContext;

            //初始化FLASH
            var flashmemory1 = new LdFile.FlashMemory();
            // The defaults are one flash region at address zero and three RAM regions: RAM1 sized
            // from debug_config, the other two empty. flash_num starts at 2 and ram_num at 4, so
            // regions added later continue this numbering.
            flashmemory1.flashName = "FLASH1";
            flashmemory1.flashAddr = "0x00000000";
            flashmemory1.flashSize = debug_config.RomSize;
            FlashMemories.Add(flashmemory1);
            //初始化RAM区
            var rammemory1 = new LdFile.RamMemory();
            var rammemory2 = new LdFile.RamMemory();
            var rammemory3 = new LdFile.RamMemory();
            rammemory1.ramName = "RAM1";
            rammemory1.ramAddr = "0x20000000";
            rammemory1.ramSize = debug_config.RamSize;
            RamMemories.Add(rammemory1);
            rammemory2.ramName = "RAM2";
            rammemory2.ramAddr = "0x0";
            rammemory2.ramSize = 0;
            RamMemories.Add(rammemory2);
            rammemory3.ramName = "RAM3";
            rammemory3.ramAddr = "0x0";
            rammemory3.ramSize = 0;
            RamMemories.Add(rammemory3);
            //初始化section
            var section1 = new LdFile.Section();
            var section2 = new LdFile.Section();
            var section3 = new LdFile.Section();

            // All three default sections are placed in RAM1.
            section1.Name = "ram1";
            section1.Memory = "RAM1";
            Sections.Add(section1);
            section2.Name = "ram2";
            section2.Memory = "RAM1";
            Sections.Add(section2);
            section3.Name = "ram3";
            section3.Memory = "RAM1";
            Sections.Add(section3);

            //遍历用到的c文件，获取其所有函数和变量作为内存分配选项
            var memoryAllocation = new LdFile.MemoryAllocation
            {
                Files = new List<string>(),
                Contents = new Dictionary<string, Dictionary<string, List<string>>>(),
                AllocationTypeObservable = new ObservableCollection<string>()
            };

            // A single allocation covers all project files. For each file the loop compiles it,
            // lists the object's symbols and records its global functions and variables under the
            // file's name.
            foreach (var files in language_service.ProjectFiles().Values)
            {
                foreach (var filePath in files)
                {
                    int fileRow = 0;
                    int fileColumn = 0;

                    var FunList = new List<string>();
                    var VarList = new List<string>();

                    string[] lines = System.IO.File.ReadAllLines(filePath);
                    fileRow = lines.Length;
                    foreach (string line in lines)
                    {
                        if (line.Length > fileColumn)
                        {
                            fileColumn = line.Length;
                        }
                    }

                    // OutputPath is concatenated rather than combined, so it must end in a
                    // separator: out\ and src\main.c give out\main.o. Sources with the same file
                    // name in different folders share one object path.
                    string objPath = Configuration.OutputPath + Path.ChangeExtension(Path.GetFileName(filePath), ".o");

                    // 第一步：编译生成.o文件
                    var gccpath = global::Configuration.CompileOption.gcc_ld;
                    var GccStartInfo = new ProcessStartInfo
                    {
                        // 可执行文件路径
                        FileName = gccpath,
                        // 可执行文件需要参数
                        Arguments = $"-c \"{filePath}\" -o \"{objPath}\" ",
                        // 重定向标准输出
                        RedirectStandardOutput = true,
                        // 不使用操作系统外壳程序启动
                        UseShellExecute = false,
                        // 不创建窗口
                        CreateNoWindow = true
                    };
                    // The dump step runs only after the compiler process has exited, so it reads
                    // the object file just written.
                    using (var GccProcess = new Process())
                    {
                        GccProcess.StartInfo = GccStartInfo;
                        GccProcess.Start();
                        GccProcess.WaitForExit();
                    }

                    // 第二步：使用obj-dump解析.o文件
                    var dumpStartInfo = new ProcessStartInfo
                    {
                        FileName = global::Configuration.CompileOption.obj_ld,
                        Arguments = $"-t \"{objPath}\" ",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    string output;
                    using (var dumpProcess = new Process())
                    {
                        dumpProcess.StartInfo = dumpStartInfo;
                        dumpProcess.Start();
                        // Reading all output before WaitForExit keeps the child process from
                        // blocking on a full output pipe.
                        output = dumpProcess.StandardOutput.ReadToEnd();
                        dumpProcess.WaitForExit();
                    }

                    // 解析输出结果
                    string patternSymbols = @"([0-9a-f]+)\s+([gl])\s+([FO])\s+\..*?\s+([a-zA-Z_]\w*)";
                    // The first pattern takes a hex value, an l or g binding, an F or O type, a
                    // section starting with a dot, then the first identifier after it. For
                    // 00000000 g F .text 0000001c main, the size column starts with a digit and is
                    // skipped, giving g, F and main. The second pattern matches undefined
                    // references, so 00000000 *UND* 00000000 printf yields printf.
                    string patternUndef = @"([0-9a-f]+)\s+(\*UND\*)\s+[0-9a-f]+\s+([A-Za-z_]\w*)";
                    // 使用正则表达式匹配符号
                    MatchCollection matchesSymbols = Regex.Matches(output, patternSymbols);
                    MatchCollection matchesUdef = Regex.Matches(output, patternUndef);

                    foreach (Match match in matchesSymbols)
                    {
                        if (match.Success)
                        {
                            var binding = match.Groups[2].Value; // Global/Local Linkage (g/l)
                            var name = match.Groups[4].Value;
                            var symbolType = match.Groups[3].Value;    // F for Function, O for Object



                            // Only global symbols are kept: functions go to the function list and
                            // data objects to the variable list, while local matches are dropped.
                            if (binding == "g" && symbolType == "F") // Global Function
                            {
                                FunList.Add(name);
                            }
                            else if (binding == "g" && symbolType == "O") // Global Variable
                            {
                                VarList.Add(name);
                            }
                        }
                    }

                    // Every undefined symbol the object references is listed as a variable of this
                    // file.
                    foreach (Match match in matchesUdef)
                    {
                        var binding = match.Groups[2].Value; // UND
                        var name = match.Groups[3].Value;

                        if (binding == "*UND*")
                        {
                            VarList.Add(name);
                        }
                    }



                    // Files gets one entry per source, but Contents is keyed by file name. Two
                    // sources with the same name therefore add that name twice to Files, and the
                    // later one replaces the earlier Contents entry. Each entry maps the variable,
                    // function and file keys to their lists.
                    var fileName = Path.GetFileName(filePath);
                    memoryAllocation.Files.Add(fileName);
                    memoryAllocation.Contents[fileName] = new Dictionary<string, List<string>>
                        {
                                { "变量", VarList },
                                { "函数", FunList },
                                { "文件", new List<string> { fileName } }
                        };
                }
            }

            // The generated allocation becomes the only one. If saved state is loaded next, it is
            // cleared along with the other defaults.
            MemoryAllocations.Add(memoryAllocation);

            if (GlobalEvents.IsSave)
            {
                LoadStateFromFile();
            }

        }




        // 添加 Flash 配置
        private void AddFlashMemory()
        {
            // Runs synchronously on the captured context. A new region starts at 0x0 with size 0
            // and takes the next number. Numbers are never reused, so deleting FLASH2 and adding
            // again gives FLASH3.
            _uiContext.Send(_ =>
            {
                var flashmemory = new LdFile.FlashMemory();
                flashmemory.flashName = "FLASH" + flash_num;
                flashmemory.flashAddr = "0x0";
                flashmemory.flashSize = 0;
                FlashMemories.Add(flashmemory);

                flash_num++;
                // Subscribers hear about each add or delete twice: once here and once through the
                // CollectionChanged handler that the Add or Remove triggers.
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        // 删除 Flash 配置
        private void DeleteFlashMemory(LdFile.FlashMemory flashmemory)
        {
            _uiContext.Send(_ =>
            {
                FlashMemories.Remove(flashmemory);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        // 添加 RAM 配置
        private void AddRamMemory()
        {
            // Numbering starts at RAM4, after the three defaults, and only counts up.
            _uiContext.Send(_ =>
            {
                var rammemory = new LdFile.RamMemory();
                rammemory.ramName = "RAM" + ram_num;
                rammemory.ramAddr = "0x0";
                rammemory.ramSize = 0;
                RamMemories.Add(rammemory);

                ram_num++;
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        // 删除 RAM 配置
        private void DeleteRamMemory(LdFile.RamMemory rammemory)
        {
            _uiContext.Send(_ =>
            {
                RamMemories.Remove(rammemory);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }


        // 添加 Section 配置
        private void AddSection()
        {
            // The new section is added as constructed; no name or memory is assigned here.
            _uiContext.Send(_ =>
            {
                Sections.Add(new LdFile.Section());
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        // 删除 Section 配置
        private void DeleteSection(LdFile.Section section)
        {
            // Removing an item that is not in the collection raises no CollectionChanged, but the
            // explicit notification below still fires.
            _uiContext.Send(_ =>
            {
                Sections.Remove(section);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        // 添加 MemoryAllocation 配置
        private void AddMemoryAllocation()
        {
            // Builds the same per-file map as the constructor, but from the HRCC parser instead of
            // compiling. Functions come from ParseMethod's results and variables from ParserBase,
            // all while the caller waits on Send.
            _uiContext.Send(_ =>
            {
                var memoryAllocation = new LdFile.MemoryAllocation
                {
                    Files = new List<string>(),
                    Contents = new Dictionary<string, Dictionary<string, List<string>>>(),
                    AllocationTypeObservable = new ObservableCollection<string>()
                };

                foreach (var files in language_service.ProjectFiles().Values)
                {
                    foreach (var filePath in files)
                    {
                        int fileRow = 0;
                        int fileColumn = 0;

                        var FunList = new List<string>();
                        var VarList = new List<string>();

                        string[] lines = System.IO.File.ReadAllLines(filePath);
                        // The bounds are the line count and the longest line length. For a 10-line
                        // file whose longest line has 40 characters, the queries below receive 11
                        // and 41.
                        fileRow = lines.Length;
                        foreach (string line in lines)
                        {
                            if (line.Length > fileColumn)
                            {
                                fileColumn = line.Length;
                            }
                        }
                        parser.ParseMethod(filePath);
                        //实现UI更新
                        foreach (var methodList in parser.methods[filePath].Values)
                        {
                            foreach (var method in methodList)
                            {
                                FunList.Add(method.Name);
                            }
                        }

                        int count = 0;
                        // This is a two-step query. A zero return gives the variable count, the
                        // array is sized to it, and a second zero return fills it. Any other
                        // return leaves this file's variable list empty.
                        if (ParserBase.GetVarCount(filePath, fileRow + 1, fileColumn + 1, ref count, 1) == 0)
                        {
                            ParserBase.SymInfo[] vars = new ParserBase.SymInfo[count];

                            if (ParserBase.GetVarList(filePath, fileRow + 1, fileColumn + 1, vars, count, 1) == 0)
                            {
                                foreach (var var in vars)
                                {
                                    var varName = HRCCParser.GetStr(var.NameSID);

                                    // A name already in the function list is not added again as a
                                    // variable.
                                    if (!FunList.Contains(varName))
                                    {
                                        VarList.Add(varName);
                                    }

                                    //实现UI更新
                                }
                            }
                        }

                        var fileName = Path.GetFileName(filePath);
                        memoryAllocation.Files.Add(fileName);
                        memoryAllocation.Contents[fileName] = new Dictionary<string, List<string>>
                    {
                            { "变量", VarList },
                            { "函数", FunList },
                            { "文件", new List<string> { fileName } }
                    };

                    }
                }



                // Each run appends a new allocation and keeps the earlier ones.
                MemoryAllocations.Add(memoryAllocation);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        // 删除 MemoryAllocation 配置
        private void DeleteMemoryAllocation(LdFile.MemoryAllocation memoryAllocation)
        {
            _uiContext.Send(_ =>
            {
                MemoryAllocations.Remove(memoryAllocation);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty(); // 通知项目已被修改
                }
            }, null);
        }

        /// <summary>
        /// Does the same as the ApplyChanges subscription, for callers that trigger saving
        /// directly.
        /// </summary>
        public void HandleApplyChanges()
        {
            SaveStateToFile();
        }

        /// <summary>
        /// The collections are copied into lists holding the same item objects, and FileMode.Create
        /// replaces any earlier state file. BinaryFormatter needs every type reachable from
        /// LdFileState to be marked serializable, otherwise Serialize throws
        /// SerializationException.
        /// </summary>
        public void SaveStateToFile()
        {
            // 构造状态文件路径
            string filePath = Path.Combine(Configuration.OutputPath, StateFileName);

            // 收集状态数据
            var state = new LdFileState
            {
                FlashMemories = new List<LdFile.FlashMemory>(FlashMemories),
                RamMemories = new List<LdFile.RamMemory>(RamMemories),
                Sections = new List<LdFile.Section>(Sections),
                MemoryAllocations = new List<LdFile.MemoryAllocation>(MemoryAllocations)
            };

            // 序列化并写入文件
            using (Stream stream = File.Open(filePath, FileMode.Create))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, state);
            }
        }

        public void LoadStateFromFile()
        {
            string filePath = Path.Combine(Configuration.OutputPath, StateFileName);
            // If the file is missing, the current contents stay untouched.
            if (File.Exists(filePath))
            {
                using (Stream stream = File.Open(filePath, FileMode.Open))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The binder decides which types the stream may create. It throws
                    // SerializationException on any other type, which aborts the load before any
                    // collection is cleared.
                    formatter.Binder = new StateFileBinder();
                    // A file holding anything other than an LdFileState makes this cast throw.
                    var state = (LdFileState)formatter.Deserialize(stream);

                    // 恢复状态
                    FlashMemories.Clear();
                    RamMemories.Clear();
                    Sections.Clear();
                    MemoryAllocations.Clear();

                    // The existing collection objects are cleared and refilled rather than
                    // replaced, so the handlers attached in the constructor and anything holding
                    // these collections stay connected. Each Add subscribes the restored item and
                    // raises ProjectIsDirty.
                    foreach (var flashMemory in state.FlashMemories)
                        FlashMemories.Add(flashMemory);

                    foreach (var ramMemory in state.RamMemories)
                        RamMemories.Add(ramMemory);

                    foreach (var section in state.Sections)
                        Sections.Add(section);

                    foreach (var memoryAllocation in state.MemoryAllocations)
                        MemoryAllocations.Add(memoryAllocation);
                }
            }
        }

        // 限制状态文件中可还原的类型
        private sealed class StateFileBinder : SerializationBinder
        {
            /// <summary>
            /// Exact names of the System value types admitted directly. Other System types get in
            /// only through the two collection namespaces in IsAllowedName.
            /// </summary>
            private static readonly HashSet<string> AllowedSystemTypes = new HashSet<string>
            {
                "System.String", "System.Boolean", "System.Byte", "System.Char",
                "System.Int16", "System.UInt16", "System.Int32", "System.UInt32",
                "System.Int64", "System.UInt64", "System.Single", "System.Double",
                "System.Decimal", "System.DateTime"
            };

            /// <summary>
            /// A name that passes and has no brackets returns null, which lets BinaryFormatter
            /// resolve it itself. A bracketed name, meaning a generic instance or an array, is
            /// resolved here, because the prefix test would accept any arguments inside the
            /// brackets. It is returned only if it and its arguments pass IsAllowedType. Everything
            /// else throws.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (IsAllowedName(typeName))
                {
                    if (typeName.IndexOf('[') < 0)
                    {
                        return null;
                    }
                    // 泛型参数与数组元素类型同样需要检查
                    Type type = Type.GetType(typeName + ", " + assemblyName, false);
                    if (type != null && IsAllowedType(type))
                    {
                        return type;
                    }
                }
                throw new SerializationException("状态文件包含不允许的类型: " + typeName);
            }

            /// <summary>
            /// LdFileState is matched by its exact full name, which for this nested class includes
            /// the enclosing type. Besides that, any name starting with LdFile. or with one of the
            /// two collection namespaces passes, as do the listed System names.
            /// </summary>
            private static bool IsAllowedName(string typeName)
            {
                return typeName == typeof(LdFileState).FullName
                    || typeName.StartsWith("LdFile.")
                    || typeName.StartsWith("System.Collections.Generic.")
                    || typeName.StartsWith("System.Collections.ObjectModel.")
                    || AllowedSystemTypes.Contains(typeName);
            }

            /// <summary>
            /// Arrays are judged by their element type and delegates are refused outright. A
            /// generic type needs its definition and every argument to pass, checked recursively.
            /// For example, Dictionary&lt;string, List&lt;string&gt;&gt; passes through its
            /// definition, System.String, then List`1 and System.String again.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowedType(type.GetElementType());
                }
                if (typeof(Delegate).IsAssignableFrom(type))
                {
                    return false;
                }
                if (!type.IsGenericType)
                {
                    // FullName is null for generic type parameters, so such a type is refused.
                    return type.FullName != null && IsAllowedName(type.FullName);
                }
                if (!IsAllowedName(type.GetGenericTypeDefinition().FullName))
                {
                    return false;
                }
                foreach (Type argument in type.GetGenericArguments())
                {
                    if (!IsAllowedType(argument))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // 状态数据
        [Serializable]
        public class LdFileState
        {
            /// <summary>
            /// Renaming or moving this class changes the exact full name the binder compares
            /// against, so files saved under the old name would be refused.
            /// </summary>
            public List<LdFile.FlashMemory> FlashMemories { get; set; }
            public List<LdFile.RamMemory> RamMemories { get; set; }
            public List<LdFile.Section> Sections { get; set; }
            public List<LdFile.MemoryAllocation> MemoryAllocations { get; set; }
        }

        /// <summary>
        /// Keeps a PropertyChanged subscription on the items entering and leaving the collections:
        /// arriving items are subscribed and departing ones unsubscribed, then the project is
        /// marked dirty. Items must implement INotifyPropertyChanged, because each foreach casts
        /// its items and throws on any that do not.
        /// </summary>
        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 添加新项时的监听
            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged newItem in e.NewItems)
                {
                    newItem.PropertyChanged += OnItemPropertyChanged;
                }
            }

            // 移除项时取消监听
            if (e.OldItems != null)
            {
                foreach (INotifyPropertyChanged oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= OnItemPropertyChanged;
                }
            }

            // 集合变动认为已修改
            MarkAsDirty();
        }

        // 监听每个项目的属性变化
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 属性变化认为已修改
            MarkAsDirty();
        }

        // 标记项目为已修改
        private void MarkAsDirty()
        {
            // The event carries no detail of what changed; it is raised only when someone has
            // subscribed.
            if (ProjectIsDirty != null)
            {
                ProjectIsDirty(); // 通知项目已被修改
            }
        }

    }

}
