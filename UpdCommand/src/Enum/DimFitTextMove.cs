namespace UpdCommand.Enum
{
    /// <summary>
    /// 標註方式
    /// </summary>
    internal enum DimFitTextMove
    {
        /// <summary>
        /// （0）維持延長線不動，標註文字隨意移動
        /// </summary>
        KeepDimLineWithText = 0, // DIMTMOVE 0 
        /// <summary>
        /// （1）移動標註文字，加入引線
        /// </summary>
        MoveTextAddLeader = 1, // DIMTMOVE 1
        /// <summary>
        /// （2）移動標註文字，不加入引線
        /// </summary>
        MoveTextNoLeader = 2, // DIMTMOVE 2
    }
}
