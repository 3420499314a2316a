/*
 * Hosts switchEnt.html with a BoundObject registered as bound, and fills its entList with saved
 * accounts before the page loads. A 300 ms timer drives visibility: it shows the form once the
 * page reports it has loaded, or after ten ticks, and later closes the form when the page sets
 * opacity back to 0. The shade on the main window is turned on at Load and turned off either by
 * the page or by FormClosing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Manager.common;
using VELLENO.Model;

namespace VELLENO.Forms
{
    /// <summary>
    /// 切换企业/账号（主窗口菜单“切换企业”）：页面列出记住密码的账号（bound.getEntMsgInfo），
    /// 选中后 bound.backLogin 带着账号重启程序；取消（cancelForm / backLogin("")）时页面把窗体设成透明，本窗体随即关闭。
    /// 打开期间主窗口加遮罩（showShadeDiv）。
    /// </summary>
    public class EntForm : Form
    {
        public MainForm formM;
        /// <summary>页面已加载（bound.audioStatus 置 1）</summary>
        public int showStatus;
        public ChromiumWebBrowser webBrower;
        private BoundObject obj = new BoundObject();
        private Timer timer = new Timer();
        private bool shown;
        private int ticks;

        public EntForm(MainForm form)
        {
            this.formM = form;
            this.Text = "切换企业";
            this.ClientSize = new Size(420, 520);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            base.Opacity = 0;
            this.timer.Interval = 300;
            this.timer.Tick += new EventHandler(this.timer_Tick);
            this.Load += new EventHandler(this.EntForm_Load);
            this.FormClosing += new FormClosingEventHandler(this.EntForm_FormClosing);
        }

        private void EntForm_Load(object sender, EventArgs e)
        {
            this.obj.formM = this.formM;
            this.obj.entForm = this;
            // 其他记住了密码的账号；当前账号由页面取列表时加上
            foreach (LoginInfo info in LoginDAL.GetFirstByLoginTime())
            {
                // Skips the current account, accounts whose RbStatus is not "1", and accounts with
                // no stored password hash; order follows GetFirstByLoginTime.
                if (info.BelongContact == TxlConstants.ContactId || info.RbStatus != "1" || string.IsNullOrEmpty(info.PasswordMD5))
                {
                    continue;
                }
                this.obj.entList.Add(new EntMsgModel
                {
                    BelongContact = info.BelongContact,
                    EntId = info.EntId,
                    EntName = info.EntName,
                    EntShortName = info.EntShortName,
                    Mobile = info.Mobile,
                    PasswordMD5 = info.PasswordMD5,
                    UserName = info.UserName
                });
            }
            this.webBrower = new ChromiumWebBrowser(CommonManager.PageUrl("switchEnt.html"));
            this.webBrower.Dock = DockStyle.Fill;
            this.obj.webBrower = this.webBrower;
            this.Controls.Add(this.webBrower);
            ((IWebBrowser)this.webBrower).RegisterJsObject("bound", this.obj, null);
            // The shade appears right away, while the form itself is still transparent.
            this.obj.showShadeDiv();
            this.timer.Start();
        }

        public new double Opacity
        {
            get { return base.Opacity; }
            // The page sets this from its binding thread, so the setter posts to the UI thread;
            // the timer reads base.Opacity directly.
            set { CommonManager.OnUI(this, () => base.Opacity = value); }
        }

        // 页面加载完（最多等 3 秒）就显示；之后页面把它设成透明（取消）就关掉
        private void timer_Tick(object sender, EventArgs e)
        {
            // Thanks to short-circuiting, ticks only advances while showStatus is not 1. Ten ticks
            // of 300 ms each show the form after 3 seconds even if the page never reports it has
            // loaded.
            if (!this.shown && (this.showStatus == 1 || ++this.ticks >= 10))
            {
                this.shown = true;
                base.Opacity = 1;
            }
            else if (this.shown && base.Opacity == 0)
            {
                this.Close();
            }
        }

        private void EntForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped so that a pending Tick cannot call Close again while the form
            // is closing.
            this.timer.Stop();
            // 直接关窗（不是页面取消）时由这里去掉主窗口的遮罩
            if (base.Opacity != 0)
            {
                this.obj.hideShadeDiv();
            }
        }
    }
}
