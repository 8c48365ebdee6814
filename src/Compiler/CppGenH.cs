/*
 * Links a firmware project with the GNU toolchain as an MSBuild task, then turns the result into
 * an Intel HEX image and a size report. Execute first settles the linker script: either the user's
 * file, or a Default.ld that GenerateDefaultLd fills in from a template and the memory-region
 * properties. The chosen path goes into Configuration.ldFileName. Execute then runs the linker,
 * objcopy and size in turn through SyncProcess, with Print as the output callback; GetParameters
 * builds the link command for ARM and GetRV32Parameters for RV32. Print turns the tools' error
 * stream into MSBuild errors and warnings, and each stage stops the build once any error has been
 * logged. Most settings and all source, object and library lists come from the shared static
 * Configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace Compiler
{
    /// <summary>
    /// MSBuild task whose settings arrive as string properties; switches, sizes and addresses stay
    /// text until the method that uses them parses them.
    /// </summary>
    public class CppGenH : Task
    {
        /// <summary>
        /// The Required attribute makes MSBuild fail the task before Execute runs if the project
        /// leaves this unset.
        /// </summary>
        [Required]
        public string OutputMap { get; set; }
        public string OutputList { get; set; }
        public string OutputSize { get; set; }
        public string GccCPPDefine { get; set; }
        public string GccCPPExtraOption { get; set; }
        /// <summary>
        /// Read through Configuration.InputSwitch together with the option table's default value to
        /// decide between the user's linker script and the generated one.
        /// </summary>
        public string UseUserLDFile { get; set; }
        public string NoDefaultLibs { get; set; }
        public string NoStdLib { get; set; }
        public string OptimizationSelect { get; set; }
        /// <summary>
        /// Path of the user's linker script; a value without a drive colon is rebased onto the
        /// project's folder once it is found to exist.
        /// </summary>
        public string LDFilePath { get; set; }
        /// <summary>
        /// Origin of RAM1 when RamSize is given; with no RamSize the origin 0x20000000 is used
        /// instead.
        /// </summary>
        public string RamStartAddress { get; set; }
        public string RamSize { get; set; }
        /// <summary>
        /// Either a whole region table wrapped in $ and spaces (decoded when StartupRom is numeric)
        /// or the single ROM1 origin in hex.
        /// </summary>
        public string RomStartAddress { get; set; }
        public string RomSize { get; set; }
        /// <summary>
        /// Comma-separated library search folders, used by both command-line builders.
        /// </summary>
        public string UserLibraryInclude { get; set; }
        public string UserLibrary { get; set; }
        /// <summary>
        /// Read only by the RV32 builder, which appends it verbatim ahead of the other link
        /// options.
        /// </summary>
        public string LinkerExtraOption { get; set; }
        /// <summary>
        /// Either an encoded per-region file table or a plain ;-separated list, depending on
        /// StartupRom.
        /// </summary>
        public string RamFiles { get; set; }
        /// <summary>
        /// Only whether this parses as an integer matters here; it picks which form RomStartAddress
        /// and RamFiles are read in.
        /// </summary>
        public string StartupRom { get; set; }
        public string OptimizeLibrary { get; set; }
        /// <summary>
        /// Reported back to MSBuild: 1 only after link, objcopy and size all finished with no
        /// logged errors, 0 on every failure return and on exceptions.
        /// </summary>
        [Output]
        public int continueSwitch
        {
            get;
            private set;
        }
        /// <summary>
        /// Comma-separated C include folders, passed only by the RV32 builder.
        /// </summary>
        public string UserCInclude { get; set; }

        /// <summary>
        /// Runs the stages strictly in order, because each one consumes the previous one's file:
        /// linker script, then .elf, then .hex, then size report. Every failure sets continueSwitch
        /// to 0 before returning false.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                #region 准备LdFile
                //ld文件的构造
                string filepath;
                string generatedLd = "";
                // InputSwitch decides from the property text and the option table's default
                // whether the user's own script is wanted.
                if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
                {
                    // The raw property value is tested first; only a value that exists is trimmed
                    // and, if it has no drive colon, joined to the project folder.
                    if (System.IO.File.Exists(LDFilePath))
                    {
                        filepath = LDFilePath.Trim();
                        // Treated as relative when no drive colon is present, e.g. link\app.ld
                        // becomes <project dir>\link\app.ld.
                        if (!filepath.Contains(":"))
                        {
                            filepath = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" +
                                    filepath.Trim();
                        }
                        Configuration.ldFileName = filepath;
                    }
                    else
                    {

                        // A missing user script is not fatal: a default script is generated, one
                        // warning is counted and logged, and linking goes on with it.
                        generatedLd = GenerateDefaultLd();
                        Configuration.WarningCount++;
                        Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                        LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                        Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + generatedLd);
                        Configuration.ldFileName = generatedLd;
                    }

                }
                else
                {
                    // Without a user script, an existing Default.ld in the output folder is reused
                    // as is. GenerateDefaultLd runs only when that file is absent, so changed
                    // memory properties reach the script only after the file is regenerated.
                    var defaultldpath = System.IO.Path.Combine(Configuration.OutputPath, "Default.ld");
                    if (System.IO.File.Exists(defaultldpath))
                    {
                        generatedLd = defaultldpath;
                    }
                    else
                    {
                        generatedLd = GenerateDefaultLd();
                    }
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + generatedLd);
                    Configuration.ldFileName = generatedLd;
                }
                LogFile.LogMessage("LD文件完成");
                #endregion

                #region 执行生成Hex文件操作
                LogFile.LogMessage("link");
                // IsRV32 picks the argument builder. Both builders repeat the script selection and
                // set Configuration.ldFileName before they append -T.
                var p = new ProcessInfo(Configuration.GPP, Configuration.IsRV32() ? (GetRV32Parameters()) : (GetParameters()), Configuration.gcc_bin, null, null, Print);
                var sp = new SyncProcess(p);
                // The linker's exit code is kept here but checked only together with objcopy's
                // code below, after the HEX step has already run.
                int linker_ret = sp.Execute();

                // Polls every 10 ms until the linker process has exited, and only then looks at
                // what was logged.
                while (!sp.IsExited())
                    System.Threading.Thread.Sleep(10);
                // Print logs diagnostics through Log, so an error found in the linker's output
                // stops the build here even when its exit code was zero.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }

                #region 生成指令
                LogFile.LogMessage("生成目标文件");
                // A missing objcopy is reported but the run is still attempted; the shared error
                // counter caps such reports at 50.
                if (!System.IO.File.Exists(Configuration.OBJCOPY))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                        Configuration.OBJCOPY + " " + Message.DONOTEXIST);
                    }
                }

                // objcopy reads the .elf beside targetFile and writes Intel HEX to targetFile
                // itself, e.g. out\app.elf becomes out\app.hex when targetFile is out\app.hex.
                p = new ProcessInfo(Configuration.OBJCOPY, string.Format("-O ihex \"{0}\" \"{1}\"",
                    System.IO.Path.ChangeExtension(Configuration.targetFile, ".elf"), Configuration.targetFile),
                    Configuration.gcc_bin, null, null, Print);

                sp = new SyncProcess(p);

                int objcopy_ret = sp.Execute();

                //错误信息
                if (objcopy_ret != 0 || linker_ret != 0)
                {
                    // A non-zero code from either the linker or objcopy fails the task. The
                    // message shows objcopy's code in hex, e.g. 1 is shown as 0x1 and 255 as 0xff.
                    ErrorInfo info = new ErrorInfo("error", p.Exe, 0, 0,
                                    string.Format("执行失败，错误码:0x{0}", Convert.ToString(objcopy_ret, 16)), "");
                    Log.LogError(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column,
                                info.Information);
                    continueSwitch = 0;
                    return false;
                }

                //等待输出异步错误信息

                Utils.WaitSyncComplete(sp);
                // Errors that Print logged from objcopy's output fail the task here as well.
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }




                LogFile.LogMessage("空间分析");
                // Same existence check as for objcopy, applied to the size tool.
                if (!System.IO.File.Exists(Configuration.SIZE))
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                        Configuration.llvm_size + " " + Message.DONOTEXIST);
                    }
                }
                // Berkeley format with -x reports the text, data and bss sizes of the .elf in
                // hexadecimal.
                p = new ProcessInfo(Configuration.SIZE, string.Format(" --format=berkeley -x  \"{0}\"",
                    System.IO.Path.ChangeExtension(Configuration.targetFile, ".elf")), Configuration.gcc_bin, null, null, Print);
                sp = new SyncProcess(p);

                objcopy_ret = sp.Execute();

                //错误信息
                if (objcopy_ret != 0)
                {
                    // Only the size tool's own exit code is tested at this point; the linker and
                    // objcopy codes were handled above.
                    ErrorInfo info = new ErrorInfo("error", p.Exe, 0, 0,
                                    string.Format("执行失败，错误码:0x{0}", Convert.ToString(objcopy_ret, 16)), "");
                    Log.LogError(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column,
                                info.Information);
                    continueSwitch = 0;
                    return false;
                }

                //等待输出异步错误信息

                Utils.WaitSyncComplete(sp);
                if (Log.HasLoggedErrors)
                {
                    continueSwitch = 0;
                    return false;
                }
                #endregion
                // Reached only after all three tools succeeded and nothing was logged as an error.
                continueSwitch = 1;
                return true;
                #endregion
            }
            #region 异常处理
            catch (Exception e)
            {
                // Any exception from file access, process start or parsing is passed to
                // ExceptionShoot, and the task then reports failure.
                Configuration.ExceptionShoot(e);
                continueSwitch = 0;
                return false;
            }
            finally
            {
                // Runs on every exit path: the success return, each failure return and the
                // exception path.
                Util.EndCompiling();
            }
            #endregion

        }


        #region 拼接参数
        /// <summary>
        /// Builds the full ARM link command as one string, and each fragment carries its own
        /// spaces. Options, search paths, the script and the output names come first. Object files
        /// and archives follow, then the -l libraries, with the standard C libraries last so they
        /// can resolve symbols the objects leave open.
        /// </summary>
        public string GetParameters()
        {
            LogFile.LogMessage("生成编译参数");

            //处理ld文件
            string filepath;
            string generatedLd = "";
            string parameterstring = "";

            // Repeats Execute's script selection; the resulting Configuration.ldFileName is what
            // the -T option further down uses.
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                if (System.IO.File.Exists(LDFilePath))
                {
                    filepath = LDFilePath.Trim();
                    if (!filepath.Contains(":"))
                    {
                        filepath = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" +
                                    filepath.Trim();
                    }
                    Configuration.ldFileName = filepath;
                }
                else
                {

                    generatedLd = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                    LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + generatedLd);
                    Configuration.ldFileName = generatedLd;
                }


            }
            else
            {
                var defaultldpath = System.IO.Path.Combine(Configuration.OutputPath, "Default.ld");
                if (System.IO.File.Exists(defaultldpath))
                {
                    generatedLd = defaultldpath;
                }
                else
                {
                    generatedLd = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + generatedLd);
                Configuration.ldFileName = generatedLd;

            }
            LogFile.LogMessage("LD文件完成");


            // Only the Cortex-M0 value gets -mcpu=cortex-m0; every other processor value is linked
            // as Cortex-M3.
            if (Configuration.processor == Configuration.CortexM0)
            {
                parameterstring += " -mcpu=cortex-m0 ";
            }
            else
            {
                parameterstring += " -mcpu=cortex-m3 ";
            }

            // Thumb code with the soft-float ABI and DWARF 3 debug information.
            parameterstring += "-mthumb -mfloat-abi=soft -gdwarf-3 ";


            #region MagicoKit库


            List<string> magicoKitLibraries = new List<string>();
            // Compared with the exact text True, so true or TRUE do not switch on these options or
            // the extra libraries near the end.
            if (Configuration.IsMagicoKit == "True")
            {

                parameterstring += "-save-temps -dumpbase save/ -fpermissive -fexceptions -fpack-struct=4 ";

                parameterstring += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" +
                                   System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath,
                                      "Configure\\MagicoKitInclude\\Include") + "\" ";
                parameterstring += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" +
                                   System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath,
                                      "Configure\\MagicoKitInclude\\Include_view") + "\" ";

                parameterstring += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" +
                                   System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath,
                                      "Configure\\MagicoKitInclude\\Lib") + "\" ";
            }

            // Flags added only for the LLVM tool chain: no start files, and a linker map printed
            // to the output.
            if (Configuration.tool_chain_type == Configuration.ToolChainType.TC_LLVM)
            {
                parameterstring += "-nostartfiles -Xlinker --print-map ";
                parameterstring += "-Xlinker --no-enum-size-warning ";
                parameterstring += "-mthumb  -mthumb-interwork ";
            }



            // Toolchain folders are found relative to gcc_bin's parent. The two library folders
            // are the v6-m Thumb one and the one under the 7.3.1 gcc directory.
            parameterstring += " -I\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\include\" ";


            parameterstring += " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\thumb\\v6-m\" ";
            parameterstring += " -L\"" + Configuration.gcc_bin + "\\..\\arm-none-eabi\\lib\\gcc\\arm-none-eabi\\7.3.1\\thumb\\v6-m\" ";

            // Entries are comma separated, and empty entries or a single space are skipped. For
            // example, libs\,C:\x gives one search flag for <project dir>\libs and one for C:\x.
            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (string str in UserLibraryInclude.Split(','))
                {
                    string rsstr = str;

                    if (rsstr != " " && rsstr != "")
                    {
                        // Strips every trailing backslash, e.g. lib\\ becomes lib; a closing
                        // backslash right before the following quote would escape it on a Windows
                        // command line.
                        while (rsstr[rsstr.Length - 1] == '\\')
                        {
                            rsstr = rsstr.Substring(0, rsstr.Length - 1);
                        }
                        if (!rsstr.Contains(":")) rsstr = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" +
                                    rsstr.Trim();

                        parameterstring += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + rsstr.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");


            // Each entry follows the library option after a space, e.g. a paraname of l and the
            // entry m give -l m.
            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string str in UserLibrary.Split(','))
                {
                    if (str != " " && str != "")
                    {
                        parameterstring += "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + str.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");
            // -T points at the script chosen above; --gc-sections lets the linker drop sections
            // that nothing references.
            parameterstring += " -T \"" + Configuration.ldFileName + "\" ";
            parameterstring += " -Wl,--gc-sections ";



            // The map and the .elf take targetFile's name with only the extension changed.
            parameterstring += "-Wl,-Map,\"" + System.IO.Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
            //使用此选项会自动生成.elf文件
            parameterstring += "-o \"" + System.IO.Path.ChangeExtension(Configuration.targetFile, ".elf") + "\" ";


            #region 目标组合
            // crtso collects quoted inputs in a fixed order: C++ objects, C objects, assembly
            // objects, prebuilt objects, library archives, then the extra dependences.
            string crtso = "";

            if (Configuration.cpp_items != null)
            {

                foreach (ITaskItem t in Configuration.cpp_items)
                {
                    crtso += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(t.GetMetadata("FullPath")), ".o") + "\" ";
                }

            }
            LogFile.LogMessage("CPPOBJ完成");

            if (Configuration.c_items != null)
            {

                foreach (ITaskItem t in Configuration.c_items)
                {
                    crtso += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(t.GetMetadata("FullPath")), ".o") + "\" ";
                }

            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {

                foreach (ITaskItem t in Configuration.S_items)
                {
                    crtso += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(t.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");


            // Prebuilt objects and library archives are passed by their own full paths.
            if (Configuration.o_items != null)
            {
                foreach (ITaskItem t in Configuration.o_items)
                {
                    crtso += "\"" + t.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");
            if (Configuration.lib_items.Count() != 0)
            {
                foreach (ITaskItem t in Configuration.lib_items)
                {
                    crtso += "\"" + t.GetMetadata("FullPath") + "\" ";
                }
            }

            // LibDependences is comma separated; blank entries are skipped, and the others are
            // added without trimming.
            if (Configuration.LibDependences != "")
            {
                foreach (string dependence in Configuration.LibDependences.Split(','))
                {
                    if (dependence.Trim() != "")
                    {
                        crtso += "\"" + dependence + "\" ";
                    }
                }
            }

            LogFile.LogMessage(".a完成");
            #endregion

            parameterstring += crtso;
            // Each library archive is also named with -l: the extension is dropped and a leading
            // lib removed, e.g. C:\libs\libfoo.a gives -lfoo.
            foreach (ITaskItem tasktemp in Configuration.lib_items)
            {
                string libfilename = System.IO.Path.GetFileNameWithoutExtension(tasktemp.GetMetadata("FullPath"));
                if (libfilename.StartsWith("lib"))
                {
                    libfilename = libfilename.Substring(3);
                }
                parameterstring += " -l" + libfilename + " ";
            }

            if (Configuration.IsMagicoKit == "True")
            {
                // A fixed set of libraries linked only for MagicoKit projects, placed before the
                // standard libraries.
                parameterstring += " -lBattleArea -lPicturePuzzle -lES_MagicoKit_Go -lbasic_type_v7m ";
                // magicoKitLibraries is never filled, so this loop adds nothing.
                foreach (string rsstr in magicoKitLibraries)
                {
                    parameterstring += " " + rsstr + " ";
                }
            }

            // Newlib-nano variants and the libnosys stubs come last on the line, so the objects
            // and libraries before them can use them.
            parameterstring += "  -lstdc++_nano -lc_nano -lg_nano -lnosys ";

            #endregion
            return parameterstring;
        }
        /// <summary>
        /// Builds the RV32 link command. The processor string is passed as -march, and the ABI
        /// looked up from it is passed as -mabi. The same pair of values also picks the library
        /// folders added at the end.
        /// </summary>
        public string GetRV32Parameters()
        {

            LogFile.LogMessage("生成编译参数");

            //处理ld文件
            string filepath;
            string generatedLd = "";
            string parameterstring = "";

            var abi = Util.GetRV32mabi(Configuration.processor);
            parameterstring += string.Format(" -march={0} -mabi={1} ", Configuration.processor, abi);
            // Same script selection as the ARM builder; it has to run before -T is appended
            // further down.
            if (Configuration.InputSwitch(UseUserLDFile, Configuration.SearchOptions("UseUserLDFile").defaultval))
            {
                if (System.IO.File.Exists(LDFilePath))
                {
                    filepath = LDFilePath.Trim();
                    if (!filepath.Contains(":"))
                    {
                        filepath = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" +
                                    filepath.Trim();
                    }
                    Configuration.ldFileName = filepath;
                }
                else
                {

                    generatedLd = GenerateDefaultLd();
                    Configuration.WarningCount++;
                    Log.LogWarning(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0,
                    LDFilePath + " " + Message.DONOTEXIST + ", " + Message.GENERATEDEFAULTLD);
                    Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + generatedLd);
                    Configuration.ldFileName = generatedLd;
                }


            }
            else
            {
                var defaultldpath = System.IO.Path.Combine(Configuration.OutputPath, "Default.ld");
                if (System.IO.File.Exists(defaultldpath))
                {
                    generatedLd = defaultldpath;
                }
                else
                {
                    generatedLd = GenerateDefaultLd();
                }
                Log.LogMessage(MessageImportance.High, "\r\n" + Message.DEFUALTGENERATED + generatedLd);
                Configuration.ldFileName = generatedLd;

            }
            LogFile.LogMessage("LD文件完成");


            #region 生成扩展连接参数
            // LinkerExtraOption is appended verbatim here, so a -nodefaultlibs or -nostdlib inside
            // it also stops the default libraries from being added at the end.
            if (LinkerExtraOption != null)
                parameterstring += LinkerExtraOption;

            // Unlike the ARM builder, user C include folders are passed here. Splitting, backslash
            // stripping and project-relative resolution work the same way as for library folders.
            if (UserCInclude != null && UserCInclude.Trim() != "")
            {
                foreach (string str in UserCInclude.Split(','))
                {
                    string rsstr = str;

                    if (rsstr != " " && rsstr != "")
                    {
                        while (rsstr[rsstr.Length - 1] == '\\')
                        {
                            rsstr = rsstr.Substring(0, rsstr.Length - 1);
                        }
                        if (!rsstr.Contains(":")) rsstr = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" +
                                    rsstr.Trim();

                        parameterstring += "-" + Configuration.SearchOptions("GCCCInclude").paraname + "\"" + rsstr.Trim() + "\" ";
                    }
                }
            }

            if (UserLibraryInclude != null && UserLibraryInclude.Trim() != "")
            {
                foreach (string str in UserLibraryInclude.Split(','))
                {
                    string rsstr = str;

                    if (rsstr != " " && rsstr != "")
                    {
                        while (rsstr[rsstr.Length - 1] == '\\')
                        {
                            rsstr = rsstr.Substring(0, rsstr.Length - 1);
                        }
                        if (!rsstr.Contains(":")) rsstr = System.IO.Path.GetDirectoryName(Configuration.project_path) + "\\" +
                                    rsstr.Trim();

                        parameterstring += "-" + Configuration.SearchOptions("GCCLibraryInclude").paraname + "\"" + rsstr.Trim() + "\" ";
                    }
                }
            }
            LogFile.LogMessage("UserLibraryInclude完成");


            if (UserLibrary != null && UserLibrary.Trim() != "")
            {
                foreach (string str in UserLibrary.Split(','))
                {
                    if (str != " " && str != "")
                    {
                        parameterstring += "-" + Configuration.SearchOptions("GCCLibrary").paraname + " " + str.Trim() + " ";
                    }
                }
            }
            LogFile.LogMessage("UserLibrary完成");

            // C++ runtime features are switched off: exceptions, RTTI, __cxa_atexit registration
            // of static destructors and thread-safe local statics.
            parameterstring += " -fabi-version=0 -fno-exceptions -fno-rtti -fno-use-cxa-atexit -fno-threadsafe-statics ";
            // With -nostartfiles no toolchain start files are linked, so the startup code has to
            // come from the project's own objects.
            parameterstring += " -nostartfiles -Xlinker ";

            parameterstring += " -T \"" + Configuration.ldFileName + "\" ";

            parameterstring += "-Wl,--gc-sections ";
            parameterstring += "-Wl,-Map,\"" + System.IO.Path.ChangeExtension(Configuration.targetFile, ".map") + "\" ";
            #endregion
            #region 目标组合
            string crtso = "";

            #region 新连接命令的修改 重建的命令 仅支持目录内o,不支持o文件之间内部互相依赖。
            //需要各自工程自己处理自己工程o文件之间的互相依赖。
            //把o文件放同一个目录下就可以了
            if (Configuration.cpp_items != null)
            {
                // C++ items are added by their own FullPath. C and assembly items are instead
                // mapped to <OutputPath>\<name>.o, as in the ARM builder.
                foreach (ITaskItem t in Configuration.cpp_items)
                {
                    crtso += "\"" + t.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("CPPOBJ完成");
            if (Configuration.c_items != null)
            {

                foreach (ITaskItem t in Configuration.c_items)
                {
                    crtso += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(t.GetMetadata("FullPath")), ".o") + "\" ";
                }

            }
            LogFile.LogMessage("COBJ完成");
            if (Configuration.S_items != null)
            {

                foreach (ITaskItem t in Configuration.S_items)
                {
                    crtso += "\"" + Configuration.OutputPath + "\\" + System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(t.GetMetadata("FullPath")), ".o") + "\" ";
                }
            }
            LogFile.LogMessage("SOBJ完成");
            #endregion
            if (Configuration.o_items != null)
            {
                foreach (ITaskItem t in Configuration.o_items)
                {
                    crtso += "\"" + t.GetMetadata("FullPath") + "\" ";
                }
            }
            LogFile.LogMessage("目标完成");

            // The output name and the whole object list are appended together after the map
            // option.
            var elftostr = System.IO.Path.ChangeExtension(Configuration.targetFile, ".elf");

            parameterstring += "-o \"" + elftostr + "\" " + crtso;

#region rv32的库
            // Searches the whole command built so far, so either flag, for example from
            // LinkerExtraOption, leaves out libgcc and the C libraries.
            if (!parameterstring.Contains("-nodefaultlibs") && !parameterstring.Contains("-nostdlib"))
            {
                // libgcc is searched in
                // <gcc_bin>\..\lib\gcc\<GCC_Name>\<GCC_Version>\<processor>\<abi>, and the C
                // libraries in <gcc_bin>\..\<GCC_Name>\lib\<processor>\<abi>.
                var gccrv32lib = System.IO.Path.Combine(Configuration.gcc_bin + "\\..\\lib\\gcc", Configuration.GCC_Name, Configuration.GCC_Version, Configuration.processor, abi);

                parameterstring += "-lgcc";

                parameterstring += " -L\"" + gccrv32lib + "\" ";
                parameterstring += "-lstdc++ -lc_nano -lg_nano -lnosys  -L\"" +
                                    System.IO.Path.Combine(Configuration.gcc_bin + "\\..", Configuration.GCC_Name, "lib", Configuration.processor, abi) + "\" ";
            }
#endregion
            #endregion
            return parameterstring;
        }

        #endregion

        /// <summary>
        /// Callback handed to each ProcessInfo. It logs the process output, empties the output
        /// queue and turns queued stderr lines into MSBuild diagnostics. The lock on this
        /// serialises concurrent calls. The local info carries one diagnostic across lines within a
        /// call, until a caret line ends it.
        /// </summary>
        public void Print(CProcess cp)
        {
            try
            {
                lock (this)
                {
                    Log.LogMessage(MessageImportance.High, cp.PrintStandardOuputError());
                    // Standard output lines are dequeued and dropped once the combined text has
                    // been logged above.
                    while (cp.OutputQ.Count > 0)
                    {
                        string str = cp.OutputQ.Dequeue();
                    }
                    ErrorInfo info = null;
                    while (cp.ErrorQ.Count > 0)
                    {
                        string str = cp.ErrorQ.Dequeue();

                        // All patterns are tried on every line, but the if chain sets the
                        // precedence: a bare header first, then error lines, generic file lines,
                        // warnings and tool-level errors.
                        Match err1res = err1.Match(str);
                        Match errres = err.Match(str);
                        Match war2res = war2.Match(str);
                        Match gccerrhres = gccerrh.Match(str);
                        Match gccerrh2res = gccerrh2.Match(str);
                        Match gccerrlres = gccerrl.Match(str);
                        // A bare file:line: header, such as an include-chain line, clears the
                        // pending diagnostic so the lines after it are not appended to it.
                        if (gccerrhres.Success)// gcc 错误续
                        {
                            info = null;
                            continue;
                        }
                        else if (err1res.Success)
                        {
                            // A line that names an error after its location starts a new pending
                            // diagnostic; it is logged later, when the caret line arrives.
                            string Message = err1res.Result("${message}");
                            string File = err1res.Result("${file}");
                            int Line = int.Parse(err1res.Result("${line}"));
                            int Colume = int.Parse(err1res.Result("${column}"));
                            string type = err1res.Result("${error}");
                            info = new ErrorInfo(type, File, Line, Colume, Message, "");
                        }
                        else if (errres.Success)// gcc 第一级错误
                        {
                            // Any other line that starts with a file name becomes a pending
                            // diagnostic of type error.
                            string Message = errres.Result("${message}");
                            string File = errres.Result("${file}");
                            int Line = int.Parse(errres.Result("${line}"));
                            int Colume = int.Parse(errres.Result("${column}"));
                            info = new ErrorInfo("error", File, Line, Colume, Message, "");
                        }
                        else if (war2res.Success)// gcc 第一级Warning
                        {
                            // A warning line starts a pending diagnostic whose type is the text
                            // taken from the match.
                            string Message = war2res.Result("${message}");
                            string File = war2res.Result("${file}");
                            int Line = int.Parse(war2res.Result("${line}"));
                            int Colume = int.Parse(war2res.Result("${column}"));
                            string Mode = war2res.Result("${warning}");
                            info = new ErrorInfo(Mode, File, Line, Colume, Message, "");
                        }
                        else if (gccerrh2res.Success)// gcc 第一级核心错误
                        {
                            string Message = gccerrh2res.Result("${message}");
                            Regex reg = new Regex(@"^(?<fpath>([a-zA-Z]:\\)([\s\.\-\w]+\\)*)(?<fname>[\w]+.[\w]+)", RegexOptions.Compiled);
                            string File = reg.Match(str).Value;
                            info = new ErrorInfo("Error", File, 1, 0, Message, "");
                            if (Configuration.ErrorCount < 50)
                            {
                                Configuration.ErrorCount++;
                                Log.LogError(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column,
                                  info.Information);
                            }
                        }
                        else //错误第二行
                        {
                            // Continuation lines are appended to the pending diagnostic; lines
                            // with no pending diagnostic are ignored.
                            if (info != null)
                            {
                                info.Information += "\n" + str;
                            }
                            else
                            {
                                continue;
                            }
                            // gcc prints a caret under the offending column, and that line closes
                            // the diagnostic, which is then logged with all the text gathered
                            // since its first line. The type test is case sensitive, so only types
                            // containing lower-case error or warning are logged here.
                            if (str.Contains("^"))//第二行，压入队列
                            {
                                #region 装载数据
                                if (info.Type.Contains("error"))
                                {
                                    // Each counter stops logging at 50; any diagnostics after that
                                    // are not reported to MSBuild.
                                    if (Configuration.ErrorCount < 50)
                                    {
                                        Configuration.ErrorCount++;
                                        Log.LogError(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column,
                                        info.Information);
                                    }
                                }
                                else if (info.Type.Contains("warning"))
                                {
                                    if (Configuration.WarningCount < 50)
                                    {
                                        Configuration.WarningCount++;
                                        Log.LogWarning(string.Empty, string.Empty, string.Empty, info.FileName, info.Line, info.Column, info.Line, info.Column,
                                        info.Information);
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A parse failure, e.g. a line number such as 99999999999 that overflows int, is
                // logged here and ends processing of the remaining queued lines for this call.
                Utils.LogException(e);
            }
        }

        //组织ld文档
        public string GenerateDefaultLd()
        {
            string lds_filename = null;
            // The same IsMagicoKit text test as the command builder picks between the two
            // templates.
            if (Configuration.IsMagicoKit == "True")
            {
                lds_filename = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath,
                                   "Configure\\Default_MagicoKit.ld");
            }
            else
            {
                lds_filename = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath,
                                    "Configure\\Default_CPP.ld");
            }
            string text = System.IO.File.ReadAllText(lds_filename);
            int rom_count;

            Dictionary<string, Tuple<string, string>> dict;
            Dictionary<string, List<string>> ramfile_dict;

            // A numeric StartupRom selects the encoded form: the $ signs and spaces around
            // RomStartAddress are trimmed and the rest is decoded as the whole region table.
            if (int.TryParse(StartupRom, out rom_count))
            {
                //Decode
                try
                {
                    dict = (Dictionary<string, Tuple<string, string>>)GccGenH.Decode(RomStartAddress.Trim('$', ' '), typeof(Dictionary<string, Tuple<string, string>>));
                }
                catch
                {
                    // If the table cannot be decoded, ROM1 and RAM1 are built from the single
                    // start and size properties, and ROM2, ROM3, RAM2 and RAM3 get length 0x0.
                    dict = new Dictionary<string, Tuple<string, string>>();
                    if (RomSize != null && RomSize.Trim() != "")
                    {
                        dict["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                    }
                    else
                    {
                        // Without RomSize the ROM starts at 0x0 with the configured default size;
                        // RomStartAddress is then ignored.
                        dict["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                    }
                    if (RamSize != null && RamSize.Trim() != "")
                    {
                        dict["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                    }
                    else
                    {
                        dict["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                    }
                    dict["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                    dict["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                    dict["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                    dict["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");
                }

                //ramFiles;
                try
                {
                    // RamFiles is decoded the same way into per-region file lists; if decoding
                    // fails or yields null, all six regions get empty lists.
                    ramfile_dict =
                        (Dictionary<string, List<string>>)GccGenH.Decode(RamFiles.Trim('$', ' '),
                                                                         typeof(Dictionary<string, List<string>>));
                } 
                catch
                {
                    ramfile_dict = null;
                }
                if (ramfile_dict == null)
                {
                    ramfile_dict = new Dictionary<string, List<string>>();
                    ramfile_dict["RAM1"] = new List<string>();
                    ramfile_dict["RAM2"] = new List<string>();
                    ramfile_dict["RAM3"] = new List<string>();
                    ramfile_dict["ROM1"] = new List<string>();
                    ramfile_dict["ROM2"] = new List<string>();
                    ramfile_dict["ROM3"] = new List<string>();
                }
            }
            else
            {
                // Without a numeric StartupRom there is one ROM, and the region table is built
                // from the single properties exactly as in the decode fallback.
                rom_count = 1;
                //Decode
                dict = new Dictionary<string, Tuple<string, string>>();
                if (RomSize != null && RomSize.Trim() != "")
                {
                    dict["ROM1"] = new Tuple<string, string>(RomStartAddress, RomSize);
                }
                else
                {
                    dict["ROM1"] = new Tuple<string, string>("0x0", Configuration.DefaultRomSize);
                }
                if (RamSize != null && RamSize.Trim() != "")
                {
                    dict["RAM1"] = new Tuple<string, string>(RamStartAddress, RamSize);
                }
                else
                {
                    dict["RAM1"] = new Tuple<string, string>("0x20000000", Configuration.DefaultRamSize);
                }
                dict["ROM2"] = new Tuple<string, string>("0x0", "0x0");
                dict["ROM3"] = new Tuple<string, string>("0x0", "0x0");
                dict["RAM2"] = new Tuple<string, string>("0x20000000", "0x0");
                dict["RAM3"] = new Tuple<string, string>("0x20000000", "0x0");

                //ramFiles;
                ramfile_dict = new Dictionary<string, List<string>>();
                ramfile_dict["RAM1"] = new List<string>();
                ramfile_dict["RAM2"] = new List<string>();
                ramfile_dict["RAM3"] = new List<string>();
                ramfile_dict["ROM1"] = new List<string>();
                ramfile_dict["ROM2"] = new List<string>();
                ramfile_dict["ROM3"] = new List<string>();
                if (RamFiles != null && RamFiles.Trim() != "")
                {
                    // Here RamFiles is a plain ;-separated list assigned wholly to RAM1; an empty
                    // part left by a trailing ; is added too.
                    string[] filestr = RamFiles.Trim().Split(';');
                    foreach (string str in filestr)
                    {
                        ramfile_dict["RAM1"].Add(str);
                    }
                }
            }

            string replacestr_rom = "";
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in dict)
            {
                //start
                if (kvp.Key.Contains("ROM"))
                {
                    // The origin is parsed as hex (a 0x prefix is accepted) and rounded up to a
                    // multiple of 4: 0x1001 + 3 = 0x1004, and /4*4 keeps 0x1004. A value that is
                    // not hex throws and fails the build through Execute's catch.
                    uint start = Convert.ToUInt32(kvp.Value.Item1.Trim(), 16);
                    uint rt = (start + 3) / 4 * 4;
                    string n_start;
                    if (rt != start)
                    {
                        n_start = "0x" + Convert.ToString((long)rt, 16);
                    }
                    else
                    {
                        n_start = kvp.Value.Item1;
                    }

                    // An origin that is already aligned keeps its original text; the length is
                    // copied as given, without parsing or alignment.
                    string cs = string.Format("  FLASH{0} (rx)  : ORIGIN = {1}, LENGTH = {2}\n",
                        kvp.Key.Substring(3), n_start, kvp.Value.Item2);
                    replacestr_rom += cs;
                }
            }
            text = text.Replace("$$$FLASH$$$", replacestr_rom);

            string replacestr_ram = "";
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in dict)
            {
                //start
                if (kvp.Key.Contains("RAM"))
                {
                    // RAM origins go through the same hex parse and 4-byte round-up, e.g.
                    // 0x20000002 becomes 0x20000004.
                    uint start = Convert.ToUInt32(kvp.Value.Item1.Trim(), 16);
                    uint rt = (start + 3) / 4 * 4;
                    string n_start;
                    if (rt != start)
                    {
                        n_start = "0x" + Convert.ToString((long)rt, 16);
                    }
                    else
                    {
                        n_start = kvp.Value.Item1;
                    }

                    // RAM1 to RAM3 keep their numbers; zero-length regions are still written to
                    // the script.
                    string cs = string.Format("  RAM{0}   (wx)  : ORIGIN = {1}, LENGTH = {2}\n",
                                              kvp.Key.Substring(3), n_start, kvp.Value.Item2);
                    replacestr_ram += cs;
                }
            }
            text = text.Replace("$$$RAM$$$", replacestr_ram);

            // Always the same file name, so each call overwrites any earlier Default.ld in the
            // output folder.
            string ldPath = Configuration.OutputPath + "\\Default.ld";
            System.IO.File.WriteAllText(ldPath, text);
            return ldPath;
        }
        /// <summary>
        /// Generic file:line:column: message pattern. The file is an optional drive, optional
        /// folders, and a name made of word characters, any one character and a letter. Line,
        /// column and colons are all optional, so most lines that start with such a name match.
        /// </summary>
        Regex err = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[:]*[\s]*(?<message>.*)",
                                 RegexOptions.Compiled);

        /// <summary>
        /// Like err, but Error or error must appear between the location and the message.
        /// </summary>
        Regex err1 = new Regex(@"(?<file>([a-zA-Z]:\\)*[\s\.\-\w\\]+([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ee]rror[\s]*[:]*[\s]*(?<message>.*)",
                                RegexOptions.Compiled);

        /// <summary>
        /// Like err, but Warning or warning must appear between the location and the message.
        /// </summary>
        Regex war2 = new Regex(@"(?<file>([a-zA-Z]:\\)*([\s\.\-\w]+\\)*([\w]+.[A-Za-z]))[:]*(?<line>[0-9]+)*[:]*(?<column>[0-9]+)*[:]*[\s\w]*[Ww]arning[\s]*[:]*[\s]*(?<message>.*)",
                               RegexOptions.Compiled);
        /// <summary>
        /// Fuller gcc form with optional line, column, error and warning parts, for names ending in
        /// .h, .c or .s in either case, or .exe.
        /// </summary>
        Regex gccerr = new Regex(@"[\w\s]*(?<file>([\w]:)?[\\\w\s\./]+\.([HhCcSs]|exe)):((?<line>\s*\d+\s*):)?((?<col>\s*\d+\s*):)?(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*[Ww]arning\s*:)?(?<msg>.*)");
        /// <summary>
        /// Absolute path to a .h, .c or .s file followed by :line: with nothing after it up to the
        /// end of the line.
        /// </summary>
        Regex gccerrh = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):$", RegexOptions.Compiled);
        /// <summary>
        /// name: error: message, where the name is letters, digits, hyphens and spaces, as a tool
        /// prints when an error has no source position.
        /// </summary>
        Regex gccerrh2 = new Regex(@"(?<errexe>[\w\-\s]+):[\w ]*[Ee]rror\s*:(?<message>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Absolute path with :line:column:, then optional error or lower-case warning tags before
        /// the message.
        /// </summary>
        Regex gccerrl = new Regex(@"[\w\s]*(?<file>[\w]:[\\\w\s\.\$\^\{\[\(\)\]\}\+/-]+\.[HhCcSs]):(?<line>\d+):(?<col>\d+):(?<err>[\w\s]*[Ee]rror\s*:)?(?<war>\s*warning\s*:)?(?<msg>.*)", RegexOptions.Compiled);
    }
}
