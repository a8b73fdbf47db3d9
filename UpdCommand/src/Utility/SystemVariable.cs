/*
 * Reads and writes CAD system variables by name through the application object, converting the raw
 * value to text, bool, int, double, angle or point. The typed getters go through GetString, which
 * turns a null value into an empty string and then parses it. A missing or non-numeric value
 * therefore makes GetDouble and GetInt throw, while GetBool returns false. The angle getters
 * normalise into [0, 2π) with MathEx. The nested Temp class saves a variable's current value, sets
 * a new one and writes the saved value back when disposed, so it belongs in a using block.
 */
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.Runtime;
using System;
using Exception = System.Exception;
using static UpdCommand.Utility.MathEx;

#pragma warning disable CS1591 // XML コメントがないパブリック型またはメンバーの警告を非表示にする
namespace UpdCommand.Utility
{
    /// <summary>
    /// ｼｽﾃﾑ変数を取得・設定する
    /// </summary>
    internal class SystemVariable
    {
        #region Method

        /// <summary>角度文字列形式で角度を取得する</summary>
        /// <returns></returns>
        public static string GetAngleToString(string name)
        {
            return Converter.AngleToString(NormalizeAngle(GetDouble(name)));
        }

        /// <summary>角度をラジアン形式で取得する</summary>
        /// <returns></returns>
        public static double GetAngle(string name)
        {
            // The angle goes to text and back, so the result keeps only the precision of the
            // converter's string form, and it is then normalised again.
            return NormalizeAngle(Converter.StringToAngle(GetAngleToString(name)));
        }

        /// <summary>Point3d形式で座標点を取得する</summary>
        /// <returns></returns>
        public static Point3d GetPoint3d(string name)
        {
            try
            {
                //( ***.**,  ***.**,  ***.**)の形式
                string[] strs = GetString(name).Trim('(', ')').Split(',');
                // The value needs three comma-separated numbers once the parentheses are trimmed;
                // double.Parse follows the current culture.
                return new Point3d(double.Parse(strs[0]), double.Parse(strs[1]), double.Parse(strs[2]));
            }
            catch (Exception ex)
            {
                // Any lookup or parse failure is reported through the logger and returns the
                // origin rather than throwing.
                Logger.ErrorShow(ex);
                return Point3d.Origin;
            }
        }

        /// <summary>オブジェクト形式でシステム変数を取得する</summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static object GetValue(string name)
        {
            return Application.GetSystemVariable(name);
        }

        /// <summary>文字列形式でシステム変数を取得する</summary>
        /// <param name="name">取得するシステム変数名</param>
        /// <returns></returns>
        public static string GetString(string name)
        {
            var payload = Application.GetSystemVariable(name);
            return payload == null ? "" : payload.ToString();
        }

        /// <summary>真偽値形式でシステム変数を取得する</summary>
        /// <param name="name">取得するシステム変数名</param>
        /// <returns></returns>
        public static bool GetBool(string name)
        {
            var payload = GetString(name);

            // Only the exact text "1" is true; "0", "2" and an empty or missing value are all
            // false.
            if (string.IsNullOrEmpty(payload))
                return false;
            else
                return payload == "1";
        }

        /// <summary>浮動小数点数にシステム変数を取得する</summary>
        /// <returns></returns>
        public static double GetDouble(string name)
        {
            // A null variable becomes "" and makes double.Parse throw FormatException.
            return double.Parse(GetString(name));
        }

        /// <summary>整数形式でシステム変数を取得する</summary>
        /// <returns></returns>
        public static int GetInt(string name)
        {
            return int.Parse(GetString(name));
        }

        /// <summary>オブジェクト形式でシステム変数を設定する</summary>
        public static void SetValue(string name, object value)
        {
            Application.SetSystemVariable(name, value);
        }

        /// <summary>文字列型でシステム変数を設定する</summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetString(string name, string value)
        {
            Application.SetSystemVariable(name, value);
        }

        /// <summary>真偽値型でシステム変数を設定する</summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetBool(string name, bool value)
        {
            // The flag is stored as 1 or 0, which is what GetBool reads back.
            Application.SetSystemVariable(name, value ? 1 : 0);
        }

        /// <summary>整数型でシステム変数を設定する</summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetInt(string name, int value)
        {
            Application.SetSystemVariable(name, value);
        }

        #endregion Method

        /// <summary>
        /// システム変数を一時的に変更するクラス
        /// </summary>
        public class Temp : IDisposable
        {
            private readonly string _name;
            private readonly object _value;
            public Temp(string name, object value)
            {
                //元データ保持
                _name = name;
                // The old value is read before the new one is written. If SetValue throws, the
                // constructor fails and no object exists to restore it.
                _value = SystemVariable.GetValue(_name);
                //値変更
                SystemVariable.SetValue(_name, value);
            }

            /// <summary>
            /// Restores the value captured at construction, even if the variable was changed again
            /// inside the using block.
            /// </summary>
            public void Dispose()
            {
                //Usingを抜けるときに元の値に戻す
                SystemVariable.SetValue(_name, _value);
            }
        }
    }
}
#pragma warning restore CS1591 // XML コメントがないパブリック型またはメンバーの警告を非表示にする
