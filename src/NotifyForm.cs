/*
 * Builds a borderless, always-on-top popup entirely in code, with no designer layout. The caller
 * sets the public fields before showing it, because Load copies them into the labels. Load also
 * places the form and starts the close timer. Open_Click marks the conversation read, then
 * switches the main window on that window's thread, and closes the popup whatever the outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Manager.websocket;

namespace VELLENO
{
    /// <summary>
    /// 右下角的通知弹窗（广播 busType 12 等）：标题、发送人、时间、内容；点“查看”打开主窗口里的会话并记为已读，
    /// 15 秒后自动关闭。
    /// </summary>
    public class NotifyForm : Form
    {
        public int busType;
        public string content;
        public string title;
        public string noticetime;
        public string UserName;
        private WSManager wsm;
        private MainForm formM;
        private string conversationId;
        private Label lblTitle = new Label();
        private Label lblInfo = new Label();
        private Label lblContent = new Label();
        private LinkLabel lnkOpen = new LinkLabel();
        private Button btnClose = new Button();
        private Timer timer = new Timer();

        public NotifyForm(WSManager wsm, MainForm form, string conversationId)
        {
            this.wsm = wsm;
            this.formM = form;
            this.conversationId = conversationId;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.White;
            // 300 by 170 fits the layout below: title at y 8, info at 32, content from 54 to 138,
            // and the link at 144 to 162.
            this.ClientSize = new Size(300, 170);
            this.ShowInTaskbar = false;
            this.TopMost = true;
            // Manual start position is needed, or the Location set in Load would be ignored.
            this.StartPosition = FormStartPosition.Manual;
            Font font = new Font("微软雅黑", 9f);
            this.lblTitle.SetBounds(10, 8, 250, 22);
            this.lblTitle.Font = new Font("微软雅黑", 10.5f, FontStyle.Bold);
            // x 268 plus width 24 ends at 292, inside the 300 pixel width.
            this.btnClose.SetBounds(268, 6, 24, 22);
            this.btnClose.Text = "×";
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Click += (s, e) => this.Close();
            this.lblInfo.SetBounds(10, 32, 280, 18);
            this.lblInfo.Font = font;
            this.lblInfo.ForeColor = Color.Gray;
            this.lblContent.SetBounds(10, 54, 280, 84);
            this.lblContent.Font = font;
            this.lnkOpen.SetBounds(240, 144, 50, 18);
            this.lnkOpen.Text = "查看";
            this.lnkOpen.Click += new EventHandler(this.Open_Click);
            // Clicking the content text does the same as the link.
            this.lblContent.Click += new EventHandler(this.Open_Click);
            this.Controls.AddRange(new Control[] { this.lblTitle, this.btnClose, this.lblInfo, this.lblContent, this.lnkOpen });
            // 15000 ms gives the 15 second auto-close, and the first tick closes the form.
            this.timer.Interval = 15000;
            this.timer.Tick += (s, e) => this.Close();
            this.Load += new EventHandler(this.NotifyForm_Load);
            // Stops the timer so no later tick calls Close again on the closed form.
            this.FormClosed += (s, e) => this.timer.Stop();
        }

        private void NotifyForm_Load(object sender, EventArgs e)
        {
            // The fields are read here, not in the constructor, so values set after construction
            // but before Show are the ones displayed.
            this.Text = this.title;
            this.lblTitle.Text = this.title;
            // A null name or time becomes empty text. For example, UserName "A" with a null
            // noticetime shows "A  ".
            this.lblInfo.Text = (this.UserName ?? "") + "  " + (this.noticetime ?? "");
            this.lblContent.Text = this.content;
            // The working area leaves out the taskbar, and the popup keeps a 10 pixel margin from
            // it. For example, a 1920 by 1040 area gives x = 1920 - 300 - 10 = 1610 and y = 1040 -
            // 170 - 10 = 860.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            this.Location = new Point(area.Right - this.Width - 10, area.Bottom - this.Height - 10);
            LogHelper.InfoLog("通知弹窗 " + this.busType + "：" + this.title);
            // Started here so the 15 seconds count from when the popup is shown.
            this.timer.Start();
        }

        // 打开主窗口并让页面切到这个会话
        private void Open_Click(object sender, EventArgs e)
        {
            // The lambda captures these locals, not this form, because it runs after this form's
            // Close has already been called.
            MainForm f = this.formM;
            string id = this.conversationId;
            try
            {
                // Marks the conversation read for the logged-in user first. If this throws, the
                // catch logs it, the main window is not switched, and the popup still closes.
                MsgRecordsDAL.UpdateIsReadStatus(id, TxlConstants.ContactId);
                // BeginInvoke queues the window work on the main form's thread and returns at
                // once.
                f.BeginInvoke(new Action(() =>
                {
                    f.Show();
                    // Show and Activate alone leave a minimized window minimized, so it is
                    // restored first.
                    if (f.WindowState == FormWindowState.Minimized)
                    {
                        f.WindowState = FormWindowState.Normal;
                    }
                    f.Activate();
                    // Stored on the form as well as passed to the page's openConversation script,
                    // with the id as its only argument.
                    f.WEBConversationId = id;
                    f.webBrower.ExecuteScriptAsync("openConversation", new object[] { id });
                }));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("打开通知会话失败：", ex);
            }
            // Runs whether or not the calls above failed.
            this.Close();
        }
    }
}
