/*
 * Shared helpers for an optional debug log and for turning packed degree-minute-second strings
 * into decimal degrees. DmsToDegStr calls SplitHMS to cut up the digits, using Right for long
 * inputs, then DmsToDeg to add the parts. The first DebugAddLog call with no file name set creates
 * or empties Debug.txt beside the executable, and later calls append to it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MapPosView
{
    public static class ClsGlobal
    {
        /// <summary>
        /// デバッグモード ファイルへの出力
        /// </summary>
        public static bool gDebugMode { get; set; } = false;

        /// <summary>
        /// デバッグファイル名
        /// </summary>
        public static string gDebugFile { get; set; } = "";


        /// <summary>
        /// デバッグ用のログをデバッグファイルに出力する
        /// </summary>
        /// <param name="msg"></param>
        public static void DebugAddLog(string msg)
        {
            // Each call opens the file, appends one timestamped line and closes it again. Nothing
            // touches the disk while debug mode is false.
            if (gDebugMode == false) return;
            if (gDebugFile == "") setDebugFileName();


            StreamWriter sw = new StreamWriter(gDebugFile, true, Encoding.UTF8);
            sw.Write("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "]" + msg + "\r\n");
            sw.Close();
        }

        public static void setDebugFileName()
        {
            if (gDebugMode == false) return;

            // The log is truncated here, so each run starts empty. Setting gDebugFile beforehand
            // makes logging append to that file instead.
            gDebugFile = Path.Combine(Application.StartupPath, "Debug.txt");
            StreamWriter sw = new StreamWriter(gDebugFile, false, Encoding.UTF8);
            sw.Close();
        }


        /// <summary>
        /// 度分秒データ(6桁、7桁、8桁～)をdegrees、分、秒に分ける
        /// 経度の符号付きにのみ対応
        /// </summary>
        /// <param name="strlalo">度分秒データ</param>
        /// <returns>度、分、秒</returns>
        public static string[] SplitHMS(string strlalo)
        {
            string[] splitdeg = new string[3];
            string sign = "";
            string ido = strlalo;

            //マイナス表記場合
            if (strlalo.Substring(0, 1) == "-")
            {
                sign = "-";
                ido = ido.Substring(1);
            }

            // Parsing as long drops leading zeros, so 0354530 is read as six digits (35, 45, 30).
            // Non-digit characters make it throw.
            ido = long.Parse(ido).ToString();


            // Six digits give two degree digits and seven give three, so 1394530 splits into 139,
            // 45 and 30.
            if (ido.Length == 6)
            {
                //6桁の場合（HHMMSS）
                splitdeg[0] = sign + ido.Substring(0, 2);
                splitdeg[1] = ido.Substring(2, 2);
                splitdeg[2] = ido.Substring(4);
            }
            else if (ido.Length == 7)
            {
                //7桁の場合（HHHMMSS）
                splitdeg[0] = sign + ido.Substring(0, 3);
                splitdeg[1] = ido.Substring(3, 2);
                splitdeg[2] = ido.Substring(5);
            }
            else if (ido.Length >= 8)
            {
                //8桁以上の場合は規定されていない形式なので、右から7文字（HHHMMSS）で計算する
                ido = Right(ido, 7);
                splitdeg[0] = sign + ido.Substring(0, 3);
                splitdeg[1] = ido.Substring(3, 2);
                splitdeg[2] = ido.Substring(5);
            }
            else
            {
                //6桁未満の場合は7桁相当でとりあえず計算する
                ido = ido.PadLeft(7, '0');
                // For example, 4530 pads to 0004530 and yields 000, 45, 30.
                splitdeg[0] = sign + ido.Substring(0, 3);
                splitdeg[1] = ido.Substring(3, 2);
                splitdeg[2] = ido.Substring(5);
            }
            // The minutes and seconds take the sign of the degrees.
            splitdeg[1] = sign + splitdeg[1];
            splitdeg[2] = sign + splitdeg[2];

            // An input of -1394530 returns -139, -45, -30, so all the summed parts land on the
            // same side of zero.
            return splitdeg;

        }

        /// <summary>
        /// 度分秒を度に変換する
        /// 符号付き度分秒にのみ対応
        /// </summary>
        /// <param name="vhh">度</param>
        /// <param name="vmm">分</param>
        /// <param name="vss">秒</param>
        /// <returns></returns>
        public static float DmsToDeg(float vhh, float vmm, float vss)
        {
            float fDeg = 0;

            //度
            fDeg = vhh;

            //分
            fDeg = fDeg + (vmm / 60);

            //秒
            fDeg = fDeg + (vss / 3600);

            // For example, 139, 45, 30 gives 139 + 0.75 + 0.008333 ≈ 139.758333. A float keeps
            // only about seven significant digits, so the last places may differ.
            return (float)Math.Round(fDeg, 6, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 度分秒を度に変換する 引数文字列、戻り文字列　符号付き度分秒にのみ対応
        /// </summary>
        /// <param name="Dmsdata"></param>
        /// <returns></returns>
        public static string DmsToDegStr(string Dmsdata)
        {
            var result = SplitHMS(Dmsdata);
            // The degrees are written with a point whatever the machine locale, as they go into
            // comma separated values.
            return DmsToDeg(float.Parse(result[0]), float.Parse(result[1]), float.Parse(result[2])).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 文字列の右から指定長を取得する
        /// </summary>
        /// <param name="str">対象とする文字列</param>
        /// <param name="len"> 文字列の長さ</param>
        /// <returns></returns>
        public static string Right(string str, int len)
        {
            //lenの値チェック
            if (len < 0)
            {
                throw new ArgumentException(
                    "引数'len'は0以上でなければなりません。");
            }

            //引数strがNullの場合はすぐに""を返す
            if (str == null)
            {
                return "";
            }

            // A string no longer than len is returned unchanged; Right("12345", 7) gives "12345".
            if (str.Length <= len)
            {
                //指定した長さが元の文字列以上なら何もしない
                return str;
            }
            else
            {
                //元の文字列を右からlen分返す
                return str.Substring(str.Length - len, len);
            }
        }
    }
}
