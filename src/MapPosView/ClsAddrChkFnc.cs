/*
 * Builds the bounding-box block for the address range check. GetAddressCheckXml collects the 住所コード
 * values from a loaded XML document. GetDefAddressCodeData looks those codes up in the comma
 * separated file named by gCheckDefFile. Each matched row becomes a CheckLaLo element in decimal
 * degrees. Both static properties must be set first; with gAddressRangeCheck false nothing is read
 * and an empty string is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Text;



namespace MapPosView
{
    /// <summary>
    /// Its flag and definition file are static, so every caller shares one setting.
    /// </summary>
    internal static class ClsAddrChkFnc
    {
        /// <summary> 範囲チェックフラグ</summary>
        internal static bool gAddressRangeCheck { get; set; }

        /// <summary> チェック定義ファイル</summary>
        internal static string gCheckDefFile { get; set; }

        /// <summary>
        /// 範囲チェック定義ファイルから該当郡/区コードのデータを抽出して、XML文字列に返す。
        /// </summary>
        /// <param name="xDoc"></param>
        ///<returns></returns>
        internal static string GetAddressCheckXml(XmlDocument xDoc)
        {
            string strXml = "";

            // 郡/区チェックしない
            if (gAddressRangeCheck == false)
                return strXml;

            // The // path matches 住所コード elements at any depth, so codes from every part of the
            // document go into one list.
            XmlNodeList GunKuCodeList = xDoc.SelectNodes("//住所コード");
            if (GunKuCodeList == null) return strXml;
            if (GunKuCodeList.Count == 0) return strXml;

            List<string> clist = new List<string>();
            foreach (XmlNode AcodeNode in GunKuCodeList)
            {
                var Acode = AcodeNode.InnerText;

                // Empty codes and the value 99999 are dropped before lookup. Duplicates are kept
                // here, but each definition line is still added only once, because the lookup
                // breaks after its first hit.
                if (Acode == "") continue;

                if (Acode == "99999")
                    continue;

                clist.Add(Acode);
            }

            // With no usable code nothing is wrapped. If codes exist but none is in the file, the
            // CodeCheckList wrapper is still returned, with nothing inside.
            if (clist.Count <= 0) return strXml;

            // Entries follow the order of lines in the definition file, not the order of codes in
            // the document.
            List<AddressCodeData> AddressCodeDataList = GetDefAddressCodeData(gCheckDefFile, clist);

            string result = "";
            for (int i = 0; i < AddressCodeDataList.Count; i++)
            {
                ClsGlobal.DebugAddLog("-----");
                ClsGlobal.DebugAddLog("[" + (i + 1).ToString() + "] 住所コード:" + AddressCodeDataList[i].AddressCode + "  住所名:" + AddressCodeDataList[i].AddressName);
                ClsGlobal.DebugAddLog("[" + (i + 1).ToString() + "] 西側境界座標経度:" + AddressCodeDataList[i].PosWestLon);
                ClsGlobal.DebugAddLog("[" + (i + 1).ToString() + "] 東側境界座標経度:" + AddressCodeDataList[i].PosEastLon);
                ClsGlobal.DebugAddLog("[" + (i + 1).ToString() + "] 北側境界座標緯度:" + AddressCodeDataList[i].PosNorthLat);
                ClsGlobal.DebugAddLog("[" + (i + 1).ToString() + "] 南側境界座標緯度:" + AddressCodeDataList[i].PosSouthLat);
                ClsGlobal.DebugAddLog("-----");

                // Each element holds west, east, north and south in decimal degrees, and the
                // min/max fields are left out. For example, a west value of 1394530 becomes about
                // 139.758333.
                result = result + "<CheckLaLo>";
                result = result + ClsGlobal.DmsToDegStr(AddressCodeDataList[i].PosWestLon) + ",";
                result = result + ClsGlobal.DmsToDegStr(AddressCodeDataList[i].PosEastLon) + ",";
                result = result + ClsGlobal.DmsToDegStr(AddressCodeDataList[i].PosNorthLat) + ",";
                result = result + ClsGlobal.DmsToDegStr(AddressCodeDataList[i].PosSouthLat);
                result = result + "</CheckLaLo>" + "\r\n";
            }

            strXml = "<CodeCheckList>" + "\r\n";
            strXml = strXml + result;
            strXml = strXml + "</CodeCheckList>" + "\r\n";
            
            return strXml;
        }


        /// <summary>
        /// 範囲チェック定義ファイルから該当郡/区コードのデータを抽出して、リストで返す
        /// </summary>
        /// <param name="deffile"></param>
        /// <param name="AcodeList"></param>
        /// <returns></returns>
        internal static List<AddressCodeData> GetDefAddressCodeData(string deffile, List<string> AcodeList)
        {
            var AddressCodeDataList = new List<AddressCodeData>();

            // The whole file is read as Shift_JIS, so a missing file throws here.
            StreamReader sr = new StreamReader(deffile, System.Text.Encoding.GetEncoding("Shift_JIS"));

            string strBuf = sr.ReadToEnd();
            sr.Close();

            // Only CRLF separates lines, and blank lines are dropped.
            string[] strAry = strBuf.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < strAry.Count(); i++)
            {
                // Fields are compared untrimmed, so a code must equal the document text exactly.
                // The field order is code, name, west, east, north, south, then optional min X,
                // max X, min Y, max Y.
                string[] strBuf2 = strAry[i].Split(new string[] { "," }, StringSplitOptions.None);
                if (strBuf2.Count() < 6) continue;

                for (int j = 0; j < AcodeList.Count; j++)
                {
                    if (strBuf2[0] == AcodeList[j])
                    {
                        // A line with 6 to 9 fields, such as one with a trailing comma, has no
                        // extra bounds; a line with fewer than 6 fields was passed over above.
                        if (strBuf2.Count() < 10)
                        {
                            AddressCodeDataList.Add(new AddressCodeData(strBuf2[0], strBuf2[1], strBuf2[2], strBuf2[3], strBuf2[4], strBuf2[5], null, null, null, null));
                        }
                        else
                        {
                            // With ten or more fields, only the first ten are used.
                            AddressCodeDataList.Add(new AddressCodeData(strBuf2[0], strBuf2[1], strBuf2[2], strBuf2[3], strBuf2[4], strBuf2[5], strBuf2[6], strBuf2[7], strBuf2[8], strBuf2[9]));
                        }

                        break;
                    }
                }

            }

            return AddressCodeDataList;
        }

    }

    /// <summary>
    /// Adds a definition row's code and name to the boundary strings that AddressData holds.
    /// </summary>
    public class AddressCodeData : AddressData
    {
        public string AddressCode { get; set; }

        public string AddressName { get; set; }

        public AddressCodeData(string _code, string _name, string _west, string _east, string _north, string _south, string _minx, string _maxx, string _miny, string _maxy)
               : base(_west, _east, _north, _south, _minx, _maxx, _miny, _maxy)
        {
            AddressCode = _code;
            AddressName = _name;
        }

    }

    public class AddressData
    {
        public string PosWestLon { get; set; }

        public string PosEastLon { get; set; }

        public string PosNorthLat { get; set; }

        public string PosSouthLat { get; set; }

        public string PosMinX { get; set; }

        public string PosMaxX { get; set; }

        public string PosMinY { get; set; }
        public string PosMaxY { get; set; }

        /// <summary>
        /// Here every field starts as an empty string. The eight-argument form stores what it is
        /// given, so rows with fewer than ten fields leave the min/max fields null.
        /// </summary>
        public AddressData()
        {
            PosWestLon = "";
            PosEastLon = "";
            PosNorthLat = "";
            PosSouthLat = "";
            PosMinX = "";
            PosMaxX = "";
            PosMinY = "";
            PosMaxY = "";
        }

        public AddressData(string _west, string _east, string _north, string _south, string _minx, string _maxx, string _miny, string _maxy)
        {
            PosWestLon = _west;
            PosEastLon = _east;
            PosNorthLat = _north;
            PosSouthLat = _south;
            PosMinX = _minx;
            PosMaxX = _maxx;
            PosMinY = _miny;
            PosMaxY = _maxy;
        }
    }
}
