using System;

namespace Compiler
{
    /// <summary>
    /// IDE 与链接文件编辑器之间共享的事件和状态。
    /// </summary>
    public static class GlobalEvents
    {
        /// <summary>
        /// 用户应用链接文件设置时调用，编辑器的视图模型在此保存状态。
        /// </summary>
        public static Action ApplyChanges;

        /// <summary>
        /// 已保存过状态文件时为 true，新的视图模型据此载入 ld.ldstate。
        /// </summary>
        public static bool IsSave;
    }
}
