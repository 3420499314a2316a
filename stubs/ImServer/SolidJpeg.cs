// 替身服务器用：生成纯色的基线JPEG（联系人头像、企业LOGO），颜色如 "#3a7bd5"。
// 每个8x8块只有直流分量：YCbCr 4:4:4，量化表全1，标准直流霍夫曼表，交流表只有EOB一个码。
using System;
using System.Collections.Generic;
using System.IO;

namespace ImServer
{
    public static class SolidJpeg
    {
        private static readonly byte[] DcBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };

        public static byte[] Make(string colour, int size)
        {
            int rgb = Convert.ToInt32(colour.TrimStart('#'), 16);
            double r = (rgb >> 16) & 255, g = (rgb >> 8) & 255, b = rgb & 255;
            double[] ycc =
            {
                0.299 * r + 0.587 * g + 0.114 * b,
                128 - 0.168736 * r - 0.331264 * g + 0.5 * b,
                128 + 0.5 * r - 0.418688 * g - 0.081312 * b,
            };
            MemoryStream ms = new MemoryStream();
            ms.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            // DQT：表0，64个1
            ms.Write(new byte[] { 0xFF, 0xDB, 0, 67, 0 });
            for (int i = 0; i < 64; i++) ms.WriteByte(1);
            // SOF0：8位，高宽，3个分量均为1x1采样、量化表0
            ms.Write(new byte[] { 0xFF, 0xC0, 0, 17, 8, (byte)(size >> 8), (byte)size, (byte)(size >> 8), (byte)size, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
            // DHT：直流表0（标准亮度表），交流表0（仅EOB，码"0"）
            ms.Write(new byte[] { 0xFF, 0xC4, 0, (byte)(3 + 16 + DcVals.Length), 0x00 });
            ms.Write(DcBits);
            ms.Write(DcVals);
            ms.Write(new byte[] { 0xFF, 0xC4, 0, 20, 0x10, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            // SOS
            ms.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });

            Dictionary<int, KeyValuePair<int, int>> dc = Codes(DcBits, DcVals);
            BitWriter bw = new BitWriter(ms);
            int[] pred = new int[3];
            int blocks = ((size + 7) / 8) * ((size + 7) / 8);
            for (int n = 0; n < blocks; n++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // 常数块的DCT直流系数 = 8 × (值 − 128)
                    int value = (int)Math.Round(8 * (ycc[c] - 128));
                    int diff = value - pred[c];
                    pred[c] = value;
                    int cat = 0;
                    for (int a = Math.Abs(diff); a > 0; a >>= 1) cat++;
                    KeyValuePair<int, int> code = dc[cat];
                    bw.Put(code.Key, code.Value);
                    if (cat > 0) bw.Put(diff > 0 ? diff : diff + (1 << cat) - 1, cat);
                    bw.Put(0, 1); // EOB
                }
            }
            bw.Flush();
            ms.Write(new byte[] { 0xFF, 0xD9 });
            return ms.ToArray();
        }

        /// <summary>规范霍夫曼码：符号 → (码, 码长)</summary>
        private static Dictionary<int, KeyValuePair<int, int>> Codes(byte[] bits, byte[] vals)
        {
            Dictionary<int, KeyValuePair<int, int>> res = new Dictionary<int, KeyValuePair<int, int>>();
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++)
            {
                for (int i = 0; i < bits[len - 1]; i++) res[vals[k++]] = new KeyValuePair<int, int>(code++, len);
                code <<= 1;
            }
            return res;
        }

        private class BitWriter
        {
            private readonly Stream s;
            private int acc, count;

            public BitWriter(Stream s) { this.s = s; }

            public void Put(int bits, int len)
            {
                for (int i = len - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((bits >> i) & 1);
                    if (++count == 8) Emit();
                }
            }

            private void Emit()
            {
                s.WriteByte((byte)acc);
                if (acc == 0xFF) s.WriteByte(0); // 字节填充
                acc = 0;
                count = 0;
            }

            /// <summary>末字节用1补齐</summary>
            public void Flush()
            {
                while (count != 0) Put(1, 1);
            }
        }
    }
}
