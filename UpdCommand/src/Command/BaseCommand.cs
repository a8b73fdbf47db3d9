using Itjp.Ijcad.ApplicationServices.Core;
using UpdCommand.Utility;

namespace UpdCommand.Command
{
    /// <summary>
    /// コマンドの基底クラス
    /// </summary>
    public abstract class BaseCommand
    {
        /// <summary>
        /// コマンドの本体
        /// </summary>
        public abstract void OnCommand();

        /// <summary>
        /// 開始処理: 作業中の図面がなければコマンドを実行しない
        /// </summary>
        /// <returns></returns>
        protected bool Init()
        {
            return Application.DocumentManager.MdiActiveDocument != null;
        }

        /// <summary>
        /// 終了処理: 次のプロンプトを新しい行から始める
        /// </summary>
        protected void Exit()
        {
            WriteMessage("\n");
        }

        /// <summary>
        /// コマンドラインにメッセージを表示
        /// </summary>
        /// <param name="message"></param>
        protected void WriteMessage(string message)
        {
            Util.Editor().WriteMessage(message);
        }

        /// <summary>
        /// コマンドラインに書式付きメッセージを表示
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        protected void WriteMessage(string format, params object[] args)
        {
            Util.Editor().WriteMessage(format, args);
        }
    }
}
