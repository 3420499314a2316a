/*
 * Hosts chooseEnt.html with a BoundObject registered as bound. The object is given this form and
 * the server response rsp before the page loads. Close and Opacity are hidden by versions that
 * post to the UI thread, because the page calls them from its binding thread. If the window closes
 * while EntId is still 0, the program restarts itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using IPIProtocol.txl;
using VELLENO.Manager;
using VELLENO.Manager.common;

namespace VELLENO.Forms
{
    /// <summary>
    /// 一个账号属于多个企业时选企业。由登录线程创建、界面线程 ShowDialog；先透明，
    /// 页面加载完调 bound.getEntMsg（showSta = 1）后登录线程把它显出来；页面选定后 bound.getDeptId 关闭本窗体。
    /// </summary>
    public class ChoseEntForm : Form
    {
        public GetDeptIdRsp rsp;
        public Login form;
        /// <summary>页面已加载（getEntMsg 置 1）</summary>
        public int showSta;
        public ChromiumWebBrowser webBrower;
        private BoundObject obj = new BoundObject();

        public ChoseEntForm()
        {
            this.Text = "选择企业";
            this.ClientSize = new Size(420, 480);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            base.Opacity = 0;
            this.Load += new EventHandler(this.ChoseEntForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.ChoseEntForm_FormClosed);
        }

        private void ChoseEntForm_Load(object sender, EventArgs e)
        {
            // rsp must be assigned by the creator before Load, because this is the only place it
            // is copied to the bound object.
            this.obj.choseForm = this;
            this.obj.setEntForm(this);
            this.obj.rsp = this.rsp;
            this.webBrower = new ChromiumWebBrowser(CommonManager.PageUrl("chooseEnt.html"));
            this.webBrower.Dock = DockStyle.Fill;
            this.obj.webBrower = this.webBrower;
            this.Controls.Add(this.webBrower);
            ((IWebBrowser)this.webBrower).RegisterJsObject("bound", this.obj, null);
        }

        /// <summary>页面在绑定线程上调用，转到界面线程</summary>
        public new void Close()
        {
            // Because Close uses new rather than override, only calls made through a ChoseEntForm
            // reference reach this marshalled version.
            CommonManager.OnUI(this, () => base.Close());
        }

        public new double Opacity
        {
            get { return base.Opacity; }
            set { CommonManager.OnUI(this, () => base.Opacity = value); }
        }

        // 没选企业就关掉：登录线程还在等 EntId，和登录中点“取消”一样重启回到登录界面
        private void ChoseEntForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A non-zero EntId means an enterprise was chosen, so the close is normal.
            if (TxlConstants.EntId != 0L)
            {
                return;
            }
            LogHelper.InfoLog("未选择企业，取消登录");
            // Exits the message loops, starts a new copy of the executable, then kills this
            // process so that threads still waiting cannot keep it alive.
            Application.Exit();
            Process.Start(Assembly.GetExecutingAssembly().Location);
            Process.GetCurrentProcess().Kill();
        }
    }
}
