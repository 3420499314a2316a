// 替身：AxWMPLib（Windows Media Player 控件）。一个普通 Control：记住 URL，
// Ctlcontrols 的 play / pause / stop 改变 playState 并触发 PlayStateChange；
// 没有解码器，WAV 按文件头里的时长“播放”到结束，其他格式播放到 stop 为止。
using System;
using System.IO;
using System.Windows.Forms;

namespace AxWMPLib
{
    /// <summary>
    /// Every change goes through SetState, which raises PlayStateChange. A WAV file that reaches
    /// its end reports MediaEnded and then Stopped.
    /// </summary>
    public enum WMPPlayState { wmppsUndefined = 0, wmppsStopped = 1, wmppsPaused = 2, wmppsPlaying = 3, wmppsMediaEnded = 8 }

    public class _WMPOCXEvents_PlayStateChangeEvent : EventArgs
    {
        public _WMPOCXEvents_PlayStateChangeEvent(int newState) { this.newState = newState; }
        public int newState;
    }

    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender, _WMPOCXEvents_PlayStateChangeEvent e);

    public class AxWindowsMediaPlayer : Control
    {
        private string url = "";
        private readonly Timer timer = new Timer();

        public AxWindowsMediaPlayer()
        {
            Ctlcontrols = new PlayerControls(this);
            timer.Tick += (s, e) => { timer.Stop(); SetState(WMPPlayState.wmppsMediaEnded); SetState(WMPPlayState.wmppsStopped); };
        }

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;

        public PlayerControls Ctlcontrols { get; private set; }

        public WMPPlayState playState { get; private set; }

        /// <summary>媒体文件；设置后即开始播放（同 autoStart）</summary>
        public string URL
        {
            get { return url; }
            set
            {
                Ctlcontrols.stop();
                url = value ?? "";
                if (url.Length > 0)
                    Ctlcontrols.play();
            }
        }

        private void SetState(WMPPlayState state)
        {
            playState = state;
            PlayStateChange?.Invoke(this, new _WMPOCXEvents_PlayStateChangeEvent((int)state));
        }

        /// <summary>WAV 的时长（秒），读不出时为 0</summary>
        private double Duration()
        {
            try
            {
                // Here a length is found only when the data chunk sits right after a 16-byte fmt
                // chunk. Windows Media Player also plays WAV files with other chunk layouts, but
                // in this stub those files play until stop.
                using (var r = new BinaryReader(File.OpenRead(url)))
                {
                    if (new string(r.ReadChars(4)) != "RIFF") return 0;
                    r.ReadBytes(24);
                    int byteRate = r.ReadInt32();
                    r.ReadBytes(4);
                    if (new string(r.ReadChars(4)) != "data" || byteRate <= 0) return 0;
                    return r.ReadInt32() / (double)byteRate;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public class PlayerControls
        {
            private readonly AxWindowsMediaPlayer p;
            internal PlayerControls(AxWindowsMediaPlayer player) { p = player; }

            public void play()
            {
                if (p.url.Length == 0 || p.playState == WMPPlayState.wmppsPlaying) return;
                double secs = p.Duration();
                if (secs > 0)
                {
                    p.timer.Interval = Math.Max(1, (int)(secs * 1000));
                    p.timer.Start();
                }
                p.SetState(WMPPlayState.wmppsPlaying);
            }

            public void pause()
            {
                if (p.playState != WMPPlayState.wmppsPlaying) return;
                p.timer.Stop();
                p.SetState(WMPPlayState.wmppsPaused);
            }

            public void stop()
            {
                p.timer.Stop();
                if (p.playState == WMPPlayState.wmppsPlaying || p.playState == WMPPlayState.wmppsPaused)
                    p.SetState(WMPPlayState.wmppsStopped);
            }
        }
    }
}
