/*
 * Hashes the text with MD5 over its UTF-8 bytes, treating null as an empty string. It returns the
 * digest as 32 lowercase hex characters, two per byte.
 */
using System.Security.Cryptography;
using System.Text;

namespace VELLENO
{
    /// <summary>
    /// 摘要工具
    /// </summary>
    public static class EncryptHelper
    {
        /// <summary>UTF-8 文本的 MD5，32 位小写十六进制（用作新讨论组的会话 id）</summary>
        public static string UseMd5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(32);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
