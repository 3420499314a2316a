// 替身：DevCapture（截屏库）。抓取屏幕的一块区域，返回该大小的 Bitmap；
// 抓不到屏幕（没有显示器）时返回同样大小的白图。
using System.Drawing;
using System.Windows.Forms;

namespace DevCapture
{
    /// <summary>
    /// Copies a rectangle of the screen, or the whole primary screen, into a new bitmap.
    /// </summary>
    public static class ScreenCapture
    {
        /// <summary>整个主屏幕</summary>
        public static Bitmap CaptureScreen()
        {
            return Capture(Screen.PrimaryScreen.Bounds);
        }

        /// <summary>屏幕上的一块区域</summary>
        public static Bitmap Capture(Rectangle area)
        {
            var bmp = new Bitmap(area.Width, area.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                try
                {
                    g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                }
                catch (System.Exception)
                {
                    // 没有可抓的屏幕：保留白图
                }
            }
            return bmp;
        }
    }
}
