using System.Drawing;
using Microsoft.Web.WebView2.WinForms;

namespace MapPosView
{
    public class WebView2Capture
    {
        /// <summary>
        /// WebView2の表示内容を画面からコピーしてビットマップで返す
        /// </summary>
        public Image webCapture(WebView2 webView)
        {
            Bitmap bmp = new Bitmap(webView.Width, webView.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(webView.PointToScreen(Point.Empty), Point.Empty, webView.Size);
            }
            return bmp;
        }
    }
}
