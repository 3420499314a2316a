/*
 * Shows a small borderless, centred window with a waiting message and, once it is visible,
 * prepares the local database on a background thread. It logs success or failure and then closes
 * itself on the UI thread. Because it closes whether or not preparation succeeded, whatever waits
 * on this window always continues.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using VELLENO.DAL;

namespace VELLENO.Forms
{
    /// <summary>
    /// 启动时的"更新数据"窗口（模态，在登录窗口之前）：建 Data 目录和本地库，执行 schema.sql，完成后自己关闭
    /// </summary>
    public class UpdateDataForm : Form
    {
        private readonly Label lblMsg;

        public UpdateDataForm()
        {
            this.Text = "艾办";
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(300, 80);
            this.BackColor = Color.White;
            this.lblMsg = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("微软雅黑", 10f),
                Text = "正在准备本地数据，请稍候……"
            };
            this.Controls.Add(this.lblMsg);
            // The work starts on Shown rather than in the constructor so the window is on screen
            // first. The thread is marked background so it cannot keep the process alive.
            this.Shown += (s, e) => new Thread(this.UpdateData) { IsBackground = true }.Start();
        }

        private void UpdateData()
        {
            try
            {
                SqliteHelper.EnsureDatabase();
                LogHelper.InfoLog("本地数据库已就绪：" + SqliteHelper.DbFile);
            }
            catch (Exception ex)
            {
                // 库没准备好时登录后的读写会各自报错；这里只记日志，不挡住启动
                LogHelper.ErrorLog("本地数据库准备失败：" + SqliteHelper.DbFile, ex);
            }
            // Close has to run on the UI thread; BeginInvoke queues it there without blocking this
            // worker thread.
            this.BeginInvoke(new MethodInvoker(this.Close));
        }
    }
}
