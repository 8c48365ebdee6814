/*
 * Deletes build products from the configured output directory so that a later build starts from
 * scratch. Execute first loads the shared Configuration and fails with a logged error when the
 * output directory is missing. For each source item it then removes the files derived from that
 * item's base name, along with the project-level outputs. Afterwards it removes the library
 * folders named in LibDependences. Files are deleted only when they exist, and any exception
 * becomes one logged clean error and a false result.
 */
namespace Compiler
{
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using System;
    using System.IO;

    /// <summary>
    /// Task class for cleaning the product in output path
    /// </summary>
    public class CleanOutput : Task
    {
        #region Main
        public override bool Execute()
        {
            // Runs before any Configuration value below is read, since every path built here comes
            // from that shared state.
            Configuration.Initial();
            try
            {
                if (!Directory.Exists(Configuration.OutputPath))
                {
                    // Logged errors are capped at 50 through the shared ErrorCount. Past the cap
                    // the message is dropped, but the task still returns false.
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                    }
                    return false;
                }
                if (Configuration.source_items != null && Directory.Exists(Configuration.OutputPath))
                {
                    // Outputs per source name: cOutputs for C sources, asmOutputs for assembly
                    // sources, and projectOutputs for the outputs named after the project.
                    string[] cOutputs = { ".I", ".bk", ".bks", ".IASM", ".asm", ".cdbg", ".cg", ".coff", ".err", ".func", ".map", ".obj", ".symt", ".IR", ".o", ".ld" };
                    string[] asmOutputs = { ".dbg", ".err", ".IASM", ".map", ".cof", ".obj", ".o", ".bk", ".acoff" };
                    string[] projectOutputs = { ".asm.rela", ".ccof", ".dsym", ".err", ".hex", ".line", ".lst", ".map", ".rela", ".cof", ".elf", ".hex.rel", ".hex.hcf", ".hex.addrel", ".hrlib", ".alist", ".idb", ".idb_d", ".bki", ".call", ".a" };


                    // Outputs are matched by base name only. For an item src\main.c and OutputPath
                    // D:\out, this removes D:\out\main.obj, D:\out\main.map and the rest of
                    // cOutputs. Two sources with the same name in different folders therefore map
                    // to the same output files here.
                    foreach (var itemfile in Configuration.source_items)
                    {
                        //delete *.c file
                        if (Path.GetExtension(itemfile).ToLower().Equals(".c"))
                        {
                            string file = Path.GetFileNameWithoutExtension(itemfile);
                            foreach (string ext in cOutputs)
                            {
                                if (File.Exists(Configuration.OutputPath + "\\" + file + ext))
                                    File.Delete(Configuration.OutputPath + "\\" + file + ext);
                            }
                        }
                        //delete *.asm *.s file
                        else if (Path.GetExtension(itemfile).ToLower().Equals(".asm") || Path.GetExtension(itemfile).ToLower().Equals(".s"))
                        {
                            string file = Path.GetFileNameWithoutExtension(itemfile);
                            foreach (string ext in asmOutputs)
                            {
                                if (File.Exists(Configuration.OutputPath + "\\" + file + ext))
                                    File.Delete(Configuration.OutputPath + "\\" + file + ext);
                            }
                        }
                        else if (Path.GetExtension(itemfile).ToLower().Equals(".obj") || Path.GetExtension(itemfile).ToLower().Equals(".o"))
                        {
                        }
                        //delete *.hrlib file
                        else if (Path.GetExtension(itemfile).ToLower().Equals(".hrlib"))
                        {
                            // A .hrlib item maps to a directory with the item's base name under
                            // OutputPath, which is deleted together with all its contents.
                            string hrlib = Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(itemfile);
                            if (Directory.Exists(hrlib))
                                Directory.Delete(hrlib, true);
                        }
                        //delete target file
                        foreach (string ext in projectOutputs)
                        {
                            if (File.Exists(Configuration.OutputPath + "\\" + Configuration.ProjectName + ext))
                                File.Delete(Configuration.OutputPath + "\\" + Configuration.ProjectName + ext);
                        }
                        if (File.Exists(Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm"))
                            File.Delete(Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm");
                        if (File.Exists(Configuration.hrcoCompiledFile))
                            File.Delete(Configuration.hrcoCompiledFile);
                        if (File.Exists(Configuration.OutputPath + "\\ram.tmp"))
                        {
                            File.Delete(Configuration.OutputPath + "\\ram.tmp");
                        }
                    }
                    // LibDependences is a comma-separated list, and each entry's base name names a
                    // directory under OutputPath that is deleted recursively. For example,
                    // lib\a.hrlib,b.hrlib removes D:\out\a and D:\out\b.
                    if (Configuration.LibDependences != "")
                    {
                        string[] libfile = Configuration.LibDependences.Split(',');
                        foreach (var file in libfile)
                        {
                            string hrlib = Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(file);
                            if (Directory.Exists(hrlib))
                                Directory.Delete(hrlib, true);
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // The exception itself is not logged. The message reports only that cleaning
                // failed and points at targetFile.
                TaskLoggingHelper log = new TaskLoggingHelper(this);
                if (Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.CLEANEXCEPTION);
                }
                return false;
            }
        }
        #endregion
    }
}
