/*
 * Shows a project's survey positions on an embedded WebView2 map and saves a capture of that map
 * when the window closes. On load, IniLoad reads the XML settings file and sets the start mode.
 * CreatePointStart then turns the project's INDEX and BORING XML files into one LaLoInfo XML
 * string and logs it. When the window is first shown, MapLoad starts WebView2, loads a local
 * index.html to check for "online" and then opens the map page. MapRefresh escapes the stored XML
 * and hands it to the page's drawGeomObj function. On closing, the form saves its position and, in
 * modes 0 and 1, writes the map capture, legend image and position log into the project's MapImage
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Label = System.Windows.Forms.Label;

namespace MapPosView
{
    /// <summary>
    /// State is kept in form fields rather than passed between methods. IniLoad must run before
    /// CreatePointStart, MapRefresh and the closing logic, because they all read vSeikaRootPath,
    /// vMinist and gStartUpMode.
    /// </summary>
    public class frmMain : Form
    {
        /// <summary>
        /// Starts at a count of 1. MapLoadAsync resets it before each navigation and waits on it,
        /// and webView21_NavigationCompleted signals it, so each page load is awaited for at most
        /// five seconds.
        /// </summary>
        readonly CountdownEvent condition = new CountdownEvent(1) ;

        //for OLE library
        [DllImport("ole32.dll")]
        static extern int OleDraw(IntPtr pUnk, int dwAspect, IntPtr hdcDraw, ref Rectangle lprcBounds);
        /// <summary>
        /// Aspect values for the dwAspect argument of the OleDraw import in ole32.
        /// </summary>
        const int DVASPECT_CONTENT = 1;
        const int DVASPECT_THUMBNAIL = 2;
        const int DVASPECT_ICON = 4;
        const int DVASPECT_DOCPRINT = 8;

        private System.ComponentModel.IContainer components = null;

        Button btnClose;

        private PictureBox pictureBox1;

        /// <summary>
        /// Set by IniLoad. It is 0 unless StartupStatus is SINGLESTARTUP. With SINGLESTARTUP it is
        /// 2 when SeikaPath is STANDALONE and 1 otherwise. It controls which buttons show, which
        /// files are deleted at start, and whether closing saves a capture.
        /// </summary>
        public int gStartUpMode = 0;
        public string gStartupStatus = "";
        /// <summary>
        /// While true, webBrowser1_Navigating lets a navigation go ahead. While false, a link to an
        /// existing file is cancelled and the map reloads from that file's folder.
        /// </summary>
        public bool SelfNavigate = false;
        Button btnSendPoint;
        /// <summary>
        /// Set true by btnClose_Click and false by btnCancel_Click. In mode 1, frmMain_FormClosing
        /// saves the capture only when it is true.
        /// </summary>
        public bool gSaveUpdate = false;
        /// <summary>
        /// Map page loaded when StartMode is SERVER. IniLoad replaces it with the GvMapUrl setting
        /// when that setting is not empty.
        /// </summary>
        public string GvMapUrl = @"http://license-sv.example/csgv/csgvmap.html";
        /// <summary>
        /// Map page loaded when StartMode is anything other than SERVER.
        /// </summary>
        public string GvMapUrlLocal = Path.Combine(Application.StartupPath, @"localset\csgvmap.html");
        /// <summary>
        /// Settings file read by getIniXmlData and IniLoad and rewritten by SaveIni. Every setting
        /// is read again from disk each time it is needed.
        /// </summary>
        public string vIniPath = Path.Combine(Application.StartupPath, @"MapPosViewIni.xml");
        public string vStartMode = "";
        public string vSeikaRootPath = "";
        /// <summary>
        /// "E" selects the INDEX_E layout in CreateSendMapString and the second legend picture. Any
        /// other value selects the boundary-and-boring layout. MinistDiffCheck may change it.
        /// </summary>
        public string vMinist = "";
        public string vLaLoMapImage = "";
        public string vExampleImage = "";
        public string vExampleAdrChkImage = "";
        public string vLaLoLogname = "";
        
        /// <summary>
        /// LaLoInfo XML last built by CreateSendMapString. An empty string means no usable
        /// position, and MapLoad, MapRefresh and the closing logic all test for it.
        /// </summary>
        public string createPointXml = "";
        /// <summary>
        /// Assigned only when CreateSendMapString builds a result. An early empty return or a
        /// caught error leaves the previous value in place. ScreenShotSaveAndCopy writes this field
        /// to the position log.
        /// </summary>
        public string createPointXmlOrg = "";
        private Label lblInitErrorMsg;
        private PictureBox picExample2;
        private Label label1;
        private Label label2;
        private PictureBox picExample1b;
        private Button btnSelectIndex;
        private OpenFileDialog openFileDialog1;
        private WebView2 webView21;
        /// <summary>
        /// Becomes true only after index.html reports "online". Without it, closing saves no
        /// capture.
        /// </summary>
        public bool chkonline = false;
        private Button btnCancel;
        private PictureBox picExample_addr;
        private Button btnDebug;

        public frmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters. IniLoad sets the paths, mode and address-check flag. CreatePointStart
        /// reads them, and AddrCodeExsampleInsert reads the flag that IniLoad has just set.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            IniLoad();
            CreatePointStart();

            CheckChangeLegendImage();
            AddrCodeExsampleInsert();
        }
        /// <summary>
        /// Replaces the legend images built into the form with picExample1.jpg or picExample2.jpg
        /// when those files are in the application folder. A missing file keeps the built-in image.
        /// </summary>
        private void CheckChangeLegendImage()
        {
            string complegend1 = Path.Combine(Application.StartupPath, "picExample1.jpg");
            string complegend2 = Path.Combine(Application.StartupPath, "picExample2.jpg");

            if (File.Exists(complegend1))
            {
                picExample1b.Image = new Bitmap(complegend1);
            }
            if (File.Exists(complegend2))
            {
                picExample2.Image = new Bitmap(complegend2);
            }
        }
        /// <summary>
        /// When address range checking is on, shows the extra legend strip and makes the window
        /// taller by the strip's height plus 5 pixels. With the designer sizes that is 30 + 5 = 35
        /// pixels.
        /// </summary>
        private void AddrCodeExsampleInsert()
        {
            // アドレスチェック範囲チェック設定
            if (ClsAddrChkFnc.gAddressRangeCheck)
            {
                picExample_addr.Visible = true;
                this.Height = this.Height + picExample_addr.Height + 5;
            }
        }
        /// <summary>
        /// Called without being awaited from frmMain_Shown. MapLoad runs only after the
        /// CoreWebView2 has been created, because MapLoadAsync uses webView21.CoreWebView2
        /// directly.
        /// </summary>
        private async void InitializeAsync()
        {
            await webView21.EnsureCoreWebView2Async();

            MapLoad();
        }

        /// <summary>
        /// While SelfNavigate is false, a navigation is cancelled, and if its URL names an existing
        /// file, that file's folder becomes the new project root through MapChangeRefresh without
        /// the DTD check.
        /// </summary>
        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (!SelfNavigate)
            {
                e.Cancel = true;
                string uriPath = e.Url.ToString();
                // Converts a file URI to a local path so File.Exists can test it. Any other URI is
                // passed through unchanged and will not match a file.
                uriPath = ChangeUriToWinPath(uriPath);

                string vLastPath = "";
                if (File.Exists(uriPath))
                {
                    vLastPath = Path.GetDirectoryName(uriPath);
                    MapChangeRefresh(vLastPath, false);
                }
            }
        }
        private string ChangeUriToWinPath(string uriPath)
        {
            Uri uri = new Uri(uriPath);
            if (uri.IsFile)
            {
                return uri.LocalPath + Uri.UnescapeDataString(uri.Fragment);
            }
            else
                return uriPath;
        }
        /// <summary>
        /// Updates the legend picture for the current vMinist, rebuilds createPointXml, and
        /// overwrites MapViewPosLog.txt in the application folder. The log holds a header with the
        /// current time followed by the new XML, which may be empty.
        /// </summary>
        private void CreatePointStart()
        {
            RefreshExamplePic();
            createPointXml = CreateSendMapString();

            //直前の対象施設位置情報を保存しておく
            string logfileName = Path.Combine(Application.StartupPath, "MapViewPosLog.txt");

            // The second argument, false, truncates the file, so the log only ever holds the
            // latest run.
            StreamWriter sw = new StreamWriter(logfileName, false, System.Text.Encoding.GetEncoding("UTF-8"));

            sw.Write("======================================================================\r\n");
            sw.Write("直前に実行された位置情報ログ\r\n");
            sw.Write("実行された時間:" + "[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "]" + "\r\n");
            sw.Write("======================================================================\r\n");
            sw.Write(createPointXml + "\r\n");

            sw.Flush();
            sw.Close();
        }
        /// <summary>
        /// Both legend pictures sit at the same location in the designer, so exactly one of them is
        /// shown: picExample2 for vMinist "E" and picExample1b otherwise.
        /// </summary>
        private void RefreshExamplePic()
        {
            if (vMinist != "E")
            {
                picExample1b.Visible = true;
                picExample2.Visible = false;
            }
            else
            {
                picExample1b.Visible = false;
                picExample2.Visible = true;
            }
        }
        /// <summary>
        /// InitializeAsync is started without being awaited. MapLoad therefore runs later on the UI
        /// thread, after WebView2 is ready, while this handler sleeps for one second and then pumps
        /// pending messages.
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            SelfNavigate = true;
            InitializeAsync();
            Thread.Sleep(1000);
            Application.DoEvents();
        }

        /// <summary>
        /// In modes 0 and 1 with no position XML, shows the error label and starts the five-second
        /// auto close. Otherwise it checks connectivity through index.html and then loads the map
        /// page. MapChangeRefresh and the button click that follow each rebuild and send the
        /// points.
        /// </summary>
        private async void MapLoad()
        {
            Application.DoEvents();

            if (gStartUpMode == 0 || gStartUpMode == 1)
            {
                //最初に起動された時のチェック
                if (createPointXml == "")
                {
                    lblInitErrorMsg.Visible = true;
                    ErrorMapView();
                    return;
                }
                lblInitErrorMsg.Visible = false;
            }

            // index.html is expected to put "online" into the element with id message. Any other
            // content, or a navigation that times out, leads to the error path.
            await MapLoadAsync(Path.Combine(Application.StartupPath, "index.html"));
            var innerHtml = await webView21.ExecuteScriptAsync( "document.getElementById('message').innerHTML;");

            // ExecuteScriptAsync returns the result as JSON, so a string comes back wrapped in
            // double quotes. For example, "\"online\"" becomes "online".
            innerHtml = innerHtml.Trim('"');
            if (innerHtml != "online")
            {
                chkonline = false;
                ErrorMapView();
                return;
            }

            chkonline= true;
            // Only the exact value SERVER picks the remote page. An empty or missing StartMode
            // uses the local copy.
            if (vStartMode == "SERVER")
            {
                await MapLoadAsync(GvMapUrl);
            }
            else
            {
                await MapLoadAsync(GvMapUrlLocal);
            }

            // Rebuilds the XML from vSeikaRootPath after the map page has loaded.
            MapChangeRefresh(vSeikaRootPath, false);

            SelfNavigate = false;
            // Clearing SelfNavigate hands later navigations to webBrowser1_Navigating. The click
            // runs MapRefresh to draw the points again.
            btnSendPoint.PerformClick();

        }
        /// <summary>
        /// Resets the countdown, starts the navigation, and waits off the UI thread for up to 5000
        /// ms for webView21_NavigationCompleted to signal. The result is only printed, so callers
        /// carry on the same way after a timeout as after success.
        /// </summary>
        private async Task MapLoadAsync(string url)
        {
            string result = "";

            // The reset must come before Navigate. Otherwise a completion from an earlier page
            // could release the wait.
            condition.Reset();
            webView21.CoreWebView2.Navigate(url);
            await Task.Run(() =>
            {
                if (condition.Wait(5000)) //5sec timout
                    result = "ok";
                else
                    result = "timeout";
            });
            Debug.Print("result:" + result);

        }

        /// <summary>
        /// Disables the redraw button and starts the countdown that closes the application.
        /// </summary>
        private void ErrorMapView()
        {
            btnSendPoint.Enabled = false;
            AutoEndApp();
        }
        /// <summary>
        /// Sets a control's text from any thread. AutoEndApp's timer raises Elapsed on a
        /// thread-pool thread, so the setter is marshalled to the UI thread with Invoke in that
        /// case.
        /// </summary>
        private void TextUpdate(Control control, string text)
        {
            Action setter = new Action(() =>
            {
                control.Text = text;
            });
            if (control.InvokeRequired)
            {
                control.Invoke(setter);
            }
            else
            {
                setter.Invoke();
            }
        }

        /// <summary>
        /// 5秒後に自動終了
        /// </summary>
        private void AutoEndApp()
        {
            // Seconds shown on the close button. The first tick happens one second after Start.
            int second = 5;

            // A System.Timers.Timer with no SynchronizingObject, so its Elapsed handler runs off
            // the UI thread. That is why TextUpdate is used.
            var t = new System.Timers.Timer(1000);

            TextUpdate(btnClose, "終了\r\n(自動終了まで " + second.ToString() + " 秒)");

            //イベントハンドラの登録
            t.Elapsed += new ElapsedEventHandler((object e, ElapsedEventArgs ae) => {
                // Starting at 5, ticks one to four count down to 1. The fifth tick, at about five
                // seconds, finds 1 and exits the application.
                if (second > 1)
                {
                    second--;
                    TextUpdate(btnClose, "終了\r\n(自動終了まで " + second.ToString() + " 秒)");
                    Application.DoEvents();
                }
                else
                {
                    // Stops the timer before exiting so that no further tick runs during shutdown.
                    t.Stop();
                    Application.Exit();
                }
            });

            //タイマー開始
            t.Start();
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

        }

        /// <summary>
        /// The 再表示 button. It also runs programmatically from MapLoad,
        /// chkFaciVisible_CheckedChanged and, through MapChangeRefresh, after a root change.
        /// </summary>
        private void btnSendPoint_Click(object sender, EventArgs e)
        {
            MapRefresh();
        }
        /// <summary>
        /// Decides whether to show the error label and then passes createPointXml to the page's
        /// drawGeomObj. In mode 2 with a STANDALONE root, or in modes other than 0 and 1 with empty
        /// XML, nothing is sent. In modes 0 and 1, empty XML is still sent as an empty argument.
        /// </summary>
        private void MapRefresh()
        {
            // started by map start
            if (gStartUpMode == 0 || gStartUpMode == 1)
            {
                //最初に起動された時のチェック
                if (createPointXml == "")
                {
                    lblInitErrorMsg.Visible = true;
                }
                else
                {
                    lblInitErrorMsg.Visible = false;
                }
            }
            else
            {
                // started by map viewer
                if (vSeikaRootPath == "STANDALONE")
                {
                    lblInitErrorMsg.Visible = false;
                    return;
                }

                if (createPointXml == "")
                {
                    lblInitErrorMsg.Visible = true;
                    return;
                }
                lblInitErrorMsg.Visible = false;
            }
            // 入力が不正なxmlの場合実行されなかった
            string sendPointXml = createPointXml.Replace("\r\n", "");
            // Turns the XML into a single-quoted JavaScript string literal. Backslashes are
            // doubled first so the escapes added next are not doubled again. For example, a'b\c
            // becomes a\'b\\c, and any lone \r or \n is written as an escape sequence.
            sendPointXml = sendPointXml.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
            ExecJs("drawGeomObj('" + sendPointXml + "')");
        }
        /// <summary>
        /// Runs without being awaited, so callers continue before the script finishes. The script's
        /// result is discarded.
        /// </summary>
        private async void ExecJs(string funcStr)
        {
            await webView21.ExecuteScriptAsync(funcStr);
        }
        /// <summary>
        /// Returns the XML with the text of every FacilityName element cleared. If no such element
        /// exists or the input fails to parse, the original string is returned unchanged.
        /// </summary>
        private string FacinameInvisible(string orgxml)
        {

            string retstr = orgxml;
            XmlDocument xDoc = new XmlDocument();
            XmlNodeList elemList = null;

            try
            {
                xDoc.LoadXml(orgxml);
                elemList = xDoc.SelectNodes("//FacilityName");   //タグ名
                if (elemList == null)
                {
                    return retstr;
                }

                if (elemList.Count == 0)
                {
                    return retstr;
                }
                for (int i = 0; i < elemList.Count; i++)
                {
                    elemList[i].InnerText = "";
                }
                // OuterXml is the re-serialised document, so formatting such as the \r\n between
                // elements may differ from the input.
                return xDoc.OuterXml;
            }
            catch
            {
                return orgxml;
            }
        }
        /// <summary>
        /// Resizes the hidden pictureBox1 to the browser's size and puts in it the image returned
        /// by WebView2Capture.webCapture. ScreenShotSaveAndCopy saves that image as the map
        /// capture.
        /// </summary>
        private void CaptureBrowImg()
        {
            Size size = webView21.Size;
            pictureBox1.Size = size;
            pictureBox1.Image = new Bitmap(size.Width, size.Height);

            WebView2Capture webView2Capture = new WebView2Capture();
            pictureBox1.Image = webView2Capture.webCapture(webView21);

            this.Refresh();
        }

        /// <summary>
        /// Marks the session for saving before exiting. Application.Exit raises FormClosing, which
        /// does the saving in mode 1.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            gSaveUpdate = true;

            Application.Exit();
        }

        /// <summary>
        /// Reads every setting from the XML settings file, works out gStartUpMode, sets button
        /// visibility and output paths, and restores the window position. It always returns true.
        /// Missing keys come back as empty strings, so the mode and path checks below treat them as
        /// absent.
        /// </summary>
        private bool IniLoad()
        {
            string strAddressRangeCheck = "";

            //DebugMode
            //  False:保存した画像をもとに戻す TRUE:画像を残す
            string vDebugMode = getIniXmlData("//DebugMode");
            // The comparison ignores case. Any value other than "true" leaves ClsGlobal.gDebugMode
            // unchanged.
            if (vDebugMode.ToUpper() == "TRUE") ClsGlobal.gDebugMode = true;

            //呼び出し元によってStartUpStatusやStartMode、SeikaPathは違う
            vSeikaRootPath = getIniXmlData("//SeikaPath");
            vMinist = getIniXmlData("//Minist");
            vStartMode = getIniXmlData("//StartMode");
            string vGvMapUrl = getIniXmlData("//GvMapUrl");
            // An empty or missing GvMapUrl keeps the built-in default.
            if (vGvMapUrl != "") GvMapUrl = vGvMapUrl;
            gStartupStatus = getIniXmlData("//StartupStatus");

            // アドレス範囲チェックフラグ取得 2020.09.17
            strAddressRangeCheck = getIniXmlData("//AddressRangeCheck");
            // Range checking is reset to off on every load, and only "TRUE" in any case turns it
            // on.
            ClsAddrChkFnc.gAddressRangeCheck = false;   // 初期値(無効)
            if (strAddressRangeCheck != "") if (strAddressRangeCheck.ToUpper() == "TRUE") ClsAddrChkFnc.gAddressRangeCheck = true;

            //SINGLESTARTUP :起動単体
            //ETCINDEX      :業務管理ファイル(INDEX)
            //ETCFINISH     :工事管理ファイル(FINISH)

            //vSeikaRootPath : STANDALONE → 単体起動
            if (gStartupStatus == "SINGLESTARTUP")
            {
                //単体起動の時
                if (vSeikaRootPath == "STANDALONE")
                {
                    //地図部品から起動
                    gStartUpMode = 2;
                    //単体起動   csgvmap.exe (引数無し) STANDALONE
                }
                else
                {
                    //地図部品から起動
                    gStartUpMode = 1;
                    //単体起動   csgvmap.exe (引数有り) PFページの保存先 STANDALONE
                }
            }
            else
            {
                // Any StartupStatus other than SINGLESTARTUP, including an empty value, gives mode
                // 0.
                gStartUpMode = 0;
                //地図部品から起動
                //csgvmap.exe (引数無し) STANDALONE
                //csgvmap.exe (引数有り) PFページの保存先 STANDALONE
                //csgvmap.exe (引数有り) 検査ソフトの閲覧している成果品の場所

            }

            //csgvmap.exe (引数無し) STANDALONE
            //⇒ 単体起動(セットアップでpdfへのリンクか問合せを起動)[GvMapLocalIni]
            //csgvmap.exe (引数有り) PFページの保存先 STANDALONE
            //⇒ 零検査ソフト(PFページ)から起動(単体起動。情報が取得できず不正な値)[GvMapLocalIni]
            //csgvmap.exe (引数有り) 検査ソフトの閲覧している成果品の場所
            //⇒ 零検査ソフトから起動(成果品が存在する場合)[xml]


            if (gStartUpMode == 1)
            {
                // In mode 1 the main button is relabelled 保存 (save) and a cancel button appears,
                // so the user chooses whether closing saves the capture.
                btnSelectIndex.Visible = false;
                btnCancel.Visible = true;

                btnClose.Text = "保存";

                label1.Text = "地図は拡大縮小移動ができ、「保存」ボタンを押した時点での表示画面が検査結果に";
            }
            else if(gStartUpMode == 2)
            {
                // Only mode 2 offers the folder picker for choosing a project.
                btnSelectIndex.Visible = true;
                btnCancel.Visible = false;
            }
            else
            {
                //単体起動
                btnSelectIndex.Visible = false;
                btnCancel.Visible = false;
            }

            //位置情報地図から自分自身に自動的に起動する時より
            //PFページの保存先と成果品の場所が別れたので上記の判定基準
            //で再設定したのでフォルダの生成が必要になった。
            vLaLoMapImage = Path.Combine(vSeikaRootPath, "MapImage", "LaLoMapImage.jpg");
            // In mode 0, earlier outputs in the MapImage folder are cleared at start-up, namely
            // the map capture, both legend copies, the address-check image and the position log.
            // Mode 1 only creates the folder and works out the paths, so its files are replaced
            // when the user saves.
            if (gStartUpMode == 0)
            {
                //2018.10.05 StartUpMode=0で前回の処理終了とそれに続く成果品の場所変更した
                //場合が想定されるStartUpMod=1のときは位置情報保存時に作成する
                if (!Directory.Exists(Path.GetDirectoryName(vLaLoMapImage)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(vLaLoMapImage));
                }
                // The capture path is built from vSeikaRootPath, so with the root C:\P it is
                // C:\P\MapImage\LaLoMapImage.jpg.
                if (File.Exists(vLaLoMapImage))
                {
                    File.Delete(vLaLoMapImage);
                }
                string example1Path = Path.Combine(vSeikaRootPath, @"MapImage\example1.jpg");
                string example2Path = Path.Combine(vSeikaRootPath, @"MapImage\example2.jpg");
                vExampleAdrChkImage = Path.Combine(vSeikaRootPath, @"MapImage\example_addrcode.jpg");

                // Both legend copies are removed. Which one is written again at closing depends on
                // vMinist.
                if (File.Exists(example1Path))
                {
                    File.Delete(example1Path);
                }
                if (File.Exists(example2Path))
                {
                    File.Delete(example2Path);
                }
                if (File.Exists(vExampleAdrChkImage))
                {
                    File.Delete(vExampleAdrChkImage);
                }

                // vExampleImage picks the destination for the legend copy. ScreenShotSaveAndCopy
                // copies the file of the same name from the application folder to it.
                if (vMinist != "E")
                {
                    vExampleImage = example1Path;
                }
                else
                {
                    vExampleImage = example2Path;
                }

                // Path of the position log inside the project. It is separate from the
                // MapViewPosLog.txt that CreatePointStart writes in the application folder.
                vLaLoLogname = Path.Combine(vSeikaRootPath, @"MapImage\MapViewPosLog.txt");
                if (File.Exists(vLaLoLogname))
                {
                    File.Delete(vLaLoLogname);
                }
            }
            else if (gStartUpMode == 1)
            {
                //2018.10.05 StartUpMode=0で前回の処理終了とそれに続く成果品の場所変更した
                //場合が想定されるStartUpMod=1のときは位置情報保存時に作成する
                if (!Directory.Exists(Path.GetDirectoryName(vLaLoMapImage)))
                {
                    // Mode 1 creates the output folder now, but leaves existing files in place
                    // until the capture is saved.
                    Directory.CreateDirectory(Path.GetDirectoryName(vLaLoMapImage));
                }
                string example1Path = Path.Combine(vSeikaRootPath, @"MapImage\example1.jpg");
                string example2Path = Path.Combine(vSeikaRootPath, @"MapImage\example2.jpg");
                vExampleAdrChkImage = Path.Combine(vSeikaRootPath, @"MapImage\example_addrcode.jpg");

                if (vMinist != "E")
                {
                    vExampleImage = example1Path;
                }
                else
                {
                    vExampleImage = example2Path;
                }

                vLaLoLogname = Path.Combine(vSeikaRootPath, @"MapImage\MapViewPosLog.txt");
            }

            // ADR_CHK定義ファイル名取得（追加 2020.09.17）
            ClsAddrChkFnc.gCheckDefFile = RepChgValData(getIniXmlData("//GvAddrRangeChk/CheckDefFile"));

            //メイン画面とかどっちでもいいからLoad場所から初期位置が設定できればいい
            //ini 任意のパスの設定ファイルから値を取得する方法がわからないのでベタ書き
            XmlDocument xDoc = new XmlDocument();

            // ini読み出し処理をロード
            try
            {
                // The window position is restored only when both the node exists and IniChkNode
                // accepts it as an integer, so Int32.Parse cannot fail here. A failure to load the
                // file shows a message and keeps the designer's centred position.
                xDoc.Load(vIniPath);
                XmlNode xnd = xDoc.SelectSingleNode("//Location/Top");
                if (IniChkNode(xnd))
                {
                    // Manual must be set. Otherwise the form's CenterScreen start position
                    // overrides the Top and Left that were read.
                    this.StartPosition = FormStartPosition.Manual;
                    this.Top = Int32.Parse(xnd.InnerText);
                }

                xnd = xDoc.SelectSingleNode("//Location/Left");
                if (IniChkNode(xnd))
                {
                    this.StartPosition = FormStartPosition.Manual;
                    this.Left = Int32.Parse(xnd.InnerText);

                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("設定ファイルを開けません: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the node exists and its text parses as an Int32. For example,
        /// "120" passes, while "", "12.5" and a missing node fail.
        /// </summary>
        private bool IniChkNode(XmlNode xNode)
        {

            if (xNode == null)
            {
                return false;
            }
            if (xNode.InnerText == "")
            {
                return false;
            }
            int i = 0;
            if (!Int32.TryParse(xNode.InnerText, out i))
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Writes the current Top and Left into the existing Location nodes and saves the file.
        /// Missing nodes are not created, and a file that will not load shows a message and saves
        /// nothing.
        /// </summary>
        private void SaveIni()
        {
            //メイン画面とかどっちでもいいからLoad場所から初期位置が設定できればいい
            //ini 任意のパスの設定ファイルから値を取得する方法がわからないのでベタ書き
            XmlDocument xDoc = new XmlDocument();

            // ini読み出し処理をロード
            XmlNode xnd;
            try
            {
                xDoc.Load(vIniPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("設定ファイルを開けません: " + ex.Message);
                return;
            }

            // The file is saved after each of the two updates, so a failure between them leaves
            // Top saved without Left.
            xnd = xDoc.SelectSingleNode("//Location/Top");
            if (xnd != null)
            {
                xnd.InnerText = this.Top.ToString();
            }
            xDoc.Save(vIniPath);

            xnd = xDoc.SelectSingleNode("//Location/Left");
            if (xnd != null)
            {
                xnd.InnerText = this.Left.ToString();
            }
            xDoc.Save(vIniPath);

        }

        /// <summary>
        /// Returns the text of the first node matching the XPath. A missing node returns "". A load
        /// or XPath error shows a message box and also returns "", so callers cannot tell the two
        /// apart.
        /// </summary>
        private string getIniXmlData(string xpath)
        {
            try
            {
                //メイン画面とかどっちでもいいからLoad場所から初期位置が設定できればいい
                //ini 任意のパスの設定ファイルから値を取得する方法がわからないのでベタ書き
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(vIniPath);
                XmlNode xnd = xDoc.SelectSingleNode(xpath);
                if (xnd == null)
                {
                    return "";
                }
                return xnd.InnerText;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error on getXmlData:" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the full path of the first INDEX*.XML file directly inside vroot, without
        /// searching subfolders. A missing folder or no match returns "".
        /// </summary>
        private string getIndexFilename(string vroot)
        {
            if (!Directory.Exists(vroot))
            {
                return "";
            }
            string[] indexfile;
            // GetFiles returns full paths. When CreateSendMapString combines this name with
            // dataPath, Path.Combine yields this rooted path unchanged.
            indexfile = Directory.GetFiles(vroot, "INDEX*.XML");

            if (indexfile.Count() == 0)
            {
                return "";
            }
            return indexfile[0];
        }
        /// <summary>
        /// Returns the full path of the first .DTD file directly inside vroot, or "" when there is
        /// none. MinistDiffCheck matches the layout against this path.
        /// </summary>
        private string getDtdFilename(string vroot)
        {
            if (!Directory.Exists(vroot))
            {
                return "";
            }
            string[] dtdfile;
            dtdfile = Directory.GetFiles(vroot, "*.DTD");

            if (dtdfile.Count() == 0)
            {
                return "";
            }
            return dtdfile[0];
        }

        /// <summary>
        /// Builds the LaLoInfo XML for the map page from the project's INDEX file and, if present,
        /// BORING\BORING.XML. It has two layouts chosen by vMinist. Any exception shows a message
        /// box and gives "". An empty or STANDALONE root gives "" without touching the disk.
        /// </summary>
        private string CreateSendMapString()
        {
            string retxml = "";
            XmlDocument xDoc_indexpath = new XmlDocument();
            XmlDocument xDoc_boring = new XmlDocument();

            if (vSeikaRootPath == "")
            {
                return "";
            }

            if (vSeikaRootPath == "STANDALONE")
            {
                return "";
            }

            // The index file is looked for in the Data subfolder first.
            string dataPath = Path.Combine(vSeikaRootPath, "Data");
            string indexname = getIndexFilename(dataPath);

            // Mode 2 falls back to the root folder itself when Data has no INDEX*.XML.
            if (gStartUpMode == 2)
            {
                // 業務管理/工事管理ファイル形式エラー
                if (indexname == "")
                {
                    //直下での業務管理や工事管理が残っている場合
                    dataPath = vSeikaRootPath;
                    indexname = getIndexFilename(dataPath);
                }
            }

            // When no index file was found, indexname is "", indexpath is just the folder, and the
            // Load below throws into the catch, which shows a message box.
            string indexpath = Path.Combine(dataPath, indexname);

            //ボーリング情報の読み込み
            string boringpath = Path.Combine(dataPath, @"BORING\BORING.XML");
            // Non-E layout: the four boundary values give an IndexLaLo box, and facilities come
            // from getFacilityData. Each boring becomes a BoRecord with its number, then
            // longitude, then latitude.
            if (vMinist != "E")
            {
                //INDEX_C INDEX_D
                try
                {
                    string east = "";
                    string west = "";
                    string south = "";
                    string north = "";
                    // Each boundary value is read from the first node of that name anywhere in the
                    // document. A missing node leaves the value empty, which returns "" below.
                    xDoc_indexpath.Load(indexpath);
                    XmlNode xnd = null;



                    xnd = xDoc_indexpath.SelectSingleNode("//西側境界座標経度");
                    if (xnd != null)
                    {
                        west = xnd.InnerText;
                    }
                    xnd = xDoc_indexpath.SelectSingleNode("//東側境界座標経度");
                    if (xnd != null)
                    {
                        east = xnd.InnerText;
                    }
                    xnd = xDoc_indexpath.SelectSingleNode("//北側境界座標緯度");
                    if (xnd != null)
                    {
                        north = xnd.InnerText;
                    }
                    xnd = xDoc_indexpath.SelectSingleNode("//南側境界座標緯度");
                    if (xnd != null)
                    {
                        south = xnd.InnerText;
                    }

                    // All four boundary values are required. One missing value stops the whole
                    // build, so no facilities or borings are sent either.
                    if (east == "" || west == "" || south == "" || north == "")
                    {
                        return "";
                    }
                    // These two values set a specific message on lblInitErrorMsg naming the value,
                    // while other invalid values keep the label's default text.
                    if (east == "99999999" || west == "99999999" || south == "99999999" || north == "99999999")
                    {
                        lblInitErrorMsg.Text = "「99999999」(対象地域なし)の為、地図情報を表示できません";
                        return "";
                    }
                    if (east == "9999999" || west == "9999999" || south == "9999999" || north == "9999999")
                    {
                        lblInitErrorMsg.Text = "「9999999」(対象地域なし)の為、地図情報を表示できません";
                        return "";
                    }

                    // Each value must be a whole number with 6 or 7 digits after any minus sign is
                    // removed, which is the form that ClsGlobal.SplitHMS receives.
                    if (!chkValueIdoKeido60(east) || !chkValueIdoKeido60(west) || !chkValueIdoKeido60(south) || !chkValueIdoKeido60(north))
                    {
                        return "";
                    }

                    string[] hms;

                    // Each value is split into three parts, and the parts are passed to
                    // ClsGlobal.DmsToDeg to give a float.
                    hms = ClsGlobal.SplitHMS(west);
                    float west10 = ClsGlobal.DmsToDeg(float.Parse(hms[0]), float.Parse(hms[1]), float.Parse(hms[2]));

                    hms = ClsGlobal.SplitHMS(east);
                    float east10 = ClsGlobal.DmsToDeg(float.Parse(hms[0]), float.Parse(hms[1]), float.Parse(hms[2]));

                    hms = ClsGlobal.SplitHMS(north);
                    float north10 = ClsGlobal.DmsToDeg(float.Parse(hms[0]), float.Parse(hms[1]), float.Parse(hms[2]));

                    hms = ClsGlobal.SplitHMS(south);
                    float south10 = ClsGlobal.DmsToDeg(float.Parse(hms[0]), float.Parse(hms[1]), float.Parse(hms[2]));


                    // The order is west, east, north, south, which the map page receives as given.
                    // The floats are written with a point whatever the machine locale.
                    string indexPointXml = "<IndexLaLo>" + west10.ToString(CultureInfo.InvariantCulture) + "," + east10.ToString(CultureInfo.InvariantCulture) + "," +
                                                            north10.ToString(CultureInfo.InvariantCulture) + "," + south10.ToString(CultureInfo.InvariantCulture) + "</IndexLaLo>\r\n";

                    // Keeps the unconverted values in the same order.
                    string indexPointXmlOrg = "<IndexLaLo>" + west + "," + east + "," +
                                                                north + "," + south + "</IndexLaLo>\r\n";

                    // Returns a FacilityInfo block, or "" when no facility has a usable point.
                    string faciPointXml = getFacilityData(xDoc_indexpath);

                    string boringPointXml = "";
                    string addrChkXml;
                    // Without BORING.XML, no BoringLaLo element is written at all. With it, the
                    // wrapper is written even if every record is skipped.
                    if (File.Exists(boringpath))
                    {
                        xDoc_boring.Load(boringpath);

                        
                        // ボーリング情報はINDEX ｂの2層の情報と200mが混在している。
                        //場合により○○個の親要素についてない


                        XmlNodeList bbList = xDoc_boring.SelectNodes("//ボーリング情報");

                        string strBoreNo = "";
                        string _east_deg = "";
                        string _east_min = "";
                        string _east_sec = "";
                        string _north_deg = "";
                        string _north_min = "";
                        string _north_sec = "";

                        boringPointXml += "<BoringLaLo>\r\n";

                        foreach (XmlNode bbNode in bbList)
                        {
                            // SelectSingleNode returns null when a child is missing, and reading
                            // InnerText then throws. The outer catch turns that into an error
                            // message and an empty result for the whole build.
                            strBoreNo = bbNode.SelectSingleNode("ボーリング連番").InnerText;
                            _east_deg = bbNode.SelectSingleNode("経度/経度_度").InnerText;
                            _east_min = bbNode.SelectSingleNode("経度/経度_分").InnerText;
                            _east_sec = bbNode.SelectSingleNode("経度/経度_秒").InnerText;
                            _north_deg = bbNode.SelectSingleNode("緯度/緯度_度").InnerText;
                            _north_min = bbNode.SelectSingleNode("緯度/緯度_分").InnerText;
                            _north_sec = bbNode.SelectSingleNode("緯度/緯度_秒").InnerText;

                            // A boring with any empty or non-numeric part is skipped, and the
                            // remaining borings are still written.
                            if (_east_deg == "" || _east_min == "" || _east_sec == ""
                                || _north_deg == "" || _north_min == "" || _north_sec == ""
                                || !chkValueNumData(_east_deg) || !chkValueNumData(_east_min)
                                || !chkValueNumData(_east_sec) || !chkValueNumData(_north_deg)
                                || !chkValueNumData(_north_min) || !chkValueNumData(_north_sec))
                            {
                                continue;
                            }
                            // Here the degrees, minutes and seconds are separate nodes, so
                            // SplitHMS is not used. float.Parse uses the current culture, as
                            // chkValueNumData does.
                            float boreEast10 = ClsGlobal.DmsToDeg(float.Parse(_east_deg), float.Parse(_east_min), float.Parse(_east_sec));
                            float boreNorth10 = ClsGlobal.DmsToDeg(float.Parse(_north_deg), float.Parse(_north_min), float.Parse(_north_sec));

                            // The order is number, east, north. This differs from the facility
                            // points, which are written latitude first.
                            boringPointXml += "<BoRecord>"
                                + strBoreNo
                                + "," + boreEast10.ToString(CultureInfo.InvariantCulture)
                                + "," + boreNorth10.ToString(CultureInfo.InvariantCulture)
                                + "</BoRecord>\r\n";
                        }
                        boringPointXml += "</BoringLaLo>\r\n";
                    }

                    // アドレスマッチング確認画面用データ作成処理
                    addrChkXml = ClsAddrChkFnc.GetAddressCheckXml(xDoc_indexpath);

                    // Element order is FlagEizen false, IndexLaLo, address-check XML,
                    // FacilityInfo, BoringLaLo. Empty parts add nothing.
                    retxml = "<LaLoInfo>\r\n";

                    retxml += "<FlagEizen>false</FlagEizen>\r\n";
                    retxml += indexPointXml;
                    retxml += addrChkXml;
                    retxml += faciPointXml;
                    retxml += boringPointXml;
                    retxml += "</LaLoInfo>\r\n";


                    // Only a build that completes reaches this line, so the log keeps the last
                    // good XML.
                    createPointXmlOrg = retxml;

                }
                catch (Exception ex)
                {
                    // Clearing retxml makes the caller treat the project as having no position.
                    retxml = "";
                    MessageBox.Show("Error on CreateSendMapString:" + ex.Message);
                }

            }
            else
            {
                //INDEX_E
                try
                {
                    // E layout: each facility is taken directly from its latitude and longitude
                    // nodes and passed on as text without DMS conversion, followed by its
                    // buildings.
                    xDoc_indexpath.Load(indexpath);
                    XmlNodeList List = xDoc_indexpath.SelectNodes("//施設情報");

                    string facilityPointXml = "";
                    string buildingPointXml = "";


                    foreach (XmlNode xNode in List)
                    {

                        // A facility without any one of these three child nodes throws here, which
                        // sends the whole build to the catch.
                        string faciName = xNode.SelectSingleNode("施設名称").InnerText;
                        string faciLat = xNode.SelectSingleNode("施設基準点緯度").InnerText;
                        string faciLng = xNode.SelectSingleNode("施設基準点経度").InnerText;

                        // Facilities whose values are empty or not numbers are skipped, and so are
                        // their buildings, because the continue skips the building loop too.
                        if (faciLat == "" || faciLng == "" || !chkValueNumData(faciLat) || !chkValueNumData(faciLng))
                        {
                            continue;
                        }

                        facilityPointXml += "<FacilityRecord>\r\n";
                        facilityPointXml += "<FacilityName>" + faciName + "</FacilityName>\r\n";
                        // The order is latitude then longitude, as given in the source.
                        facilityPointXml += "<FacilityLaLo>" + faciLat + "," + faciLng + "</FacilityLaLo>\r\n";
                        facilityPointXml += "</FacilityRecord>\r\n";
                        XmlNodeList buildList = xNode.SelectNodes("建築物情報");

                        if (buildList.Count > 0)
                        {
                            foreach (XmlNode bbNode in buildList)
                            {
                                XmlNode buildName = bbNode.SelectSingleNode("建築物名称");
                                XmlNode buildLat = bbNode.SelectSingleNode("建築物基準点緯度");
                                XmlNode buildLng = bbNode.SelectSingleNode("建築物基準点経度");
                                // A building needs both coordinate nodes. Its name may be missing,
                                // and then the null-conditional gives null, which string
                                // concatenation writes as nothing.
                                if (buildLng != null && buildLat != null)
                                {
                                    string _build_name = buildName?.InnerText;
                                    string _build_lat = buildLat.InnerText;
                                    string _build_lng = buildLng.InnerText;

                                    if (_build_lng != "" && _build_lat != "" && chkValueNumData(_build_lng) && chkValueNumData(_build_lat))
                                    {
                                        buildingPointXml += "<BuildingRecord>\r\n";
                                        buildingPointXml += "<BuildingName>" + _build_name + "</BuildingName>\r\n";
                                        buildingPointXml += "<BuildingLaLo>" + _build_lat + "," + _build_lng + "</BuildingLaLo>\r\n";
                                        buildingPointXml += "</BuildingRecord>\r\n";
                                    }
                                }
                            }
                        }

                    }

                    //ボーリング情報の読み込み
                    //ボーリング情報
                    string boringPointXml = "";
                    if (File.Exists(boringpath))
                    {
                        xDoc_boring.Load(boringpath);
                        XmlNodeList bbList = xDoc_boring.SelectNodes("//ボーリング情報");

                        string strBoreNo = "";
                        string _east_deg = "";
                        string _east_min = "";
                        string _east_sec = "";
                        string _north_deg = "";
                        string _north_min = "";
                        string _north_sec = "";

                        boringPointXml += "<BoringLaLo>\r\n";

                        foreach (XmlNode bbNode in bbList)
                        {
                            strBoreNo = bbNode.SelectSingleNode("ボーリング連番").InnerText;
                            _east_deg = bbNode.SelectSingleNode("経度/経度_度").InnerText;
                            _east_min = bbNode.SelectSingleNode("経度/経度_分").InnerText;
                            _east_sec = bbNode.SelectSingleNode("経度/経度_秒").InnerText;
                            _north_deg = bbNode.SelectSingleNode("緯度/緯度_度").InnerText;
                            _north_min = bbNode.SelectSingleNode("緯度/緯度_分").InnerText;
                            _north_sec = bbNode.SelectSingleNode("緯度/緯度_秒").InnerText;

                            if (_east_deg == "" || _east_min == "" || _east_sec == ""
                                || _north_deg == "" || _north_min == "" || _north_sec == ""
                                || !chkValueNumData(_east_deg) || !chkValueNumData(_east_min)
                                || !chkValueNumData(_east_sec) || !chkValueNumData(_north_deg)
                                || !chkValueNumData(_north_min) || !chkValueNumData(_north_sec))
                            {
                                continue;
                            }

                            float boreEast10 = ClsGlobal.DmsToDeg(float.Parse(_east_deg), float.Parse(_east_min), float.Parse(_east_sec));
                            float boreNorth10 = ClsGlobal.DmsToDeg(float.Parse(_north_deg), float.Parse(_north_min), float.Parse(_north_sec));

                            boringPointXml += "<BoRecord>"
                                + strBoreNo
                                + "," + boreEast10.ToString(CultureInfo.InvariantCulture)
                                + "," + boreNorth10.ToString(CultureInfo.InvariantCulture)
                                + "</BoRecord>\r\n";
                        }
                        boringPointXml += "</BoringLaLo>\r\n";
                    }

                    // Borings alone do not count. At least one facility or building record is
                    // needed, or the result is "" and the error label is shown.
                    if (facilityPointXml == "" && buildingPointXml == "")
                    {
                        return "";
                    }

                    // Element order is FlagEizen true, facilities, buildings, borings.
                    retxml = "<LaLoInfo>\r\n";

                    retxml += "<FlagEizen>true</FlagEizen>\r\n";
                    retxml += facilityPointXml;
                    retxml += buildingPointXml;
                    retxml += boringPointXml;

                    retxml += "</LaLoInfo>";

                    createPointXmlOrg = retxml;

                }
                catch (Exception ex)
                {
                    retxml = "";
                    MessageBox.Show("Error on CreateSendMapString:" + ex.Message);
                }
            }
            // Either the built XML or "" after an early return or a caught error.
            return retxml;

        }

        /// <summary>
        /// Builds a FacilityInfo block from every facility element in the index document. Each
        /// facility gets a FacilityRecord holding its name and every valid point. A facility with
        /// no valid point is left out, and the method returns "" when none remain.
        /// </summary>
        private string getFacilityData(XmlDocument xDoc)
        {

            string retxml = "";
            XmlNodeList elemList = xDoc.SelectNodes("//施設情報");   //タグ名

            // SelectNodes on an XmlDocument returns a list, empty when there is no match, so the
            // Count test is the only check needed.
            if (elemList.Count == 0)
            {
                return retxml;
            }

            List<string> facilitydatalist = new List<string>();
            //施設がマルチ回答の物

            foreach (XmlNode elemNode in elemList)
            {
                XmlNode faciname = elemNode.SelectSingleNode("施設名称");

                XmlNodeList faciLaLoPointList = elemNode.SelectNodes("緯度経度");
                XmlNodeList faciYXPointList = elemNode.SelectNodes("平面直角座標");

                // Facilities with neither a latitude-longitude group nor a plane-coordinate group
                // are skipped before any work.
                if (faciLaLoPointList.Count == 0 && faciYXPointList.Count == 0)
                {
                    continue;
                }

                //以下施設ごと

                List<string> facipointlist = new List<string>();

                foreach (XmlNode faciPoint in faciLaLoPointList)
                {
                    XmlNode facilat = faciPoint.SelectSingleNode("施設情報緯度");
                    XmlNode facilng = faciPoint.SelectSingleNode("施設情報経度");


                    // Points with missing or empty values are skipped. Other points of the same
                    // facility are still used.
                    if (facilat == null || facilng == null || facilat.InnerText == "" || facilng.InnerText == "")
                    {
                        continue;
                    }

                    if (facilat.InnerText == "99999999" || facilng.InnerText == "99999999")
                    {
                        continue;
                    }
                    // The same 6-or-7-digit rule used for the boundary box, so an 8-digit value is
                    // also rejected here.
                    if (!chkValueIdoKeido60(facilat.InnerText) || !chkValueIdoKeido60(facilng.InnerText))
                    {
                        continue;
                    }

                    string[] hms;
                    hms = ClsGlobal.SplitHMS(facilat.InnerText);
                    // Converted the same way as the boundary values, through SplitHMS and
                    // DmsToDeg.
                    float lat10 = ClsGlobal.DmsToDeg(float.Parse(hms[0]), float.Parse(hms[1]), float.Parse(hms[2]));

                    hms = ClsGlobal.SplitHMS(facilng.InnerText);
                    float lng10 = ClsGlobal.DmsToDeg(float.Parse(hms[0]), float.Parse(hms[1]), float.Parse(hms[2]));

                    // Written latitude first, with the invariant culture, so the decimal separator
                    // is always a point.
                    facipointlist.Add("<FacilityLaLo>" + lat10.ToString(CultureInfo.InvariantCulture) + "," + lng10.ToString(CultureInfo.InvariantCulture) + "</FacilityLaLo>");
                }

                foreach (XmlNode xyPoint in faciYXPointList)
                {
                    XmlNode planeXY_no = xyPoint.SelectSingleNode("施設情報平面直角座標系番号");
                    XmlNode planeXY_x = xyPoint.SelectSingleNode("施設情報平面直角座標X座標");
                    XmlNode planeXY_y = xyPoint.SelectSingleNode("施設情報平面直角座標Y座標");
                    // A plane-coordinate point needs its system number, X and Y all present and
                    // numeric, or it is skipped.
                    if (planeXY_no == null || planeXY_y == null || planeXY_x == null ||
                        planeXY_no.InnerText == "" || planeXY_y.InnerText == "" || planeXY_x.InnerText == ""
                        || !chkValueNumData(planeXY_no.InnerText) || !chkValueNumData(planeXY_y.InnerText) || !chkValueNumData(planeXY_x.InnerText))
                    {
                        continue;
                    }

                    // Passed on unconverted in the order system number, X, Y.
                    facipointlist.Add("<FacilityYX>" +
                        planeXY_no.InnerText + "," + planeXY_x.InnerText + "," + planeXY_y.InnerText +
                        "</FacilityYX>");

                }
                // A facility whose points all failed validation produces no record, even if it has
                // a name.
                if (facipointlist.Count == 0)
                {
                    //施設座標が空
                    continue;
                }

                string _fname = "";
                if (faciname != null)
                {
                    _fname = faciname.InnerText;
                }
                // Records and points are joined with \r\n, and a trailing \r\n is added after the
                // last record.
                string facilityxml = String.Join("\r\n", facipointlist.ToArray());
                facilityxml = "<FacilityRecord>\r\n<FacilityName>" + _fname + "</FacilityName>\r\n" + facilityxml + "\r\n</FacilityRecord>";
                facilitydatalist.Add(facilityxml);


            }
            // An empty list returns "" so that CreateSendMapString adds no empty FacilityInfo
            // element.
            if (facilitydatalist.Count == 0)
            {
                return "";
            }

            retxml = "<FacilityInfo>\r\n";
            retxml += String.Join("\r\n", facilitydatalist.ToArray());
            retxml += "\r\n";
            retxml+="</FacilityInfo>\r\n";

            return retxml;
        }

        /// <summary>
        /// Saves the window position, saves the capture if this session should, and then ends the
        /// process. It is reached through Close, Cancel, the auto-close timer, or the title bar.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every close, including an error close, so the window position is always
            // written back.
            SaveIni();

            // 2020.09.18 チェックタイミング変更
            if (chkonline && createPointXml != "")
            {
                // Mode 0 always saves. Mode 1 saves only after 保存 was pressed, because Cancel and
                // a title-bar close leave gSaveUpdate false. Mode 2 never saves.
                if (gStartUpMode == 0)
                {
                    ScreenShotSaveAndCopy();
                }
                else if (gStartUpMode == 1 && gSaveUpdate == true)
                {
                    ScreenShotSaveAndCopy();
                }
            }
            // Ends the process straight away after the save, with exit code 0.
            Environment.Exit(0);
        }

        /// <summary>
        /// Resets the MapImage folder, captures the browser, saves it as JPEG, copies the legend
        /// image and, when range checking is on, the address-check image, and then writes
        /// createPointXmlOrg as the position log.
        /// </summary>
        private void ScreenShotSaveAndCopy()
        {
            //回答保存時は２重起動していないのでPFページの保存先設定でMapImageフォルダは存在する
            //->ところが零検査ソフト自体が樹形図の内容から判断し保存出来そうな場合自動的に地図部品を再起動
            //ところが起動後変更して保存する可能性もゼロじゃ無かったのでフォルダ作成も場所を変えた

            //２重起動でもフォルダの存在チェックは要
            MapImageFolderInit();

            CaptureBrowImg();

            // vLaLoMapImage was set in IniLoad from the root at start-up.
            pictureBox1.Image.Save(vLaLoMapImage, System.Drawing.Imaging.ImageFormat.Jpeg);
            string srcBasePath = Path.Combine(Application.StartupPath, Path.GetFileName(vExampleImage));
            if (File.Exists(srcBasePath))
            {
                // This copy does not overwrite. It succeeds because MapImageFolderInit has just
                // deleted both legend copies.
                File.Copy(srcBasePath, vExampleImage);
            }

            if (ClsAddrChkFnc.gAddressRangeCheck)
            {
                string srcAdrChkPath = Path.Combine(Application.StartupPath, "example_addrcode.jpg");
                // This file is not deleted by MapImageFolderInit, so the copy passes true to
                // overwrite an existing one.
                File.Copy(srcAdrChkPath, vExampleAdrChkImage, true);
            }

            // Writes the last successfully built XML, overwriting any earlier log.
            StreamWriter sw = new StreamWriter(vLaLoLogname, false, System.Text.Encoding.GetEncoding("UTF-8"));

            sw.Write(createPointXmlOrg + "\r\n");
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Creates the capture folder if needed and deletes the previous capture, both legend
        /// copies and the log. It also sets vExampleImage and vLaLoLogname again so they match the
        /// current vMinist and root.
        /// </summary>
        private void MapImageFolderInit()
        {
            if (!Directory.Exists(Path.GetDirectoryName(vLaLoMapImage)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(vLaLoMapImage));
            }

            if (File.Exists(vLaLoMapImage))
            {
                File.Delete(vLaLoMapImage);
            }

            // These paths come from the current vSeikaRootPath, while the capture folder comes
            // from vLaLoMapImage.
            string example1Path = Path.Combine(vSeikaRootPath, @"MapImage\example1.jpg");
            string example2Path = Path.Combine(vSeikaRootPath, @"MapImage\example2.jpg");

            if (File.Exists(example1Path))
            {
                File.Delete(example1Path);
            }
            if (File.Exists(example2Path))
            {
                File.Delete(example2Path);
            }

            // vMinist may have changed since IniLoad, so the legend destination is chosen again
            // here.
            if (vMinist != "E")
            {
                vExampleImage = example1Path;
            }
            else
            {
                vExampleImage = example2Path;
            }
            vLaLoLogname = Path.Combine(vSeikaRootPath, @"MapImage\MapViewPosLog.txt");

            if (File.Exists(vLaLoLogname))
            {
                File.Delete(vLaLoLogname);
            }
        }

        /// <summary>
        /// Accepts a whole number, with an optional sign, whose digits number 6 or 7. For example,
        /// "1393045" and "-353000" pass, while "12.5" fails to parse and "12345" is too short.
        /// </summary>
        private bool chkValueIdoKeido60(string orgvalue)
        {
            Int64 i = 0;
            if (!Int64.TryParse(orgvalue, out i))
            {
                return false;
            }
            // Only minus signs are removed before counting. A leading plus sign counts as a
            // character, so "+353000" has length 7 and passes.
            string tmpStr = orgvalue.Replace("-", "");
            if (tmpStr.Length != 6 && tmpStr.Length != 7)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the text parses as a double in the current culture, so "35.5" passes and "" or
        /// "abc" fail.
        /// </summary>
        private bool chkValueNumData(string orgvalue)
        {
            double i = 0;
            if (!Double.TryParse(orgvalue, out i))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// MapLoad is async void and returns here at its first await. The two lines after it
        /// therefore run before the map pages have finished loading.
        /// </summary>
        private void chkFaciVisible_CheckedChanged(object sender, EventArgs e)
        {
            Application.DoEvents();
            SelfNavigate = true;
            MapLoad();
            SelfNavigate = false;
            btnSendPoint.PerformClick();
        }

        /// <summary>
        /// Lets the user pick any file and uses that file's folder as the project root. That folder
        /// must hold an INDEX*.XML, though not necessarily the chosen file, and MapChangeRefresh
        /// then runs with the DTD layout check.
        /// </summary>
        private void btnSelectIndex_Click(object sender, EventArgs e)
        {
            string folderPath = FolderSelectFromFileOpenDialog();
            if (folderPath != "")
            {
                // Only the folder is checked for an index file. The chosen file's own name is not
                // checked.
                string indexname = getIndexFilename(folderPath);

                if (indexname == "")
                {
                    // 業務管理/工事管理ファイル形式エラー
                    MessageBox.Show("選択したファイルは業務または工事管理ファイル\n（INDEX_x.XML）ではありません。", "ファイルチェック", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    //2017.10.20 add ダイアログで開いて尚かつキャンセルせずに開いた
                    MapChangeRefresh(folderPath, true);
                }
            }
        }

        /// <summary>
        /// Shows the open-file dialog and returns the folder of the chosen file, or "" if the user
        /// cancels or the file no longer exists.
        /// </summary>
        private string FolderSelectFromFileOpenDialog()
        {
            openFileDialog1.FileName = "";
            openFileDialog1.Filter = "管理ファイル(*.XML)|*.XML|すべてのファイル(*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.Title = "成果品の管理ファイル(INDEX_*.XML)を選択してください";
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.CheckFileExists = true;
            openFileDialog1.CheckPathExists = true;

            // ダイアログを表示する
            string retstr="";
            // RestoreDirectory puts the process's current directory back after the dialog closes,
            // so relative paths elsewhere are unaffected.
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string indexPath = openFileDialog1.FileName;

                if (File.Exists(indexPath))
                {
                    retstr = Path.GetDirectoryName(indexPath);
                }
            }

            return  retstr;

        }

        /// <summary>
        /// Switches the project root to fpath, then rebuilds, logs and sends the positions. When
        /// bMinChk is true, the DTD check runs first and may change vMinist or abort.
        /// </summary>
        private void MapChangeRefresh(string fpath, bool bMinChk)
        {
            int retcode = 1;
            if (bMinChk)
            {
                //DTDファイルを探して省庁型判別するファイルが無いと終了
                retcode = MinistDiffCheck(fpath);
            }

            // Only a missing DTD gives -1. The root is then left unchanged and nothing is redrawn.
            if (retcode == -1)
            {
                return;
            }
            // Must be set before CreatePointStart, which reads the root to find the index files.
            vSeikaRootPath = fpath;

            CreatePointStart();
            MapRefresh();

        }

        /// <summary>
        /// Chooses the layout from the first DTD in the folder. A name containing IDXC_ or IDXD_
        /// and ending in .DTD, in any case, sets vMinist to "E". A non-matching name turns "E" into
        /// "I" and leaves any other value unchanged. It returns -1 only when no DTD exists.
        /// </summary>
        private int MinistDiffCheck(string vroot)
        {
            //seikahinroot = 例：Drive:\Path\README.TXT
            //vroot        = Drive:\Path
            string dtdfilename;

            dtdfilename = getDtdFilename(vroot);
            if (dtdfilename == "")
            {
                //DTDファイルが無い
                MessageBox.Show("DTDが無いので省庁が判別できません\n処理を中断します", "省庁タイプチェック", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return -1;
            }
            //今は意識して国交省も水ア庁も水質も水防も設問ファイルのDTDやINDEXのファイル名は統一されている→if文要らない
            bool isMatched = Regex.IsMatch(dtdfilename, @"IDX[CD]_.*\.DTD", RegexOptions.IgnoreCase);
            // For example, with vMinist "E" and a DTD named IDXE_A.DTD, the regex fails and
            // vMinist becomes "I".
            if (vMinist == "E")
            {
                //vMinist＝"I"のときに.DTDがIDXCではない場合
                if (!(isMatched))
                {
                    vMinist = "I";

                    return 1;
                }
                return 1;
            }

            
            //vMinist＝"I"のときに.DTDがIDXCの場合
            if (isMatched)
            {
                // The regex is not anchored, so a matching part anywhere in the full path counts.
                // For example, a DTD named idxd_x.dtd matches because the case is ignored.
                vMinist = "E";

                return 1;
            }

            // Reached when the name does not match and vMinist was not "E". vMinist is then left
            // as it was.
            return 1;

        }

        /// <summary>
        /// Clears the save flag before exiting, so in mode 1 frmMain_FormClosing writes no capture.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            gSaveUpdate = false;

            Application.Exit();
        }

        /// <summary>
        /// Replaces the %AppPath% placeholder with the application folder, so the settings file can
        /// name files relative to the program. The match is case-sensitive, and "" is returned
        /// unchanged.
        /// </summary>
        public string RepChgValData(string orgstr)
        {
            if (orgstr == "")
                return "";
            else
            {
                return orgstr.Replace(@"%AppPath%", Application.StartupPath);
            }
        }

        /// <summary>
        /// Disposes the designer's component container, then the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls. The two legend pictures share one location, and
        /// RefreshExamplePic shows one of them. The address strip and the debug button start
        /// hidden. It hooks Load, Shown, FormClosing and NavigationCompleted, and the countdown
        /// relies on the last of these.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.btnClose = new Button();
            this.pictureBox1 = new PictureBox();
            this.btnSendPoint = new Button();
            this.lblInitErrorMsg = new Label();
            this.picExample2 = new PictureBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.picExample1b = new PictureBox();
            this.btnSelectIndex = new Button();
            this.openFileDialog1 = new OpenFileDialog();
            this.btnCancel = new Button();
            this.webView21 = new WebView2();
            this.picExample_addr = new PictureBox();
            this.btnDebug = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picExample2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picExample1b)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picExample_addr)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Bottom;
            this.btnClose.Location = new Point(193, 526);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(142, 41);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "閉じる";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new Point(56, 410);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(56, 28);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // btnSendPoint
            // 
            this.btnSendPoint.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.btnSendPoint.Location = new Point(17, 526);
            this.btnSendPoint.Name = "btnSendPoint";
            this.btnSendPoint.Size = new Size(78, 41);
            this.btnSendPoint.TabIndex = 3;
            this.btnSendPoint.Text = "再表示";
            this.btnSendPoint.UseVisualStyleBackColor = true;
            this.btnSendPoint.Click += new EventHandler(this.btnSendPoint_Click);
            // 
            // lblInitErrorMsg
            // 
            this.lblInitErrorMsg.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.lblInitErrorMsg.AutoSize = true;
            this.lblInitErrorMsg.BackColor = SystemColors.Window;
            this.lblInitErrorMsg.Font = new Font("MS UI Gothic", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.lblInitErrorMsg.Location = new Point(40, 229);
            this.lblInitErrorMsg.Name = "lblInitErrorMsg";
            this.lblInitErrorMsg.Size = new Size(447, 16);
            this.lblInitErrorMsg.TabIndex = 4;
            this.lblInitErrorMsg.Text = "位置情報が読み取れないか不正な値の為地図情報を表示できません";
            this.lblInitErrorMsg.Visible = false;
            // 
            // picExample2
            // 
            this.picExample2.Image = ((Image)(resources.GetObject("picExample2.Image")));
            this.picExample2.Location = new Point(17, 414);
            this.picExample2.Name = "picExample2";
            this.picExample2.Size = new Size(500, 59);
            this.picExample2.TabIndex = 6;
            this.picExample2.TabStop = false;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom;
            this.label1.AutoSize = true;
            this.label1.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.label1.Location = new Point(33, 481);
            this.label1.Name = "label1";
            this.label1.Size = new Size(454, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "地図は拡大縮小移動ができ、「閉じる」ボタンを押した時点での表示画面が検査結果に";
            // 
            // label2
            // 
            this.label2.Anchor = AnchorStyles.Bottom;
            this.label2.AutoSize = true;
            this.label2.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.label2.Location = new Point(33, 496);
            this.label2.Name = "label2";
            this.label2.Size = new Size(342, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "反映されます。「再表示」ボタンを押すと、初期の表示に戻ります。";
            // 
            // picExample1b
            // 
            this.picExample1b.Image = ((Image)(resources.GetObject("picExample1b.Image")));
            this.picExample1b.Location = new Point(17, 414);
            this.picExample1b.Name = "picExample1b";
            this.picExample1b.Size = new Size(500, 59);
            this.picExample1b.TabIndex = 9;
            this.picExample1b.TabStop = false;
            // 
            // btnSelectIndex
            // 
            this.btnSelectIndex.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnSelectIndex.Location = new Point(461, 526);
            this.btnSelectIndex.Name = "btnSelectIndex";
            this.btnSelectIndex.Size = new Size(56, 41);
            this.btnSelectIndex.TabIndex = 10;
            this.btnSelectIndex.Text = "参照...";
            this.btnSelectIndex.UseVisualStyleBackColor = true;
            this.btnSelectIndex.Click += new EventHandler(this.btnSelectIndex_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnCancel.Location = new Point(375, 526);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(142, 41);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "キャンセル";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // webView21
            // 
            this.webView21.AllowExternalDrop = true;
            this.webView21.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = Color.White;
            this.webView21.Location = new Point(17, 8);
            this.webView21.Name = "webView21";
            this.webView21.Size = new Size(500, 400);
            this.webView21.TabIndex = 12;
            this.webView21.ZoomFactor = 1D;
            this.webView21.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(this.webView21_NavigationCompleted);
            // 
            // picExample_addr
            // 
            this.picExample_addr.Image = ((Image)(resources.GetObject("picExample_addr.Image")));
            this.picExample_addr.Location = new Point(17, 479);
            this.picExample_addr.Name = "picExample_addr";
            this.picExample_addr.Size = new Size(500, 30);
            this.picExample_addr.TabIndex = 13;
            this.picExample_addr.TabStop = false;
            this.picExample_addr.Visible = false;
            // 
            // btnDebug
            // 
            this.btnDebug.Location = new Point(101, 526);
            this.btnDebug.Name = "btnDebug";
            this.btnDebug.Size = new Size(62, 31);
            this.btnDebug.TabIndex = 14;
            this.btnDebug.Text = "debug";
            this.btnDebug.UseVisualStyleBackColor = true;
            this.btnDebug.Visible = false;
            this.btnDebug.Click += new EventHandler(this.btnDebug_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(532, 579);
            this.Controls.Add(this.btnDebug);
            this.Controls.Add(this.picExample_addr);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSelectIndex);
            this.Controls.Add(this.picExample2);
            this.Controls.Add(this.picExample1b);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblInitErrorMsg);
            this.Controls.Add(this.btnSendPoint);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.webView21);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "位置情報表示画面";
            this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
            this.Load += new EventHandler(this.frmMain_Load);
            this.Shown += new EventHandler(this.frmMain_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picExample2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picExample1b)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picExample_addr)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Raised by WebView2 each time a navigation ends, whether it succeeded or failed. Either
        /// way it releases the wait in MapLoadAsync.
        /// </summary>
        private void webView21_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only logs to the console. A failed navigation is treated like a successful one.
            if (e.IsSuccess)
                Console.WriteLine("complete");
            else
                Console.WriteLine(e.WebErrorStatus);

            // MapLoadAsync resets the count to 1 before each navigation, so the waiter sees it at
            // zero. A second Signal on a count of zero throws.
            if (!condition.IsSet)
                condition.Signal();
        }

        /// <summary>
        /// Writes the two legend images the form is currently showing to the application folder as
        /// JPEG files. The button that runs it is hidden by the designer.
        /// </summary>
        private void btnDebug_Click(object sender, EventArgs e)
        {
            picExample1b.Image.Save(Path.Combine(Application.StartupPath, "picExample1b.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
            picExample2.Image.Save(Path.Combine(Application.StartupPath, "picExample2.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }
}
