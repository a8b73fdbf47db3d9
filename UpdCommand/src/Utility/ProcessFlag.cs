namespace UpdCommand.Utility
{
    /// <summary>
    /// 処理の結果
    /// </summary>
    internal enum ProcessFlag
    {
        /// <summary>
        /// 入力が終わり、処理を続ける
        /// </summary>
        Finished,

        /// <summary>
        /// キャンセルまたは既定の終了
        /// </summary>
        CancelOrDefault
    }
}
