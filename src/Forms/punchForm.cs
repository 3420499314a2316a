/*
 * Builds a borderless, topmost reminder placed 10 pixels in from the bottom-right corner of the
 * primary screen's working area, starting fully transparent. It loads punch.html in Chromium and
 * exposes a BoundObject that carries the main form, the reminder time and the browser. The page
 * uses this object to show the window and to close it.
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
    /// 打卡提醒弹窗（右下角）。先透明，页面加载后 bound.changePunchOP 显示并取提醒时间；
    /// 页面的“稍后提醒”“关闭”走 bound.delayWarn / closeWarn → close()。
    /// </summary>
    public class punchForm : Form
    {
        public MainForm formM;
        public string TXtime;
        public ChromiumWebBrowser webBrower;
        private BoundObject obj = new BoundObject();

        public punchForm(MainForm form, string txTime)
        {
            this.formM = form;
            this.TXtime = txTime;
            // BoundObject.delayWarn 按标题找已开着的提醒
            this.Text = "punchForm";
            this.FormBorderStyle = FormBorderStyle.None;
            this.ClientSize = new Size(320, 200);
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // With no border, Width and Height equal the 320 x 200 client size. A working area of
            // 1920 x 1040 therefore puts the window at (1590, 830).
            this.Location = new Point(area.Right - this.Width - 10, area.Bottom - this.Height - 10);
            base.Opacity = 0;
            this.obj.formM = form;
            this.obj.TXtime = txTime;
            this.webBrower = new ChromiumWebBrowser(CommonManager.PageUrl("punch.html"));
            this.webBrower.Dock = DockStyle.Fill;
            this.obj.webBrower = this.webBrower;
            this.Controls.Add(this.webBrower);
            ((IWebBrowser)this.webBrower).RegisterJsObject("bound", this.obj, null);
        }

        /// <summary>关闭提醒（页面在绑定线程上调用）</summary>
        public void close()
        {
            CommonManager.OnUI(this, () => this.Close());
        }

        /// <summary>
        /// Hides Form.Opacity so that setting it goes through CommonManager.OnUI, while reading it
        /// stays direct. Only code holding a punchForm-typed reference sees this member; through a
        /// Form reference the base property is used directly.
        /// </summary>
        public new double Opacity
        {
            get { return base.Opacity; }
            set { CommonManager.OnUI(this, () => base.Opacity = value); }
        }
    }
}
