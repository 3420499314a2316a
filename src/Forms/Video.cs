/*
 * Plays a local video file in an embedded Windows Media Player control and mirrors the window's
 * open state in the owner's VideoStatus flag: 1 on load, 0 after close. Mform and Path must be set
 * before the form loads, because Video_Load reads both.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AxWMPLib;
using CefSharp;

namespace VELLENO.Forms
{
    /// <summary>
    /// 小视频播放窗口；开着时 Mform.VideoStatus = 1。
    /// </summary>
    public class Video : Form
    {
        public MainForm Mform;
        public string Path;
        private AxWindowsMediaPlayer player = new AxWindowsMediaPlayer();

        public Video()
        {
            this.Text = "视频";
            this.ClientSize = new Size(640, 480);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.player.Dock = DockStyle.Fill;
            this.Controls.Add(this.player);
            this.Load += new EventHandler(this.Video_Load);
            this.FormClosed += new FormClosedEventHandler(this.Video_FormClosed);
        }

        private void Video_Load(object sender, EventArgs e)
        {
            this.Mform.VideoStatus = 1;
            // For a missing file it shows a message through the main page's propBoxShow script and
            // queues Close instead of closing inside Load. FormClosed still runs and resets
            // VideoStatus to 0.
            if (!File.Exists(this.Path))
            {
                this.Mform.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "视频文件不存在！" });
                this.BeginInvoke(new Action(this.Close));
                return;
            }
            // The title keeps only the file name, cut after whichever comes later, the last
            // backslash or the last slash. "C:\v\a.mp4" gives "a.mp4", and a path with no
            // separator stays whole (-1 + 1 = 0).
            this.Text = "视频 - " + this.Path.Substring(Math.Max(this.Path.LastIndexOf('\\'), this.Path.LastIndexOf('/')) + 1);
            this.player.URL = this.Path;
        }

        private void Video_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.player.Ctlcontrols.stop();
            this.Mform.VideoStatus = 0;
        }

        public void closeForm()
        {
            VELLENO.Manager.common.CommonManager.OnUI(this, () => this.Close());
        }
    }
}
