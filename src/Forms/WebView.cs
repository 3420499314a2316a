/*
 * Hosts a Chromium browser on the given URL in its own window and exposes a BoundObject to the
 * page as "bound", wired to the main form and to this browser. For type "10" it raises the main
 * form's MapStatus to 1 while the window is open and sets it back to 0 when the window closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using VELLENO.Manager.common;

namespace VELLENO.Forms
{
    /// <summary>
    /// 在程序里打开一个网页（type "10" 为位置/地图，开着时 formM.MapStatus = 1）。
    /// </summary>
    public class WebView : Form
    {
        public MainForm formM;
        public string Type;
        public ChromiumWebBrowser webBrower;
        private BoundObject obj = new BoundObject();

        public WebView(string url, string type, int width, int height, MainForm form)
        {
            this.formM = form;
            this.Type = type;
            this.Text = type == "10" ? "位置" : "艾办";
            // A zero or negative width or height falls back to 800 or 600 respectively.
            this.ClientSize = new Size(width > 0 ? width : 800, height > 0 ? height : 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.obj.formM = form;
            this.webBrower = new ChromiumWebBrowser(url);
            this.webBrower.Dock = DockStyle.Fill;
            this.obj.webBrower = this.webBrower;
            this.Controls.Add(this.webBrower);
            ((IWebBrowser)this.webBrower).RegisterJsObject("bound", this.obj, null);
            if (type == "10")
            {
                form.MapStatus = 1;
            }
            // The close handler checks the stored Type, so only type "10" windows clear MapStatus.
            this.FormClosed += (s, e) =>
            {
                if (this.Type == "10")
                {
                    this.formM.MapStatus = 0;
                }
            };
        }

        public void closeWindow()
        {
            CommonManager.OnUI(this, () => this.Close());
        }
    }
}
