// 替身：ThoughtWorks.QRCode（二维码编码库）的 QRCodeEncoder，交给 NuGet 包 QRCoder 编码，
// 按 QRCoder 的模块矩阵画成 Bitmap（Login 的扫码登录用）。
using System.Drawing;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ERROR_CORRECTION { L, M, Q, H }

        /// <summary>
        /// The module size is fixed at 4 pixels. This stub has no QRCodeScale setting, unlike the
        /// ThoughtWorks.QRCode encoder.
        /// </summary>
        private const int Scale = 4;   // 每个模块的像素数

        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.M;

        public Bitmap Encode(string content)
        {
            QRCodeGenerator.ECCLevel level =
                QRCodeErrorCorrect == ERROR_CORRECTION.L ? QRCodeGenerator.ECCLevel.L :
                QRCodeErrorCorrect == ERROR_CORRECTION.Q ? QRCodeGenerator.ECCLevel.Q :
                QRCodeErrorCorrect == ERROR_CORRECTION.H ? QRCodeGenerator.ECCLevel.H : QRCodeGenerator.ECCLevel.M;
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, level))
            {
                int n = data.ModuleMatrix.Count;   // 含四周的静区
                var bmp = new Bitmap(n * Scale, n * Scale);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < n; y++)
                        for (int x = 0; x < n; x++)
                            if (data.ModuleMatrix[y][x])
                                g.FillRectangle(Brushes.Black, x * Scale, y * Scale, Scale, Scale);
                }
                return bmp;
            }
        }
    }
}
