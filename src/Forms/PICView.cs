/*
 * Image viewer window hosting picView.html. The constructor builds the browser and bound object at
 * once and gives both the first picture URL. ShowPic updates both copies, asks the binding to swap
 * the image, and brings the window forward.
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
    /// 看图窗口：页面用 bound.getImageUrl 取当前图片，bound.searchPicPathSys 取会话里的全部图片；
    /// 开着时再看别的图就换图（bound.changePIC → 页面 searchMaxPic）。
    /// </summary>
    public class PICView : Form
    {
        public MainForm formM;
        public string picurl;
        /// <summary>打开方式（页面传来的 type）</summary>
        public string type;
        public ChromiumWebBrowser webBrower;
        private BoundObject obj = new BoundObject();

        public PICView(MainForm form, string url, string type)
        {
            this.formM = form;
            this.picurl = url;
            this.type = type;
            this.Text = "图片查看";
            this.ClientSize = new Size(900, 640);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.obj.formM = form;
            // The binding keeps its own copy of the URL, which is the one the page reads, so it
            // must change whenever picurl does.
            this.obj.picurl = url;
            // The browser is created in the constructor rather than in Load, so it exists before
            // the form is shown.
            this.webBrower = new ChromiumWebBrowser(CommonManager.PageUrl("picView.html"));
            this.webBrower.Dock = DockStyle.Fill;
            this.obj.webBrower = this.webBrower;
            this.Controls.Add(this.webBrower);
            ((IWebBrowser)this.webBrower).RegisterJsObject("bound", this.obj, null);
        }

        /// <summary>换成另一张图</summary>
        public void ShowPic(string url, string type)
        {
            this.picurl = url;
            this.type = type;
            this.obj.picurl = url;
            // type is stored only on the form; the binding receives just the new URL and this
            // form.
            this.obj.changePIC(this);
            // A minimized window is restored before Activate so that the new picture is actually
            // visible.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            this.Activate();
        }
    }
}
