namespace Compiler
{
    public class Util
    {
        /// <summary>
        /// 结束 IDE 的编译状态，与 EndTask 相同。
        /// </summary>
        public static void EndCompiling()
        {
            global::Configuration.CompileOption.Compiling = false;
        }

        /// <summary>
        /// 与 RISC-V -march 相配的 ABI：rv32e… 为 ilp32e，带 d（或 g）为 ilp32d，带 f 为 ilp32f，否则 ilp32。
        /// 例如 rv32imac 为 ilp32，rv32imafc 为 ilp32f。
        /// </summary>
        public static string GetRV32mabi(string march)
        {
            string isa = march.Trim().ToLower();
            if (isa.StartsWith("rv32")) isa = isa.Substring(4);
            // 只看基本扩展字母，z/x/s 开头的多字母扩展之后的部分不计
            int end = isa.IndexOfAny(new char[] { '_', 'z', 'x', 's' });
            if (end >= 0) isa = isa.Substring(0, end);
            if (isa.StartsWith("e")) return "ilp32e";
            if (isa.Contains("d") || isa.StartsWith("g")) return "ilp32d";
            if (isa.Contains("f")) return "ilp32f";
            return "ilp32";
        }
    }
}
