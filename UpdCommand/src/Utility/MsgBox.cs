/*
 * Static wrappers that show modal Windows Forms message boxes grouped by purpose: error, yes/no
 * question, information and yes/no/cancel warning, plus an alert that goes through the CAD
 * application's own dialog. The overloads without a caption use the fixed title, except the
 * one-argument error, which uses "Error". Nothing is kept between calls. Each MessageBox call
 * blocks until the user closes the box, and the result is returned where the caller needs it.
 */
using Itjp.Ijcad.ApplicationServices.Core;
using System.Windows.Forms;
using Application = Itjp.Ijcad.ApplicationServices.Core.Application;

#pragma warning disable CS1591 // XML コメントがないパブリック型またはメンバーの警告を非表示にする
namespace UpdCommand.Utility
{
    /// <summary>
    /// <see cref="MessageBox"/>クラスのラッパー
    /// <para>すべてので静的メソッド</para>
    /// </summary>
    internal class MsgBox
    {
        /// <summary>
        /// Caption shared by the question and information overloads that take no caption.
        /// </summary>
        private const string Title = "IJCAD";

        /// <summary>
        /// エラーダイアログ
        /// </summary>
        public static class Error
        {
            /// <summary>
            /// エラー情報をダイアログで表示
            /// </summary>
            /// <param name="message"></param>
            public static void Show(string message)
            {
                // Uses the literal caption "Error" rather than Title.
                MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            public static DialogResult Show(string message, string caption)
            {
                return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 質問ダイアログ
        /// </summary>
        public static class Ask
        {
            /// <summary>
            /// 質問ダイアログを表示
            /// </summary>
            /// <param name="question"></param>
            /// <returns></returns>
            public static bool Show(string question)
            {
                // Only Yes returns true; No or closing the dialog returns false.
                return MessageBox.Show(question, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            
            public static bool Show(string question, string title, MessageBoxIcon icon)
            {
                // Same Yes-only rule as the one-argument overload, with a caption and icon chosen
                // by the caller.
                return MessageBox.Show(question, title, MessageBoxButtons.YesNo, icon) == DialogResult.Yes;
            }
        }

        /// <summary>
        /// 情報ダイアログ
        /// </summary>
        public static class Info
        {
            /// <summary>
            /// 情報ダイアログを表示
            /// </summary>
            /// <param name="info"></param>
            public static void Show(string info)
            {
                MessageBox.Show(info, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            public static void Show(string info, string caption, MessageBoxIcon mesIcon = MessageBoxIcon.Information)
            {
                // The icon defaults to Information, so passing only a caption matches the
                // one-argument form apart from its title.
                MessageBox.Show(info, caption, MessageBoxButtons.OK, mesIcon);
            }
        }

        /// <summary>
        /// CADダイアログを表示する
        /// </summary>
        public static class Alert
        {
            /// <summary>
            /// 情報ダイアログを表示
            /// </summary>
            /// <param name="info"></param>
            public static void Show(string info)
            {
                // Goes through the CAD application's alert dialog rather than Windows Forms, so no
                // caption or icon can be chosen and nothing is returned.
                Application.ShowAlertDialog(info);
            }
        }

        /// <summary>
        /// 警告ダイアログを表示するクラス
        /// </summary>
        public static class Warning
        {
            /// <summary>
            /// 警告ダイアログを表示
            /// </summary>
            /// <param name="message"></param>
            /// <param name="caption"></param>
            public static DialogResult Show(string message, string caption)
            {
                // Three buttons, so the caller has to tell Yes, No and Cancel apart in the
                // returned DialogResult; closing the window reports Cancel.
                return MessageBox.Show(message, caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            }
        }
    }
}
#pragma warning restore CS1591 // XML コメントがないパブリック型またはメンバーの警告を非表示にする
