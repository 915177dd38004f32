using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using NUnit.Framework;

namespace MapPosView.Tests
{
    /// <summary>
    /// The jobs of the program, each run as the user runs it: MapPosView.exe started as a child
    /// process with its own ini, driven through its windows with xdotool.
    /// </summary>
    public class JobTests
    {
        const string Title = "位置情報表示画面";
        const string IndexD = "<IndexLaLo>139.75,139.775,35.69167,35.675</IndexLaLo>";

        static AppRun Inspection(AppRun app, string deliverable, string minist = "I")
        {
            return app.Ini("StartupStatus", "ETCINDEX").Ini("SeikaPath", app.Deliverable(deliverable)).Ini("Minist", minist);
        }

        /// <summary>Waits until the points have been sent to the map page this many times.</summary>
        static void PointsSent(AppRun app, int times)
        {
            Assert.That(app.WaitFor(() => app.Count("drawGeomObj('<LaLoInfo>") == times), app.Output);
        }

        [Test]
        public void StandaloneStartLoadsBothPagesAndLogsNoPoints()
        {
            using (var app = new AppRun().Start())
            {
                Assert.That(app.Window(Title), Is.Not.Null, app.Output);
                Assert.That(app.WaitFor(() => app.Count("complete") == 2 && app.Log.Contains("直前に実行された位置情報ログ"), 20), app.Output);
                StringAssert.DoesNotContain("<LaLoInfo>", app.Log);
            }
        }

        [Test]
        public void InspectionStartClearsOldOutputsAndSendsThePoints()
        {
            using (var app = new AppRun())
            {
                Inspection(app, "D");
                string images = Path.Combine(app.Dir, "D", "MapImage");
                Directory.CreateDirectory(images);
                foreach (string old in new[] { "LaLoMapImage.jpg", "example1.jpg", "MapViewPosLog.txt" })
                    File.WriteAllText(Path.Combine(images, old), "old");
                app.Start();
                PointsSent(app, 2);
                StringAssert.Contains(IndexD, app.Output);
                StringAssert.Contains("<FlagEizen>false</FlagEizen>\r\n" + IndexD, app.Log);
                Assert.That(Directory.GetFiles(images), Is.Empty);
            }
        }

        [Test]
        public void EizenStartSendsFacilitiesAndBuildingsAsGiven()
        {
            using (var app = new AppRun())
            {
                Inspection(app, "E", "E");
                Directory.CreateDirectory(Path.Combine(app.Dir, "E", "Data", "BORING"));
                File.Copy(Path.Combine(TestContext.CurrentContext.TestDirectory, "Deliverables", "D", "Data", "BORING", "BORING.XML"), Path.Combine(app.Dir, "E", "Data", "BORING", "BORING.XML"));
                app.Start();
                Assert.That(app.WaitFor(() => app.Count("drawGeomObj(") == 2), app.Output);
                StringAssert.Contains("<FlagEizen>true</FlagEizen><FacilityRecord><FacilityName>庁舎</FacilityName><FacilityLaLo>35.6895,139.6917</FacilityLaLo></FacilityRecord>"
                    + "<BuildingRecord><BuildingName>本館</BuildingName><BuildingLaLo>35.6896,139.6918</BuildingLaLo></BuildingRecord>"
                    + "<BoringLaLo><BoRecord>1,139.76,35.685</BoRecord></BoringLaLo>", app.Output);
            }
        }

        [Test]
        public void ReferenceButtonLoadsTheChosenDeliverableAndSwitchesByItsDtd()
        {
            using (var app = new AppRun())
            {
                string d = Path.Combine(app.Deliverable("D"), "Data", "INDEX_D.XML");
                string e = Path.Combine(app.Deliverable("E"), "Data", "INDEX_C.XML");
                app.Start();
                // The map page is loaded before the user turns to 参照....
                Assert.That(app.WaitFor(() => app.Count("complete") == 2, 20), app.Output);
                System.Threading.Thread.Sleep(1000);
                int sent = 0;
                foreach (var choice in new[] { (d, "false"), (e, "true"), (d, "false") })
                {
                    app.Click("参照...");
                    app.Type("成果品の管理ファイル(INDEX_*.XML)を選択してください", choice.Item1);
                    Assert.That(app.WaitFor(() => app.Count("drawGeomObj(") == sent + 1, 20), app.Output);
                    sent++;
                    StringAssert.Contains("<FlagEizen>" + choice.Item2 + "</FlagEizen>", app.Log);
                }
            }
        }

        [Test]
        public void ReferenceToAFolderWithoutIndexOrDtdWarnsAndChangesNothing()
        {
            using (var app = new AppRun())
            {
                string noDtd = Path.Combine(app.Deliverable("D"), "Data");
                File.Delete(Path.Combine(noDtd, "INDE_D05.DTD"));
                string noIndex = Path.Combine(app.Dir, "README.XML");
                File.WriteAllText(noIndex, "<README/>");
                app.Start();
                Assert.That(app.WaitFor(() => app.Count("complete") == 2, 20), app.Output);
                System.Threading.Thread.Sleep(1000);
                foreach (var choice in new[] { (noIndex, "ファイルチェック"), (Path.Combine(noDtd, "INDEX_D.XML"), "省庁タイプチェック") })
                {
                    app.Click("参照...");
                    app.Type("成果品の管理ファイル(INDEX_*.XML)を選択してください", choice.Item1);
                    Assert.That(app.Window(choice.Item2), Is.Not.Null, app.Output);
                    app.Click("OK");
                }
                Assert.That(app.Count("drawGeomObj("), Is.Zero);
                StringAssert.DoesNotContain("<LaLoInfo>", app.Log);
            }
        }

        [Test]
        public void RedisplaySendsThePointsAgain()
        {
            using (var app = new AppRun())
            {
                Inspection(app, "D").Start();
                PointsSent(app, 2);
                app.Click("再表示");
                PointsSent(app, 3);
            }
        }

        [Test]
        public void NoUsablePositionEndsTheProgramAfterTheCountdown()
        {
            using (var app = new AppRun())
            {
                app.Ini("StartupStatus", "ETCINDEX").Ini("SeikaPath", app.Deliverable("D", x => x.Replace("0354130", "99999999"))).Start();
                Assert.That(app.Window("「99999999」(対象地域なし)の為、地図情報を表示できません"), Is.Not.Null, app.Output);
                var watch = Stopwatch.StartNew();
                Assert.That(app.WaitFor(() => app.Closed, 30), app.Output);
                Assert.That(watch.Elapsed.TotalSeconds, Is.GreaterThan(3));
                Assert.That(app.Count("drawGeomObj("), Is.Zero);
            }
        }

        [Test]
        public void StartPageNotOnlineEndsTheProgram()
        {
            using (var app = new AppRun())
            {
                Inspection(app, "D");
                File.Delete(Path.Combine(app.Dir, "index.html"));
                app.Start();
                Assert.That(app.WaitFor(() => app.Closed, 40), app.Output);
                Assert.That(app.Count("complete"), Is.Zero);
                Assert.That(app.Count("drawGeomObj("), Is.Zero);
            }
        }

        [Test]
        public void ServerModeLoadsTheMapPageFromTheMapServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var app = new AppRun())
            {
                string www = Path.Combine(app.Dir, "www", "csgv");
                Directory.CreateDirectory(www);
                File.Move(Path.Combine(app.Dir, "localset", "csgvmap.html"), Path.Combine(www, "csgvmap.html"));
                var info = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + Path.Combine(app.Dir, "www") + "\"")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                using (var server = Process.Start(info))
                {
                    string requests = "";
                    server.ErrorDataReceived += (s, e) => { lock (info) requests += e.Data + "\n"; };
                    server.BeginErrorReadLine();
                    try
                    {
                        Assert.That(app.WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 20));
                        Inspection(app, "D").Ini("StartMode", "SERVER").Ini("GvMapUrl", "http://127.0.0.1:" + port + "/csgv/csgvmap.html").Start();
                        PointsSent(app, 2);
                        Assert.That(app.Count("complete"), Is.EqualTo(2), app.Output);
                        lock (info) StringAssert.Contains("\"GET /csgv/csgvmap.html HTTP/1.1\" 200", requests);
                    }
                    finally
                    {
                        server.Kill();
                    }
                }
            }
        }

        static int Pixels(Color color)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            using (var shot = new Bitmap(screen.Width, screen.Height))
            {
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                int count = 0;
                for (int y = 0; y < shot.Height; y++)
                    for (int x = 0; x < shot.Width; x++)
                    {
                        Color c = shot.GetPixel(x, y);
                        if (System.Math.Abs(c.R - color.R) + System.Math.Abs(c.G - color.G) + System.Math.Abs(c.B - color.B) < 60) count++;
                    }
                return count;
            }
        }

        [Test]
        public void LegendImagesBesideTheExeReplaceTheBuiltInOnes()
        {
            using (var app = new AppRun())
            {
                foreach (var legend in new[] { ("picExample1.jpg", Color.Red), ("picExample2.jpg", Color.Blue) })
                    using (var image = new Bitmap(500, 59))
                    {
                        using (var g = Graphics.FromImage(image)) g.Clear(legend.Item2);
                        image.Save(Path.Combine(app.Dir, legend.Item1), ImageFormat.Jpeg);
                    }
                app.Start();
                Assert.That(app.WaitFor(() => app.Count("complete") == 2, 30), app.Output);
                Assert.That(Pixels(Color.Red), Is.GreaterThan(500 * 59 * 9 / 10));
                Assert.That(Pixels(Color.Blue), Is.Zero);
            }
        }

        [Test]
        public void WindowOpensAtTheIniPosition()
        {
            using (var app = new AppRun().Ini("Location/Top", "37").Ini("Location/Left", "41").Start())
            {
                string id = app.Window(Title);
                Assert.That(id, Is.Not.Null, app.Output);
                Assert.That(app.WaitFor(() => app.Count("complete") == 2, 20), app.Output);
                StringAssert.Contains("Position: 41,37", AppRun.Xdo("getwindowgeometry " + id));
            }
        }

        [Test]
        public void MissingIniShowsEachReadErrorAndGoesOn()
        {
            using (var app = new AppRun())
            {
                File.Delete(app.IniPath);
                app.Start();
                int messages = 0;
                while (app.Window(Title, 0) == null && app.Window("OK", 10) != null)
                {
                    app.Click("OK");
                    messages++;
                }
                Assert.That(app.Window(Title, 10), Is.Not.Null, app.Output);
                // Eight settings and the window position are read.
                Assert.That(messages, Is.EqualTo(9));
            }
        }

        [Test]
        public void CloseSavesTheMapImageLegendAndPointsAndEnds()
        {
            using (var app = new AppRun())
            {
                Inspection(app, "D").Start();
                PointsSent(app, 2);
                app.Click("閉じる");
                string images = Path.Combine(app.Dir, "D", "MapImage");
                Assert.That(app.WaitFor(() => File.Exists(Path.Combine(images, "MapViewPosLog.txt")) && File.ReadAllText(Path.Combine(images, "MapViewPosLog.txt")).Contains("</LaLoInfo>")), app.Output);
                Assert.That(app.Closed);
                using (var map = Image.FromFile(Path.Combine(images, "LaLoMapImage.jpg")))
                    Assert.That(map.Width, Is.GreaterThan(400));
                Assert.That(File.Exists(Path.Combine(images, "example1.jpg")));
                Assert.That(app.Exited(90), app.Output);
            }
        }

        [Test]
        public void SingleStartKeepsOutputsUntilSaveAndCancelWritesNone()
        {
            foreach (string button in new[] { "保存", "キャンセル" })
                using (var app = new AppRun())
                {
                    app.Ini("SeikaPath", app.Deliverable("E")).Ini("Minist", "E");
                    string log = Path.Combine(app.Dir, "E", "MapImage", "MapViewPosLog.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(log));
                    File.WriteAllText(log, "old");
                    app.Start();
                    PointsSent(app, 2);
                    Assert.That(app.Window("保存") != null && app.Window("キャンセル") != null, app.Output);
                    Assert.That(File.ReadAllText(log), Is.EqualTo("old"));
                    app.Click(button);
                    Assert.That(app.WaitFor(() => app.Closed, 20), app.Output);
                    System.Threading.Thread.Sleep(2000);
                    bool saved = button == "保存";
                    Assert.That(File.ReadAllText(log).Contains("<FlagEizen>true</FlagEizen>"), Is.EqualTo(saved), button);
                    Assert.That(File.Exists(Path.Combine(app.Dir, "E", "MapImage", "example2.jpg")), Is.EqualTo(saved), button);
                    Assert.That(File.Exists(Path.Combine(app.Dir, "E", "MapImage", "LaLoMapImage.jpg")), Is.EqualTo(saved), button);
                }
        }

        [Test]
        public void AddressRangeCheckSendsTheCodeRangesAndSavesItsLegend()
        {
            using (var app = new AppRun())
            {
                Inspection(app, "D").Ini("AddressRangeCheck", "TRUE").Ini("DebugMode", "TRUE").Start();
                PointsSent(app, 2);
                StringAssert.Contains(IndexD + "\r\n<CodeCheckList>\r\n<CheckLaLo>139.7289,139.7831,35.705,35.67</CheckLaLo>\r\n</CodeCheckList>", app.Log);
                StringAssert.Contains("住所コード:13101", File.ReadAllText(Path.Combine(app.Dir, "Debug.txt")));
                app.Click("閉じる");
                Assert.That(app.WaitFor(() => File.Exists(Path.Combine(app.Dir, "D", "MapImage", "example_addrcode.jpg"))), app.Output);
            }
        }
    }
}
