using System;

namespace UpdCommand.Enum
{
    /// <summary>
    /// 當前運行命令
    /// </summary>
    [Flags]
    internal enum ActiveCommand
    {
        /// <summary>
        /// 無
        /// </summary>
        None = 0,

        /// <summary>
        /// 普通
        /// </summary>
        Ordinary = 1,

        /// <summary>
        /// 透明
        /// </summary>
        Transparent = 2,

        /// <summary>
        /// 腳本
        /// </summary>
        Script = 4,

        /// <summary>
        /// 對話框
        /// </summary>
        DialogBox = 8,

        /// <summary>
        /// DDE 模式
        /// </summary>
        DDE = 16,

        /// <summary>
        /// AutoLisp 模式
        /// </summary>
        AutoLISP = 32,

        /// <summary>
        /// ARX 模式
        /// </summary>
        ObjectARX = 64
    }
}
