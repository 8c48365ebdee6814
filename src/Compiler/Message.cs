/*
 * Fixed text fragments for the compile tasks' log messages; as const values they are compiled into
 * each caller.
 */
namespace Compiler
{
    /// <summary>
    /// 编译任务报告用的提示文字。
    /// </summary>
    public class Message
    {
        public const string DONOTEXIST = "不存在";
        public const string OUTPUTPATH = "输出路径";
        public const string CLEANEXCEPTION = "清除输出文件时发生异常";
        public const string DEFUALTGENERATED = "使用生成的链接文件：";
        public const string GENERATEDEFAULTLD = "将生成默认链接文件";
    }
}
