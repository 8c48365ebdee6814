using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// The first task of every build, the pair of EndTask: sets from the project's items and
    /// properties what the compile tasks read, marks the IDE as compiling and calls
    /// Configuration.Initial().
    /// </summary>
    public class StartTask : Task
    {
        [Required]
        public string ProjectPath { get; set; }
        [Required]
        public string ProjectName { get; set; }
        public string ProjectType { get; set; }
        [Required]
        public string OutputPath { get; set; }
        /// <summary> TC_LLVM (default), TC_GCC or TC_ES32CC. </summary>
        public string ToolChainType { get; set; }
        /// <summary> Every source of the project; each task takes the kind it builds by extension. </summary>
        public ITaskItem[] Sources { get; set; }

        public override bool Execute()
        {
            ITaskItem[] sources = Sources ?? new ITaskItem[0];
            Func<string[], ITaskItem[]> items = exts => sources.Where(i => exts.Contains(Path.GetExtension(i.ItemSpec).ToLower())).ToArray();

            Configuration.project_path = Path.GetFullPath(ProjectPath);
            Configuration.ProjectName = ProjectName;
            Configuration.ProjectType = ProjectType;
            // The tasks join names to OutputPath with and without a separator, so it ends in one.
            string output = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Configuration.project_path), OutputPath));
            Directory.CreateDirectory(output);
            Configuration.OutputPath = output.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Configuration.targetFile = Configuration.OutputPath + ProjectName + ".hex";

            Configuration.source_items = sources.Select(i => i.GetMetadata("FullPath")).ToList();
            Configuration.c_items = items(new[] { ".c" });
            Configuration.S_items = items(new[] { ".s", ".asm" });
            Configuration.cpp_items = items(new[] { ".cpp", ".cc", ".cxx" });
            Configuration.o_items = items(new[] { ".o" });
            Configuration.lib_items = items(new[] { ".a" });
            Configuration.obj_items = items(new[] { ".obj" });
            Configuration.obj_files = Configuration.obj_items.Select(i => i.GetMetadata("FullPath")).ToArray();
            Configuration.asm_items = new ITaskItem[0];
            Configuration.asm_files = new string[0];
            Configuration.lkr_files = items(new[] { ".lkr" }).Select(i => i.GetMetadata("FullPath")).ToArray();

            Configuration.tool_chain_type = string.IsNullOrEmpty(ToolChainType)
                ? Configuration.ToolChainType.TC_LLVM
                : (Configuration.ToolChainType)Enum.Parse(typeof(Configuration.ToolChainType), ToolChainType);
            Configuration.compiler_time = DateTime.Now;
            Configuration.ErrorCount = 0;
            Configuration.WarningCount = 0;
            global::Configuration.CompileOption.Compiling = true;
            Configuration.Initial();
            return true;
        }
    }
}
