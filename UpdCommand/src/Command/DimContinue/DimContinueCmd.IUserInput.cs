using UpdCommand.Utility;

namespace UpdCommand.Command.DimContinue
{
    public partial class DimContinueCmd
    {
        /// <summary>
        /// 連続寸法コマンドの使用者輸入介面
        /// </summary>
        internal interface IUserInput : IUserInputBase
        {
        }
    }
}
