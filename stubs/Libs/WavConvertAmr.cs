// 替身：WavConvertAmr（AMR ⇄ WAV 编解码库）。没有编解码器：ConvertToWav 原样复制字节。
using System.IO;

namespace WavConvertAmr
{
    public class WavConvertToAmr
    {
        /// <summary>把 amrPath 转成 wavPath；相对路径以 baseDirectory 为准</summary>
        public void ConvertToWav(string baseDirectory, string amrPath, string wavPath)
        {
            string from = Path.IsPathRooted(amrPath) ? amrPath : Path.Combine(baseDirectory, amrPath);
            string to = Path.IsPathRooted(wavPath) ? wavPath : Path.Combine(baseDirectory, wavPath);
            string dir = Path.GetDirectoryName(to);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Overwrites any existing target; the copied AMR bytes are not a WAV file.
            File.Copy(from, to, true);
        }
    }
}
