using System;

namespace UpdCommand.Utility
{
    /// <summary>
    /// エラーの表示
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// 例外のメッセージをCADダイアログで表示
        /// </summary>
        /// <param name="ex"></param>
        public static void ErrorShow(this Exception ex)
        {
            MsgBox.Alert.Show(ex.Message);
        }
    }
}
