/*
 * Clears the shared compiling flag in global configuration and reports success only when the
 * preceding step passed in an exit code of 1.
 */
using Microsoft.Build.Utilities;
namespace Compiler
{
    public class EndTask : Task
    {
        public int preExitCode { get; set; }
        public override bool Execute()
        {
            global::Configuration.CompileOption.Compiling = false;
            if (preExitCode == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
