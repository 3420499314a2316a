/*
 * Plays a voice-message file through one static Windows Media Player control shared by every
 * instance and reports the end to the page. PlaySong and stopSong may be called from any thread;
 * they post their work to the form's UI thread with BeginInvoke, and only that thread touches the
 * static state. A timer set to the message length plus one second stops playback if the player
 * never reports an end. Ended clears playing, so audioPlayEnd is sent only once per file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AxWMPLib;
using CefSharp;

namespace VELLENO.Forms
{
    /// <summary>
    /// 播放语音消息。所有实例共用一个播放器（在主窗口的界面线程上），所以新建的实例也能停掉正在播的语音。
    /// 播完（或停止）时告诉页面 audioPlayEnd(文件)；播放器报不出结束时按消息的秒数（formM.audioTime）停。
    /// </summary>
    public class Audio
    {
        private static AxWindowsMediaPlayer player;
        private static Timer limit;
        private static string playing;
        private static MainForm owner;
        private MainForm formM;

        public Audio(MainForm form)
        {
            this.formM = form;
        }

        /// <summary>线程入口，参数为语音文件路径</summary>
        public void PlaySong(object filePath)
        {
            string path = Convert.ToString(filePath);
            // .amr 用转换出来的 .wav（BoundObject.playAudio）
            if (path.EndsWith(".amr", StringComparison.OrdinalIgnoreCase) && File.Exists(path.Substring(0, path.Length - 4) + ".wav"))
            {
                path = path.Substring(0, path.Length - 4) + ".wav";
            }
            if (!File.Exists(path))
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "语音文件不存在！" });
                return;
            }
            // Example: audioTime 0 becomes 1, giving a 2000 ms stop timer; audioTime 5 gives 6000
            // ms.
            int seconds = Math.Max(1, this.formM.audioTime);
            MainForm form = this.formM;
            form.BeginInvoke(new Action(() =>
            {
                // Stopping first means a file still playing gets its audioPlayEnd before the new
                // one replaces it.
                Stop();
                owner = form;
                // The player and timer are created once, on the UI thread, and their handlers stay
                // attached for the life of the process.
                if (player == null)
                {
                    player = new AxWindowsMediaPlayer();
                    player.PlayStateChange += (s, e) =>
                    {
                        if (e.newState == (int)WMPPlayState.wmppsStopped || e.newState == (int)WMPPlayState.wmppsMediaEnded)
                        {
                            Ended();
                        }
                    };
                    limit = new Timer();
                    limit.Tick += (s, e) => Stop();
                }
                // playing is set before the URL so that a Stopped event raised while switching
                // still reports the right file.
                playing = path;
                player.URL = path;
                limit.Interval = (seconds + 1) * 1000;
                limit.Start();
            }));
        }

        /// <summary>线程入口：停止正在播放的语音</summary>
        public void stopSong()
        {
            this.formM.BeginInvoke(new Action(Stop));
        }

        private static void Stop()
        {
            if (player != null && playing != null)
            {
                player.Ctlcontrols.stop();
                Ended();
            }
        }

        private static void Ended()
        {
            // Ended can run twice for one stop, once from Stop and once from the player's Stopped
            // event. The second time playing is already null, so only the timer is stopped.
            limit.Stop();
            string done = playing;
            playing = null;
            if (done != null)
            {
                owner.webBrower.ExecuteScriptAsync("audioPlayEnd", new object[] { done });
            }
        }
    }
}
