using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace MapPosView.Tests
{
    /// <summary>
    /// The rules the map jobs rest on, run on a frmMain made as Program makes it, without showing it.
    /// </summary>
    public class RuleTests
    {
        frmMain form;
        string dir;

        [SetUp]
        public void MakeForm()
        {
            form = new frmMain();
            dir = Path.Combine(Path.GetTempPath(), "mpv-rules-" + System.Guid.NewGuid().ToString("N"));
        }

        [TearDown]
        public void DropForm()
        {
            ClsAddrChkFnc.gAddressRangeCheck = false;
            form.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        object Call(string name, params object[] args)
        {
            return typeof(frmMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        string ErrorText => ((Label)typeof(frmMain).GetField("lblInitErrorMsg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;

        /// <summary>Builds the points of a copy of a kept deliverable, its index changed by the edit.</summary>
        string Points(string deliverable, string minist, System.Func<string, string> edit = null)
        {
            form.vSeikaRootPath = AppRun.CopyDeliverable(deliverable, dir, edit);
            form.vMinist = minist;
            return (string)Call("CreateSendMapString");
        }

        [Test]
        public void DmsDigitsSplitIntoDegreesMinutesSeconds()
        {
            Assert.That(ClsGlobal.SplitHMS("354530"), Is.EqualTo(new[] { "35", "45", "30" }));
            Assert.That(ClsGlobal.SplitHMS("1394530"), Is.EqualTo(new[] { "139", "45", "30" }));
            Assert.That(ClsGlobal.SplitHMS("0354530"), Is.EqualTo(new[] { "35", "45", "30" }));
            // Eight digits and more are read from their right seven.
            Assert.That(ClsGlobal.SplitHMS("21394530"), Is.EqualTo(new[] { "139", "45", "30" }));
            Assert.That(ClsGlobal.DmsToDeg(139, 45, 30), Is.EqualTo(139.758333f).Within(0.00001f));
            // West of Greenwich the minutes and seconds take the minus sign too.
            Assert.That(ClsGlobal.DmsToDegStr("-1394530"), Is.EqualTo("-139.7583"));
        }

        [Test]
        public void OnlySixOrSevenDigitIntegersAreLatitudesOrLongitudes()
        {
            foreach (string value in new[] { "354530", "1394530", "-1394530" })
                Assert.That(Call("chkValueIdoKeido60", value), Is.True, value);
            foreach (string value in new[] { "35453", "13945300", "13945a0", "" })
                Assert.That(Call("chkValueIdoKeido60", value), Is.False, value);
        }

        [Test]
        public void IndexPointsHoldBoundsFacilitiesAndBoringsWithAPosition()
        {
            Assert.That(Points("D", "I"), Is.EqualTo("<LaLoInfo>\r\n<FlagEizen>false</FlagEizen>\r\n"
                + "<IndexLaLo>139.75,139.775,35.69167,35.675</IndexLaLo>\r\n"
                + "<FacilityInfo>\r\n<FacilityRecord>\r\n<FacilityName>第一施設</FacilityName>\r\n<FacilityLaLo>35.68333,139.7583</FacilityLaLo>\r\n</FacilityRecord>\r\n"
                + "<FacilityRecord>\r\n<FacilityName>第二施設</FacilityName>\r\n<FacilityYX>9,-35000.5,-8000.25</FacilityYX>\r\n</FacilityRecord>\r\n</FacilityInfo>\r\n"
                + "<BoringLaLo>\r\n<BoRecord>1,139.76,35.685</BoRecord>\r\n</BoringLaLo>\r\n</LaLoInfo>\r\n"));
        }

        [Test]
        public void BoundsWithoutAUsableValueGiveNoPoints()
        {
            const string designerText = "位置情報が読み取れないか不正な値の為地図情報を表示できません";
            Assert.That(Points("D", "I", x => x.Replace("<北側境界座標緯度>0354130</北側境界座標緯度>", "")), Is.Empty);
            Assert.That(ErrorText, Is.EqualTo(designerText));
            Assert.That(Points("D", "I", x => x.Replace("0354130", "354")), Is.Empty);
            Assert.That(ErrorText, Is.EqualTo(designerText));
            Assert.That(Points("D", "I", x => x.Replace("0354130", "9999999")), Is.Empty);
            Assert.That(ErrorText, Is.EqualTo("「9999999」(対象地域なし)の為、地図情報を表示できません"));
            Assert.That(Points("D", "I", x => x.Replace("1394630", "99999999")), Is.Empty);
            Assert.That(ErrorText, Is.EqualTo("「99999999」(対象地域なし)の為、地図情報を表示できません"));
        }

        [Test]
        public void EizenPointsNeedAFacilityOrBuildingWithAPosition()
        {
            Assert.That(Points("E", "E"), Is.EqualTo("<LaLoInfo>\r\n<FlagEizen>true</FlagEizen>\r\n"
                + "<FacilityRecord>\r\n<FacilityName>庁舎</FacilityName>\r\n<FacilityLaLo>35.6895,139.6917</FacilityLaLo>\r\n</FacilityRecord>\r\n"
                + "<BuildingRecord>\r\n<BuildingName>本館</BuildingName>\r\n<BuildingLaLo>35.6896,139.6918</BuildingLaLo>\r\n</BuildingRecord>\r\n</LaLoInfo>"));
            Assert.That(Points("E", "E", x => x.Replace("<建築物名称>本館</建築物名称>", "")), Does.Contain("<BuildingName></BuildingName>\r\n<BuildingLaLo>35.6896,139.6918</BuildingLaLo>"));
            Assert.That(Points("E", "E", x => x.Replace("35.6895", "")), Is.Empty);
        }

        [Test]
        public void DtdNameDecidesTheDeliverableType()
        {
            Directory.CreateDirectory(dir);
            foreach (var rule in new[] { ("IDXC_E05.DTD", "I", "E"), ("IDXD_E05.DTD", "I", "E"), ("IDXC_E05.DTD", "E", "E"), ("INDE_D05.DTD", "E", "I"), ("INDE_D05.DTD", "I", "I") })
            {
                foreach (string old in Directory.GetFiles(dir)) File.Delete(old);
                File.WriteAllText(Path.Combine(dir, rule.Item1), "");
                form.vMinist = rule.Item2;
                Assert.That(Call("MinistDiffCheck", dir), Is.EqualTo(1));
                Assert.That(form.vMinist, Is.EqualTo(rule.Item3), rule.Item1 + " from " + rule.Item2);
            }
        }

        [Test]
        public void DefinitionLinesGiveTheRangesOfTheIndexCodes()
        {
            Directory.CreateDirectory(dir);
            ClsAddrChkFnc.gCheckDefFile = Path.Combine(dir, "ADR_CHK.csv");
            File.WriteAllText(ClsAddrChkFnc.gCheckDefFile, "13101,千代田区,1394344,1394659,354218,354012\r\n99999,全域,1394344,1394659,354218,354012\r\n"
                + "13102,中央区,1394536,1394800,354200,353748,1,2,3,4\r\n13103,港区\r\n13104,新宿区,1394100,1394300,354200,354000,\r\n", System.Text.Encoding.GetEncoding("Shift_JIS"));
            var index = new System.Xml.XmlDocument();
            index.LoadXml("<i><住所コード>13101</住所コード><住所コード>99999</住所コード><住所コード></住所コード><住所コード>13102</住所コード><住所コード>13999</住所コード><住所コード>13103</住所コード><住所コード>13104</住所コード></i>");
            ClsAddrChkFnc.gAddressRangeCheck = true;
            // A line too short to hold its bounds is passed over; a trailing comma adds no bounds.
            Assert.That(ClsAddrChkFnc.GetAddressCheckXml(index), Is.EqualTo("<CodeCheckList>\r\n<CheckLaLo>139.7289,139.7831,35.705,35.67</CheckLaLo>\r\n"
                + "<CheckLaLo>139.76,139.8,35.7,35.63</CheckLaLo>\r\n<CheckLaLo>139.6833,139.7167,35.7,35.66667</CheckLaLo>\r\n</CodeCheckList>\r\n"));
            var lines = ClsAddrChkFnc.GetDefAddressCodeData(ClsAddrChkFnc.gCheckDefFile, new System.Collections.Generic.List<string> { "13101", "13102" });
            Assert.That(lines[0].AddressName + lines[0].PosMaxY + lines[1].AddressName + lines[1].PosMaxY, Is.EqualTo("千代田区中央区4"));
        }

        [Test]
        public void NoRangesNorLegendWhenTheCheckIsOffOrEveryCodeIsSkipped()
        {
            var index = new System.Xml.XmlDocument();
            index.LoadXml("<i><住所コード>13101</住所コード></i>");
            int height = form.Height;
            Call("AddrCodeExsampleInsert");
            Assert.That(form.Height, Is.EqualTo(height));
            Assert.That(ClsAddrChkFnc.GetAddressCheckXml(index), Is.Empty);
            ClsAddrChkFnc.gAddressRangeCheck = true;
            index.LoadXml("<i><住所コード>99999</住所コード><住所コード></住所コード></i>");
            Assert.That(ClsAddrChkFnc.GetAddressCheckXml(index), Is.Empty);
            Call("AddrCodeExsampleInsert");
            var legend = (PictureBox)typeof(frmMain).GetField("picExample_addr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.That(form.Height, Is.EqualTo(height + legend.Height + 5));
        }
    }
}
