/*
 * Provides big-endian integer reads and writes over byte arrays, plus round-tripping objects
 * through BinaryFormatter. Every fixed-offset getter and setter goes through getBits or putBits.
 * The OffSet overloads call those getters and then advance a shared cursor, so consecutive fields
 * can be read one after another.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace IPIUtility
{
    /// <summary>
    /// 网络字节序（大端）读写工具，及对象的二进制序列化
    /// </summary>
    public static class NetBits
    {
        /// <summary>从buf[off]读取size字节的大端无符号整数</summary>
        public static ulong getBits(byte[] buf, int off, int size)
        {
            // Only reads are bounds-checked; a short buffer throws EndOfStreamException, so
            // callers can treat it as truncated data.
            if (buf == null || off < 0 || off + size > buf.Length)
            {
                throw new EndOfStreamException("数据长度不足");
            }
            ulong v = 0;
            for (int i = 0; i < size; i++)
            {
                // Each byte shifts the earlier ones up, for example bytes 01 02 give (1 << 8) | 2
                // = 258; with a size above 8, only the last 8 bytes survive in v.
                v = (v << 8) | buf[off + i];
            }
            return v;
        }

        /// <summary>把v的低size字节按大端写入buf[off]</summary>
        public static void putBits(byte[] buf, int off, ulong v, int size)
        {
            // Writing runs from the last byte backwards, so 258 with size 2 writes 01 then 02.
            // There is no bounds check here, so an offset past the end throws
            // IndexOutOfRangeException.
            for (int i = size - 1; i >= 0; i--)
            {
                buf[off + i] = (byte)v;
                v >>= 8;
            }
        }

        public static ushort getushort(byte[] buf, int off) { return (ushort)getBits(buf, off, 2); }

        public static uint getInt(byte[] buf, int off) { return (uint)getBits(buf, off, 4); }

        /// <summary>
        /// The 8 bytes are reinterpreted as signed, so a first byte of 0x80 or more gives a
        /// negative long.
        /// </summary>
        public static long getLong(byte[] buf, int off) { return (long)getBits(buf, off, 8); }

        public static void putushort(byte[] buf, int off, ushort v) { putBits(buf, off, v, 2); }

        public static void putInt(byte[] buf, int off, uint v) { putBits(buf, off, v, 4); }

        public static void putLong(byte[] buf, int off, long v) { putBits(buf, off, (ulong)v, 8); }

        /// <summary>按OffSet读取并前移读取位置</summary>
        public static ushort getushort(byte[] buf, OffSet off) { ushort v = getushort(buf, off.Value); off.Value += 2; return v; }

        /// <summary>
        /// The cursor moves only after the read succeeds, so a throw leaves off unchanged.
        /// </summary>
        public static uint getInt(byte[] buf, OffSet off) { uint v = getInt(buf, off.Value); off.Value += 4; return v; }

        /// <summary>读取8字节大端长整数（如心跳的sequence）并前移读取位置</summary>
        public static long getLong2(byte[] buf, OffSet off) { long v = getLong(buf, off.Value); off.Value += 8; return v; }

        /// <summary>MD5摘要转小写十六进制字符串</summary>
        public static string byteToHexpwd(byte[] digest)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in digest)
            {
                // x2 pads each byte to two lowercase hex digits, so byte 10 becomes "0a" and a
                // 16-byte digest gives 32 characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>可序列化对象 → 字节（BinaryFormatter）</summary>
        public static byte[] ObjectToBytes(object obj)
        {
            // A null object gives null instead of serialized bytes.
            if (obj == null)
            {
                return null;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>字节 → 对象（BinaryFormatter）</summary>
        public static object BytesToObject(byte[] bytes)
        {
            // Empty arrays are treated like null and give null rather than a deserialization
            // error.
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
