/*
 * Links the compiled objects of an embedded project into an ELF image, converts it to Intel HEX
 * and reports section sizes, as a build task. Execute first decides whether the generated linker
 * script still matches the current memory settings and may skip the link when nothing changed. It
 * then builds the command line through GetParameters (Cortex-M) or GetRV32Parameters (RV32), runs
 * the compiler driver with Print parsing its error stream into build warnings and errors, runs the
 * objcopy and size tools, and writes a .rela file. Paths, item lists and error counters are shared
 * through the static Configuration class. MainViewModel supplies the UI context and the memory
 * tables that GenerateDefineLDFile hands to an external process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;

using System.Windows.Forms;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Newtonsoft.Json;


namespace Compiler
{
    /// <summary>
    /// Build task whose inputs arrive as strings, including the on/off switches, which are read
    /// through Configuration.InputSwitch or compared as text.
    /// </summary>
    public class GccGenH : Task
    {
        /// <summary>
        /// Marked required, so the build engine rejects the task invocation when no OutputMap value
        /// is supplied.
        /// </summary>
        [Required]
        public string OutputMap { get; set; }
        public string OutputList { get; set; }
        public string OutputSize { get; set; }
        /// <summary>
        /// Switch text resolved by Configuration.InputSwitch against the option's default; when it
        /// resolves true, LDFilePath is linked instead of the generated Default.ld.
        /// </summary>
        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        /// <summary>
        /// A value without ':' is treated as relative and joined to the project file's directory by
        /// GetParameters.
        /// </summary>
        public string LDFilePath { get; set; }
        /// <summary>
        /// When StartupRom is numeric, this holds a JSON object mapping region names to (start,
        /// size) pairs, optionally wrapped in '$' characters; otherwise it is a plain hexadecimal
        /// start for ROM1.
        /// </summary>
        public string RamStartAddress { get; set; }
        /// <summary>
        /// Used only when non-blank; a blank value falls back to Configuration.DefaultRamSize.
        /// </summary>
        public string RamSize { get; set; }
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }
        /// <summary>
        /// Comma-separated library directories; blank entries are skipped.
        /// </summary>
        public string UserLibraryInclude { get; set; }
        /// <summary>
        /// Comma-separated library names, each emitted after the option prefix looked up under
        /// "GCCLibrary".
        /// </summary>
        public string UserLibrary { get; set; }
        /// <summary>
        /// Placed verbatim at the front of the command line, which is also the only place
        /// -nodefaultlibs or -nostdlib can come from.
        /// </summary>
        public string LinkerExtraOption { get; set; }
        /// <summary>
        /// Either a JSON object mapping region names to file lists, or a semicolon-separated list
        /// of files that are all placed in RAM1.
        /// </summary>
        public string RamFiles { get; set; }
        /// <summary>
        /// Integer index of the ROM region that receives the vectors and the default code; a
        /// non-numeric value switches GenerateDefaultLd to the single-region path with ROM1 as
        /// startup.
        /// </summary>
        public string StartupRom { get; set; }
        /// <summary>
        /// Only the exact text "True" selects -lgcc_n instead of -lgcc, and only in GetParameters.
        /// </summary>
        public string OptimizeLibrary { get; set; }

        /// <summary>
        /// Set to 1 when the link finished or was skipped as up to date, and to 0 when an error was
        /// logged or an exception was caught.
        /// </summary>
        [Output]
        public int continueSwitch { get; private set; }
        /// <summary>
        /// The finally block calls Util.EndCompiling on every exit path, including the early return
        /// for CPP projects, which leaves continueSwitch unchanged.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                string ldFile = Configuration.OutputPath + "\\Default.ld";

                // A missing Default.ld resets the UI context before any other work is done.
                if (!System.IO.File.Exists(ldFile))
                {
                    MainViewModel.ResetUIContext();
                }

                if (Configuration.ProjectType == "CPP")
                    return true;
                // The Linker options are loaded before the UseUserLDFile default is looked up with
                // SearchOptions below.
                Configuration.ReadOption("Linker");

                // Send runs GenerateDefineLDFile synchronously on the UI context, so the external
                // script writer has exited before linking starts.
                if(MainViewModel.IsUIContextSet)
                {
                    MainViewModel.UIContext.Send(_ => GenerateDefineLDFile(), null);
                }
                
                // 生成命令行参数
                LogFile.LogMessage("开始链接分析");
                // The up-to-date check only applies to the generated script; a user script is
                // always linked.
                if (!Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
                {
                    if (System.IO.File.Exists(ldFile))
                    {//判断ld文件会不会重新生成
                        // From here ldFile first names the script and is later reused to hold the
                        // freshly generated text.
                        string ldBackup;
                        string oldLdText;
                        ldBackup = ldFile + "bak";
                        // File.Move throws when the destination already exists, so a leftover
                        // backup is removed first.
                        if (System.IO.File.Exists(ldBackup))
                        {
                            System.IO.File.Delete(ldBackup);
                        }

                        // The current script is set aside, a new one is generated in its place,
                        // and both texts are read for comparison.
                        System.IO.File.Move(ldFile, ldBackup);
                        GenerateDefaultLd();
                        oldLdText = System.IO.File.ReadAllText(ldBackup);
                        ldFile = System.IO.File.ReadAllText(ldFile);
                        // The generated copy is deleted and the backup moved back, so the file on
                        // disk stays the previous script; the comparison only decides whether the
                        // link can be skipped.
                        System.IO.File.Delete(Configuration.OutputPath + "\\Default.ld");
                        System.IO.File.Move(ldBackup, Configuration.OutputPath + "\\Default.ld");
                        if (oldLdText == ldFile)//相等，不变
                        {
                            // The link is skipped only when no objects were produced in this
                            // build, there are no extra object items and the target file already
                            // exists; continueSwitch 1 lets later steps carry on.
                            if (!Configuration.DoneGenO && Configuration.o_items.Count() == 0 && System.IO.File.Exists(Configuration.targetFile))//如果是在cpp构建之后构建的c文件不用执行链接命令
                            {
                                Configuration.DoneGenO = false;
                                continueSwitch = 1;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        GenerateDefaultLd();//先生成，GetParameters，Print分析错误使用
                    }
                }
                LogFile.LogMessage("链接");
                //C编译，由于gcc规范，直接传文件路径进行生成，或得进度序列和错误序列

                ProcessInfo cp=null;
                 // ES32CC uses the llvm_CC driver and every other tool chain uses CC; RV32
                 // processors take GetRV32Parameters, all others GetParameters. Print is passed as
                 // the output callback in all four cases.
                 if (Configuration.tool_chain_type==Configuration.ToolChainType.TC_ES32CC)
                 {
                      if (Configuration.IsRV32())
                      {
                          cp = new ProcessInfo(Configuration.llvm_CC, GetRV32Parameters(), Configuration.gcc_bin, null, null, Print);
                      }
                      else
                      {
                          cp = new ProcessInfo(Configuration.llvm_CC, GetParameters(), Configuration.gcc_bin, null, null, Print);
                      }
                }
                else
                {
                    if (Configuration.IsRV32())
                    {
                        cp = new ProcessInfo(Configuration.CC, GetRV32Parameters(), Configuration.gcc_bin, null, null, Print);
                    }
                    else
                    {
                        cp = new ProcessInfo(Configuration.CC, GetParameters(), Configuration.gcc_bin, null, null, Print);
                    }
                }
                SyncProcess cs = new SyncProcess(cp);
                // The linker's return code is not examined; a failed link is detected only through
                // errors that Print logged.
                int ret = cs.Execute();

                // Polls every 10 ms until the linker process has exited, so the error check below
                // runs after all of its output.
                while (!cs.IsExited())
                {
                    System.Threading.Thread.Sleep(10);
                }

                // HasLoggedErrors covers every error this task logged, including those from Print
                // and from generating the script.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }

                //生成hex文件
                LogFile.LogMessage("生成目标文件");
                // A missing objcopy is logged, capped at 50 errors, but the run below is still
                // attempted; the error check after it then stops the task.
                if (!System.IO.File.Exists(Configuration.OBJCOPY))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(
                            string.Empty,  // Subcategory
                            string.Empty,  // ErrorCode
                            string.Empty,          // helpKeyword
                            Configuration.targetFile,
                            1,
                            1,

                            0, // Must be zero or greater
                            0, // Must be zero or greater.
                            Configuration.OBJCOPY + " " + Message.DONOTEXIST);

                    }
                }


                // Converts the .elf that sits next to targetFile into Intel HEX written to
                // targetFile itself; no Print callback is given, so its output is not parsed.
                cp = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"", Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile), Configuration.gcc_bin, null);
                cs = new SyncProcess(cp);
                ret = cs.Execute();
                // The exit code is shown in hexadecimal, for example 1 gives "0x1" and 255 gives
                // "0xff".
                if (ret != 0)
                {
                    ErrorInfo ei1 = new ErrorInfo("error", cp.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(ret, 16)));
                    Log.LogError(
                        string.Empty,  // Subcategory
                        string.Empty,  // ErrorCode
                        string.Empty,          // helpKeyword
                        ei1.FileName,
                        ei1.Line,
                        ei1.Column,

                        ei1.Line, // Must be zero or greater
                        ei1.Column, // Must be zero or greater.
                        ei1.Information);
                    continueSwitch = 0;
                    return false;
                }
                Utils.WaitSyncComplete(cs);
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }

                //拷贝config文件，生成信息统计
                LogFile.LogMessage("空间分析");

                    // RV32 builds use Configuration.SIZE; every other build uses llvm_size,
                    // whatever the tool chain.
                    string GCCSSIZE;
                    if (Configuration.IsRV32())
                    {
                        GCCSSIZE = Configuration.SIZE;
                    }
                    else
                    {
                        GCCSSIZE = Configuration.llvm_size;
                    }

                    if (!System.IO.File.Exists(GCCSSIZE))
                    {
                        if (Configuration.ErrorCount < 50)
                        {
                            Configuration.ErrorCount++;
                            Log.LogError(
                                string.Empty,  // Subcategory
                                string.Empty,  // ErrorCode
                                string.Empty,          // helpKeyword
                                Configuration.targetFile,
                                1,
                                1,

                                0, // Must be zero or greater
                                0, // Must be zero or greater.
                                GCCSSIZE + " " + Message.DONOTEXIST);

                        }
                    }

                    // Berkeley format with -x prints the section sizes of the .elf in hexadecimal;
                    // Print logs the tool's output at high importance.
                    cp = new ProcessInfo(GCCSSIZE, string.Format(" --format=berkeley -x  \"{0}\"", Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null, null, Print);
                    cs = new SyncProcess(cp);
                    ret = cs.Execute();
                    if (ret != 0)
                    {
                        ErrorInfo ei1 = new ErrorInfo("error", cp.Exe, 0, 0, string.Format("执行失败，错误码:0x{0}", Convert.ToString(ret, 16)));
                        Log.LogError(
                            string.Empty,  // Subcategory
                            string.Empty,  // ErrorCode
                            string.Empty,          // helpKeyword
                            ei1.FileName,
                            ei1.Line,
                            ei1.Column,

                            ei1.Line, // Must be zero or greater
                            ei1.Column, // Must be zero or greater.
                            ei1.Information);
                        continueSwitch = 0;
                        return false;
                    }
                    Utils.WaitSyncComplete(cs);
                    if (Log.HasLoggedErrors)
                    {
                        continueSwitch = 0;
                        return false;
                    }

                //生成配置文件供烧录使用
                LogFile.LogMessage("生成rela文件");
                // The .rela file is named after the project, sits in the output directory and
                // holds the project path.
                string relafile = Configuration.OutputPath + "\\" + Configuration.ProjectName + ".rela";
                // Written with code page 936 rather than the default UTF-8 encoding.
                System.IO.File.WriteAllText(relafile, Configuration.project_path, Encoding.GetEncoding(936));

                LogFile.LogMessage("链接完成");
                continueSwitch = 1;
                return true;
            }
            catch (Exception ex)
            {                
                // Any exception, including the ones GenerateDefaultLd throws for bad JSON-free hex
                // input, ends the task here with continueSwitch 0.
                Configuration.ExceptionShoot(ex);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                Util.EndCompiling();
            }
        }
        /// <summary>
        /// Matches "file.ext:" where the extension is one of c, o, s (any case) or exe, followed by
        /// a line number, a parenthesised part, a warning word or an error word, then ':' and the
        /// message. For "C:\p\main.c:12: error: x" the greedy file group backtracks to
        /// "C:\p\main.c", line is 12 and msg is " error: x".
        /// </summary>
        private Regex gccerr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+.([CcOoSs]|exe)):((?<line>\d+)|(?<sub>\(.*\))|(?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Matches "file:" followed by the [lld] marker, a warning or error word, ':' and the
        /// message. For "a.o: [lld] warning: w" the file is "a.o", war is " warning" and msg is "
        /// w".
        /// </summary>
        private Regex llderr = new Regex(@"(?<file>[\\\w:\s\(\./\-\)]+):(?<lld>\s*\[lld\])((?<war>\s*warning\s*)|(?<err>\w*\s*error\s*)):(?<msg>.*)", RegexOptions.Compiled);

        static System.Threading.SendOrPostCallback uiCallback = null;
        /// <summary>
        /// Output callback for the linker and size processes; the lock keeps concurrent callbacks
        /// on this task from interleaving log entries and queue reads.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    // The whole captured stdout and stderr text is logged at once, after which the
                    // stdout queue is emptied unparsed.
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    while (cp.OutputQ.Count > 0)
                    {
                        cp.OutputQ.Dequeue();
                    }
                    // Each stderr line is parsed on its own; a line that matches neither pattern
                    // leaves ei null and produces no warning or error.
                    while (cp.ErrorQ.Count > 0)
                    {
                        string error = cp.ErrorQ.Dequeue();
                        Match m = gccerr.Match(error);
                        Match mlld = llderr.Match(error);
                        ErrorInfo ei = null;
                        // The lld pattern is tried first, so a line that matches both patterns is
                        // parsed as an lld message without a line number.
                        if (mlld.Success)
                        {

                            string msg = mlld.Result("${msg}");
                            string file = mlld.Result("${file}");
                            string err = mlld.Result("${err}");
                            string war = mlld.Result("${war}");
                            ei = new ErrorInfo(err + war, file, 0, 0, msg);
                        }
                        else if (m.Success)
                        {
                            string msg = m.Result("${msg}");
                            string file = m.Result("${file}");
                            int line = m.Result("${line}").Trim() == "" ? 0 : int.Parse(m.Result("${line}"));
                            string sub = m.Result("${sub}");
                            string err = m.Result("${err}");
                            string war = m.Result("${war}");
                            ei = new ErrorInfo(err + war, file, line, 0, string.Format("{0}:{1}", sub, msg));
                        }

                        if (ei != null)
                        {
                            if (ei.Type.Contains("warning"))
                            {
                                // Warnings and errors each stop being reported once the shared
                                // Configuration counter reaches 50.
                                if (Configuration.WarningCount < 50)
                                {
                                    Configuration.WarningCount++;
                                    Log.LogWarning(
                                                string.Empty,  // Subcategory
                                                string.Empty,  // ErrorCode
                                                string.Empty,          // helpKeyword
                                                ei.FileName,
                                                ei.Line,
                                                ei.Column,

                                                ei.Line, // Must be zero or greater
                                                ei.Column, // Must be zero or greater.
                                                ei.Information);
                                }
                            }
                            else
                            {
                                if (Configuration.ErrorCount < 50)
                                {
                                    Configuration.ErrorCount++;
                                    Log.LogError(
                                                            string.Empty,  // Subcategory
                                                            string.Empty,  // ErrorCode
                                                            string.Empty,          // helpKeyword
                                                            ei.FileName,
                                                            ei.Line,
                                                            ei.Column,

                                                            ei.Line, // Must be zero or greater
                                                            ei.Column, // Must be zero or greater.
                                                            ei.Information);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Parsing failures are logged and swallowed so the running process keeps its
                // callback.
                Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Builds Default.ld from the template Configure\Default.ld next to the application by
        /// filling the $$$SIZE$$$, $$$FLASH$$$, $$$RAM$$$, $$$TEXT$$$ and $$$RAM_TEXTn$$$
        /// placeholders. Any existing Default.ld in the output directory is overwritten, and the
        /// path written is returned.
        /// </summary>
        public string GenerateDefaultLd()
        {
            string path = Path.Combine(Application.StartupPath, @"Configure\Default.ld");

            string ldText = System.IO.File.ReadAllText(path);
            // The SIZE placeholder always receives Configuration.DefaultRamSize, not the RamSize
            // property.
            ldText = ldText.Replace("$$$SIZE$$$", Configuration.DefaultRamSize);

            int startUpRom;
            Dictionary<string, Tuple<string, string>> memories;
            Dictionary<string, List<string>> ramdict;
            if (Int32.TryParse(StartupRom, out startUpRom))
            {
                try
                {
                    // '$' and spaces are trimmed from both ends before decoding; any decode
                    // failure drops to the catch, which builds the six default regions with
                    // RomStartAddress used as the raw ROM1 start.
                    memories = (Dictionary<string, Tuple<string, string>>)Decode(RomStartAddress.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch
                {
                    memories = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim() != "")
                    {
                        memories["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        memories["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }

                    if (RamSize != null && RamSize.Trim() != "")
                    {
                        memories["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        memories["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }
                    // The unused regions are still emitted with length 0x0, so the template always
                    // sees ROM1 to ROM3 and RAM1 to RAM3.
                    memories["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    memories["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    memories["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    memories["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }
                try
                {
                    // A decode failure, or the JSON value null, falls back to empty file lists for
                    // all six regions.
                    ramdict = (Dictionary<string, List<string>>)Decode(RamFiles.Trim(new char[] { '$', ' ' }), typeof(Dictionary<string, List<string>>));
                }
                catch
                {

                    ramdict = null;
                }
                // Every region key in memories must also exist in ramdict; a JSON file map that
                // lacks one makes the ramdict lookups below throw KeyNotFoundException.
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
                // Without a numeric StartupRom, ROM1 holds the vectors and all files from RamFiles
                // go to RAM1.
                startUpRom = 1;
                memories = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                {
                    memories["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    memories["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }
                if (RamSize != null && RamSize.Trim() != "")
                {
                    memories["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    memories["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }
                memories["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                memories["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                memories["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                memories["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                ramdict = new Dictionary<string, List<string>>();
                ramdict["RAM1"] = new List<string>();
                ramdict["RAM2"] = new List<string>();
                ramdict["RAM3"] = new List<string>();
                ramdict["ROM1"] = new List<string>();
                ramdict["ROM2"] = new List<string>();
                ramdict["ROM3"] = new List<string>();
                // For example "a.c;b.c" adds two entries to RAM1's list.
                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    foreach (string f in RamFiles.Trim().Split(new char[] { ';' }))//不能与memories是一样的，直接用同一作引用的话，memory的值会错误
                    {
                        ramdict["RAM1"].Add(f);
                    }
                }
            }
            string flash = "";
            // Only keys containing "ROM" are emitted; the text after the first three characters
            // becomes the FLASH suffix, so "ROM2" gives FLASH2.
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in memories)
            {
                if (kvp.Key.Contains("ROM"))
                {
                    // Start addresses are parsed as hexadecimal (a 0x prefix is accepted) and
                    // rounded up to a multiple of 4: 0x1002 is 4098, (4098+3)/4*4 = 4100, written
                    // as "0x1004". Text that is not valid hexadecimal throws FormatException to
                    // the caller.
                    uint startinit = Convert.ToUInt32(kvp.Value.Item1.Trim(), 16);
                    uint startalign = (startinit + 3) / 4 * 4;  // 起始地址作4字节对齐

                    string startadr;
                    if (startalign != startinit)
                        startadr = "0x" + Convert.ToString(startalign, 16);
                    else
                        startadr = kvp.Value.Item1;

                    // The length string is copied without parsing or alignment.
                    string text = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n", kvp.Key.Substring(3), startadr, kvp.Value.Item2);
                    flash += text;
                }
            }
            ldText = ldText.Replace("$$$FLASH$$$", flash);

            string ram = "";
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in memories)
            {
                // Same rounding as the ROM loop, emitted as RAMn lines with the wx attributes.
                if (kvp.Key.Contains("RAM"))
                {
                    uint startinit = Convert.ToUInt32(kvp.Value.Item1.Trim(), 16);
                    uint startalign = (startinit + 3) / 4 * 4;  // 起始地址作4字节对齐

                    string startadr;
                    if (startalign != startinit)
                        startadr = "0x" + Convert.ToString(startalign, 16);
                    else
                        startadr = kvp.Value.Item1;

                    string text = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n", kvp.Key.Substring(3), startadr, kvp.Value.Item2);
                    ram += text;
                }
            }
            ldText = ldText.Replace("$$$RAM$$$", ram);

            StringBuilder sb = new StringBuilder();
            // One .textN output section per ROM region; N is parsed from the key, so every key
            // containing "ROM" must end in an integer after its first three characters.
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in memories)
            {
                if (kvp.Key.Contains("ROM"))
                {
                    int rom = int.Parse(kvp.Key.Substring(3));
                    // The startup ROM receives the vectors, all code not assigned elsewhere,
                    // init/fini, read-only data and the _etext and _sidata symbols.
                    if (rom == startUpRom)
                    {
                        sb.Append(string.Format("  .text{0} : \n", rom.ToString()));
                        sb.Append("  {\n");
                        sb.Append(string.Format("    KEEP( *(.vectors));\n"));
                        List<string> exclude_files = new List<string>();
                        foreach (KeyValuePair<string, List<string>> kvp2 in ramdict)
                        {
                            // Files assigned to any other region, ROM or RAM, are excluded from
                            // the startup ROM's wildcard; files listed under the startup ROM
                            // itself stay in it.
                            if (kvp2.Key != kvp.Key)
                            {
                                exclude_files.AddRange(kvp2.Value);
                            }
                        }
                        if (exclude_files.Count > 0)
                        {
                            sb.Append("    *(EXCLUDE_FILE(");
                            foreach (string file in exclude_files)
                            {
                                // Only the base name is kept: a RAM1 entry "src\a.c" gives
                                // "*(EXCLUDE_FILE(*a.o ).text*);".
                                sb.Append(string.Format("*{0}.o ", Path.GetFileNameWithoutExtension(file)));
                            }
                            sb.Append(").text*);\n");
                        }
                        else
                        {
                            sb.Append("    *(.text*);\n");
                        }
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    KEEP(*(.init));\n");
                        sb.Append("    KEEP(*(.fini));\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.rodata);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.rodata*);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.glue_7t);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    *(.glue_7);\n");
                        sb.Append("    . = ALIGN(4);\n");
                        sb.Append("    etext = .;\n");
                        sb.Append("  }");
                        sb.Append(string.Format(" > FLASH{0}\n  \n", rom.ToString()));
                        sb.Append("  . = ALIGN(4);\n");
                        sb.Append("  _etext = . ;\n");
                        sb.Append("  PROVIDE (etext = .);\n");
                        sb.Append("  _sidata = .;\n  \n");
                    }
                    else
                    {
                        // A non-startup ROM gets a section only when files are assigned to it, one
                        // input line per file.
                        if (ramdict[kvp.Key].Count > 0)
                        {
                            sb.Append(string.Format("  .text{0} : \n", rom.ToString()));
                            sb.Append("  {\n");
                            foreach (string file in ramdict[kvp.Key])
                            {
                                sb.Append(string.Format("    *{0}.o(.text*);\n    . = ALIGN(4);\n", Path.GetFileNameWithoutExtension(file)));
                            }
                            sb.Append("  }");
                            sb.Append(string.Format(" > FLASH{0}\n  \n", rom.ToString()));
                        }
                    }

                }
            }
            ldText = ldText.Replace("$$$TEXT$$$", sb.ToString());
            //userconfig
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in memories)
            {
                if (kvp.Key.Contains("RAM"))
                {
                    // The builder is reused, so it is cleared before each RAM region; a RAM region
                    // with no files replaces its placeholder with an empty string.
                    sb.Clear();
                    int ramIndex = int.Parse(kvp.Key.Substring(3));
                    foreach (string file in ramdict[kvp.Key])
                    {
                        sb.Append(string.Format("    *{0}.o(.text*);\n    . = ALIGN(4);\n", Path.GetFileNameWithoutExtension(file)));
                    }
                    ldText = ldText.Replace(string.Format("$$$RAM_TEXT{0}$$$", ramIndex.ToString()), sb.ToString());
                }
            }

            string ldPath = Configuration.OutputPath + "\\Default.ld";
            System.IO.File.WriteAllText(ldPath, ldText);
            return ldPath;
        }



        /// <summary>
        /// Works only when a UI context exists. On the UI thread it removes incomplete rows from
        /// the MainViewModel memory tables, then serialises snapshots of them as JSON and runs
        /// ESLDServer.exe with that JSON and the Default.ld path, waiting for it to exit.
        /// </summary>
        public void GenerateDefineLDFile()
        {
            if (MainViewModel.UIContext != null)
            {

                MainViewModel.UIContext.Send(_ =>
                {
                    // Each table is walked from the end so a removal does not shift the rows not
                    // yet visited.
                    for (int i = MainViewModel.FlashMemories.Count - 1; i >= 0; i--)
                    {
                        LdFile.FlashMemory flashMemory = MainViewModel.FlashMemories[i];
                        // A flash row is dropped when its name or address is blank or its size is
                        // negative; a size of 0 is kept.
                        if (string.IsNullOrWhiteSpace(flashMemory.flashName) || string.IsNullOrWhiteSpace(flashMemory.flashAddr) || flashMemory.flashSize < 0)
                        {
                            MainViewModel.FlashMemories.Remove(flashMemory);
                        }
                    }
                    for (int i = MainViewModel.RamMemories.Count - 1; i >= 0; i--)
                    {
                        LdFile.RamMemory ramMemory = MainViewModel.RamMemories[i];
                        if (string.IsNullOrWhiteSpace(ramMemory.ramName) || string.IsNullOrWhiteSpace(ramMemory.ramAddr) || ramMemory.ramSize < 0)
                        {
                            MainViewModel.RamMemories.Remove(ramMemory);
                        }
                    }
                    for (int i = MainViewModel.Sections.Count - 1; i >= 0; i--)
                    {
                        LdFile.Section section = MainViewModel.Sections[i];
                        if (string.IsNullOrWhiteSpace(section.Name) || string.IsNullOrWhiteSpace(section.Memory))
                        {
                            MainViewModel.Sections.Remove(section);
                        }
                    }
                    if (MainViewModel.MemoryAllocations != null)
                    {
                        for (int i = MainViewModel.MemoryAllocations.Count - 1; i >= 0; i--)
                        {
                            LdFile.MemoryAllocation allocation = MainViewModel.MemoryAllocations[i];
                            // An allocation is dropped when any one of its content options is
                            // blank, besides a blank type, runtime class or file name.
                            if (string.IsNullOrWhiteSpace(allocation.AllocationType) || allocation.ContentOptions.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(allocation.RuntimeClass) || string.IsNullOrWhiteSpace(allocation.FileName))
                            {
                                MainViewModel.MemoryAllocations.Remove(allocation);
                            }
                        }
                    }
                }, null);
                // The arrays are taken after Send returns, so they reflect the pruned tables.
                LdFile.LDFile ldFile = new LdFile.LDFile
                {
                    Name = "<example>",
                    Type = "<example>",
                    FlashMemories = MainViewModel.FlashMemories.ToArray(),
                    RamMemories = MainViewModel.RamMemories.ToArray(),
                    Sections = MainViewModel.Sections.ToArray(),
                    MemoryAllocations = MainViewModel.MemoryAllocations.ToArray(),
                    FilePath = "example",
                    FileFormat = "example",
                    Describe = "example",
                    Entry = "example",
                    Ramend = "example",
                    Heapend = "example",
                };
                
                string content = Newtonsoft.Json.JsonConvert.SerializeObject(ldFile);
                
                // Applies Windows argument quoting so the JSON survives as one quoted argument:
                // every quote preceded by n backslashes becomes 2n backslashes plus \", so "a"
                // becomes \"a\" and \" becomes \\\".
                content = Regex.Replace(content, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
                
                string output = Path.Combine(Configuration.OutputPath, "Default.ld");
                string rootPath = AppDomain.CurrentDomain.BaseDirectory;//exe绝对路径
                // The server is located relative to the application's base directory, under
                // ESLDServer\ESLDServer\bin\Debug.
                string exePath = Path.Combine(rootPath, "ESLDServer", "ESLDServer", "bin", "Debug", "ESLDServer.exe");

                Process myProcess = new Process();//进程封装类
                myProcess.StartInfo.FileName = exePath;//设置进程的文件名
                string myarguments = string.Format("\"{0}\" \"{1}\"", content,output );//参数加引号
                myProcess.StartInfo.Arguments = myarguments;
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProcess.Start();//启动进程
                // The call blocks until the server exits; its exit code is not checked.
                myProcess.WaitForExit();//等待进程退出
           

            }
           
         
        }


        /// <summary>
        /// Builds the Cortex-M link command line and, as a side effect, sets
        /// Configuration.ldFileName and may write Default.ld. The order is optimisation level,
        /// extra options, -T script, target flags, tool chain flags, map file, -o with all inputs,
        /// library directories, libraries and finally the default C libraries.
        /// </summary>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");
            string str = "";

            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM)
            {
                // Only LLVM gets an optimisation flag; an OptimizationLevel of "O2" gives " -O2 ".
                str = " -" + Configuration.OptimizationLevel + " ";
            }

            string ldFileName;
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                ldFileName = LDFilePath.Trim();
                // For example "ld\my.ld" with project C:\p\x.proj becomes C:\p\ld\my.ld.
                if (!ldFileName.Contains(":"))
                {
                    ldFileName = Path.GetDirectoryName(Configuration.project_path) + @"\" + ldFileName.Trim();
                }
                if (System.IO.File.Exists(ldFileName))
                {
                    Configuration.ldFileName = ldFileName;
                }
                else
                {
                    // A missing user script is replaced by the generated default and a warning;
                    // this warning counts without the 50 cap.
                    ldFileName = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(
                                     string.Empty,  // Subcategory
                                     string.Empty,  // ErrorCode
                                     string.Empty,          // helpKeyword
                                     Configuration.targetFile,
                                     1,
                                     1,

                                     0, // Must be zero or greater
                                     0, // Must be zero or greater.
                                     LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);

                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + ldFileName);
                    Configuration.ldFileName = ldFileName;
                }
            }
            else
            {
                string p = Path.Combine(Configuration.OutputPath, "Default.ld");
                string name = "";
                if (System.IO.File.Exists(p))
                {        //如果重复生成会报错
                    name = p;
                }
                else
                {
                    name = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + name);
                Configuration.ldFileName = name;
            }




            
            LogFile.LogMessage("LD文件完成");

            if (LinkerExtraOption != null)
                str += LinkerExtraOption;

            str = str + " -T \"" + Configuration.ldFileName + "\" ";


            if (Configuration.processor == Configuration.CortexM0)
            {
                // Only CortexM0 selects armv6m; every other processor value is linked as
                // Cortex-M3.
                str += " --target=armv6m-none-eabi -mcpu=cortex-m0 -mfloat-abi=soft -gdwarf-3 ";
            }
            else
            {
                str += " --target=armv7m-none-eabi -mcpu=cortex-m3 -mfloat-abi=soft -gdwarf-3 ";
            }
            
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM)
            {
                str += "-nostartfiles -Xlinker --print-map ";
                str += "-Xlinker --no-enum-size-warning ";
                str += "-mthumb  -mthumb-interwork ";
            }
            // The --gc-sections flag is only added for GCC and ES32CC; LLVM gets the map,
            // enum-size and Thumb flags instead.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_GCC || Configuration.tool_chain_type == Configuration.ToolChainType.TC_ES32CC)
            {
                str += "-Wl,--gc-sections ";
            }
            

            

            str = str + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";

            string cstr = "";
            if (Configuration.c_items != null)
            {
                foreach (ITaskItem item in Configuration.c_items)
                {
                    cstr = cstr + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (ITaskItem item in Configuration.S_items)
                {
                    cstr = cstr + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

                }
            }

            LogFile.LogMessage("SOBJ完成");

            if (Configuration.o_items != null)
            {
                foreach (ITaskItem item in Configuration.o_items)
                {
                    // Extra object items are linked from their own full paths.
                    cstr = cstr + "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");
            
            if (Configuration.lib_items.Count() != 0)
            {
                foreach (ITaskItem item in Configuration.lib_items)
                {
                    cstr = cstr + "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            // Blank dependency entries are skipped; the others are quoted as they stand, without
            // trimming.
            if (Configuration.LibDependences != "")
            {
                foreach (string item in Configuration.LibDependences.Split(','))
                {
                    if (item.Trim() != "")
                    {
                        cstr = cstr + "\"" + item + "\" ";
                    }
                }
            }
            LogFile.LogMessage(".a完成");
            string targetelf = Path.ChangeExtension(Configuration.targetFile, ".elf");
            str = str + "-o \"" + targetelf + "\" " + cstr;

            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (string item in UserLibraryInclude.Split(','))
                {
                    if (item != " " && item != "")
                    {
                        string tmp = item;
                        // Trailing backslashes are removed because a backslash before the closing
                        // quote would escape it in Windows argument parsing.
                        while (tmp[tmp.Length - 1] == '\\')
                        {
                            tmp = tmp.Substring(0, tmp.Length - 1);
                        }
                        if (!tmp.Contains(":"))
                            tmp = Path.GetDirectoryName(Configuration.project_path) + @"\" + tmp.Trim();
                        // The option prefix comes from the "GCCLibraryInclude" entry and is joined
                        // straight to the quoted directory.
                        str = str + "-"+Configuration.SearchOptions("GCCLibraryInclude").paraname+"\"" + tmp.Trim() + "\" ";
                    }
                }
            } 
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string item in UserLibrary.Split(','))
                {
                    if (item != " " && item != "")
                    {
                        str = str + "-" + Configuration.SearchOptions("GCCLibrary").paraname+" " + item.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            // The default libraries are added unless -nodefaultlibs or -nostdlib already appears
            // in the command line built so far.
            if (!str.Contains("-nodefaultlibs") && !str.Contains("-nostdlib"))
            {
                string LibName;
                if (OptimizeLibrary != null && OptimizeLibrary == "True")
                    LibName = "-lgcc_n";
                else
                    LibName = "-lgcc";
                if (Configuration.processor == Configuration.CortexM0)
                {
                    // libgcc is searched under gcc_bin\..\lib\gcc\GCC_Name\GCC_Version\thumb\v6m
                    // for Cortex-M0 and \thumb\v7-m otherwise; libc under gcc_bin\..\GCC_Name\lib
                    // with the same thumb subfolder.
                    str = str + LibName + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version) + "\\thumb\\v6m\" ";

                    str += "-lc -L\"" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name) + "\\lib\\thumb\\v6m\" ";
                }
                else
                {
                    str = str + LibName + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version) + "\\thumb\\v7-m\" ";
                    str += "-lc -L\"" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name) + "\\lib\\thumb\\v7-m\" ";
                }
                str += "-lm ";

            }
            return str;
        }

        /// <summary>
        /// Serialises obj as JSON with the default JsonSerializer settings into an in-memory
        /// string.
        /// </summary>
        public static string Encode(object obj)
        {
            JsonSerializer serializer = new JsonSerializer();
            StringBuilder content = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(content));

            serializer.Serialize(writer, obj);
            return content.ToString();
        }


        /// <summary>
        /// Deserialises JSON text into the given type; malformed text throws, which
        /// GenerateDefaultLd relies on to fall back to its default regions, and the literal null
        /// returns null.
        /// </summary>
        public static object Decode(string str, Type type)
        {
            JsonSerializer serializer = new JsonSerializer();
            JsonTextReader reader = new JsonTextReader(new StringReader(str));
            return serializer.Deserialize(reader, type);
        }
        /// <summary>
        /// Builds the RV32 link command line with the same structure as GetParameters. The
        /// differences are no optimisation flag, -march and -mabi taken from the processor, fixed
        /// -nostartfiles, --gc-sections and -static flags, and library directories chosen per
        /// architecture and ABI.
        /// </summary>
        public string GetRV32Parameters()
        {
            LogFile.LogMessage("生成编译参数");
            string param = "";

            string ldFileName;
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                // The existence test runs on LDFilePath as given, before a relative path is joined
                // to the project directory.
                if (System.IO.File.Exists(LDFilePath))
                {
                    ldFileName = LDFilePath.Trim();
                    if (!ldFileName.Contains(":"))
                    {
                        ldFileName = Path.GetDirectoryName(Configuration.project_path) + @"\" + ldFileName.Trim();
                    }
                    Configuration.ldFileName = ldFileName;
                }
                else
                {
                    ldFileName = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(
                           string.Empty,  // Subcategory
                           string.Empty,  // ErrorCode
                           string.Empty,          // helpKeyword
                           Configuration.targetFile,
                           1,
                           1,

                           0, // Must be zero or greater
                           0, // Must be zero or greater.
                           LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);

                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + ldFileName);
                    Configuration.ldFileName = ldFileName;
                }

            }
            else
            {
                string p = Path.Combine(Configuration.OutputPath, "Default.ld");
                string name = "";
                if (System.IO.File.Exists(p))
                {        //如果重复生成会报错
                    name = p;
                }
                else
                {
                    name = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + name);
                Configuration.ldFileName = name;
            }




            
            LogFile.LogMessage("LD文件完成");

            if (LinkerExtraOption != null)
                param += LinkerExtraOption;

            param = param + " -T \"" + Configuration.ldFileName + "\" ";

            string mabi = Util.GetRV32mabi(Configuration.processor);
            // The processor value is passed directly as -march, and the ABI comes from
            // Util.GetRV32mabi for that processor.
            param += string.Format(" -march={0} -mabi={1} ", Configuration.processor, mabi);

            param += " -nostartfiles -Wl,--gc-sections  -static ";


            param = param + "-Wl,-Map,\"" + Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";

            string cstr = "";
            if (Configuration.c_items != null)
            {
                foreach (ITaskItem item in Configuration.c_items)
                {
                    cstr = cstr + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {
                foreach (ITaskItem item in Configuration.S_items)
                {
                    cstr = cstr + "\"" + Configuration.OutputPath + "\\" + Path.ChangeExtension(Path.GetFileName(item.GetMetadata("FullPath")), ".o") + "\" ";

                }
            }

            LogFile.LogMessage("SOBJ完成");

            if (Configuration.o_items != null)
            {
                foreach (ITaskItem item in Configuration.o_items)
                {
                    cstr = cstr + "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");
            
            if (Configuration.lib_items.Count() != 0)
            {
                foreach (ITaskItem item in Configuration.lib_items)
                {
                    cstr = cstr + "\"" + item.GetMetadata("FullPath") + "\" ";
                }
            }
            if (Configuration.LibDependences != "")
            {
                foreach (string item in Configuration.LibDependences.Split(','))
                {
                    if (item.Trim() != "")
                    {
                        cstr = cstr + "\"" + item + "\" ";
                    }
                }
            }
            LogFile.LogMessage(".a完成");
            string targetelf = Path.ChangeExtension(Configuration.targetFile, ".elf");
            param = param + "-o \"" + targetelf + "\" " + cstr;

            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (string item in UserLibraryInclude.Split(','))
                {
                    if (item != " " && item != "")
                    {
                        string tmp = item;
                        while (tmp[tmp.Length - 1] == '\\')
                        {
                            tmp = tmp.Substring(0, tmp.Length - 1);
                        }
                        if (!tmp.Contains(":"))
                            tmp = Path.GetDirectoryName(Configuration.project_path) + @"\" + tmp.Trim();
                        param = param + "-"+Configuration.SearchOptions("GCCLibraryInclude").paraname+"\"" + tmp.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string item in UserLibrary.Split(','))
                {
                    if (item != " " && item != "")
                    {
                        param = param + "-" + Configuration.SearchOptions("GCCLibrary").paraname+" " + item.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            if (!param.Contains("-nodefaultlibs") && !param.Contains("-nostdlib"))
            {
                    string libname;
                    libname = "-lgcc";
                    // libgcc is searched under
                    // gcc_bin\..\lib\gcc\GCC_Name\GCC_Version\processor\mabi and libc under
                    // gcc_bin\..\GCC_Name\lib\processor\mabi; OptimizeLibrary has no effect here.
                    param = param + libname + " -L\"" + Path.Combine(Configuration.gcc_bin + @"\..\lib\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, mabi) + "\" ";
                    param += "-lc -L\"" + Path.Combine(Configuration.gcc_bin + @"\..", Configuration.GCC_Name, "lib", Configuration.processor, mabi) + "\" ";
                    param += "-lm ";
            }



            return param;
        }
    }
}
