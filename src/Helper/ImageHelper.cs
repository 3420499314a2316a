/*
 * Writes image bytes to disk with an extension taken from the content's header, re-encodes images
 * as JPEG, and makes scaled thumbnails. Paths built with backslashes are converted by Local before
 * any file access. Write creates the target folder first and skips writing when a file of the same
 * length already exists there.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace VELLENO.Helper
{
    /// <summary>
    /// 图片的保存、编码与缩略图
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// 把图片重新编码为 jpg 字节（同一图片两次调用结果相同）
        /// </summary>
        public static byte[] ImageToBytes(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The output is always JPEG, whatever format the source image has; the bytes are
                // taken from the memory stream after Save completes.
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 把图片字节写到 fileName + 扩展名（按内容判断格式），返回写入的完整路径
        /// </summary>
        public static string CreateImageFromBytes(string fileName, byte[] buffer)
        {
            // fileName may include folders, which Write creates. The returned path keeps the
            // caller's separators, not the local ones.
            string file = fileName + "." + Extension(buffer);
            Write(file, buffer);
            return file;
        }

        /// <summary>
        /// 写到程序目录下 img\ 中，返回文件名（记录里保存的 Text）
        /// </summary>
        public static string CreateImageFromBytes1(string name, byte[] buffer)
        {
            string file = name + "." + Extension(buffer);
            // Only the bare name plus extension is returned, while the file itself goes into the
            // img folder. For example, "abc" with PNG bytes writes img\abc.png and returns
            // "abc.png".
            Write(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", file), buffer);
            return file;
        }

        /// <summary>
        /// 生成不超过 maxWidth x maxHeight 的缩略图，保存为 destDir\原名_s.扩展名，返回其路径
        /// </summary>
        public static string zoomauto(string srcPath, string destDir, double maxWidth, double maxHeight)
        {
            string ext = Path.GetExtension(srcPath);
            string dest = Path.Combine(destDir, Path.GetFileNameWithoutExtension(srcPath) + "_s" + ext);
            using (Image src = Image.FromFile(Local(srcPath)))
            {
                // The scale is the tighter of the two ratios, capped at 1 so small images are
                // never enlarged. A 1000 x 500 source with 200 x 200 limits gives min(0.2, 0.4) =
                // 0.2 and a 200 x 100 thumbnail.
                double scale = Math.Min(1.0, Math.Min(maxWidth / src.Width, maxHeight / src.Height));
                // Truncation can reach 0 for a very thin image, so each side is kept at least 1
                // pixel.
                int w = Math.Max(1, (int)(src.Width * scale));
                int h = Math.Max(1, (int)(src.Height * scale));
                using (Bitmap bmp = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        // The white fill shows through wherever the source has transparent pixels.
                        g.Clear(Color.White);
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    // PNG, GIF and BMP sources keep their format and everything else is saved as
                    // JPEG. The file name keeps the source extension in every case.
                    ImageFormat fmt = src.RawFormat.Equals(ImageFormat.Png) ? ImageFormat.Png
                        : src.RawFormat.Equals(ImageFormat.Gif) ? ImageFormat.Gif
                        : src.RawFormat.Equals(ImageFormat.Bmp) ? ImageFormat.Bmp : ImageFormat.Jpeg;
                    Directory.CreateDirectory(Local(destDir));
                    bmp.Save(Local(dest), fmt);
                }
            }
            return dest;
        }

        /// <summary>按文件头判断图片格式</summary>
        private static string Extension(byte[] b)
        {
            // Null input, fewer than four bytes, or an unmatched header all fall through to "jpg".
            if (b != null && b.Length >= 4)
            {
                if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "png";
                if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "gif";
                if (b[0] == 0x42 && b[1] == 0x4D) return "bmp";
            }
            return "jpg";
        }

        private static void Write(string file, byte[] buffer)
        {
            string path = Local(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // 同名同内容的文件已存在时不重写（两个方法可能写同一个文件）
            if (File.Exists(path) && new FileInfo(path).Length == buffer.Length)
            {
                return;
            }
            File.WriteAllBytes(path, buffer);
        }

        /// <summary>调用方用反斜杠拼路径；在非 Windows 上换成本地分隔符再访问文件</summary>
        private static string Local(string path)
        {
            // On Windows the path is returned unchanged.
            return Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
