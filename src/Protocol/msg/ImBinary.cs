/*
 * A hand-written big-endian codec for IM binary frames. ImWriter appends fields to a MemoryStream,
 * and ImReader walks a byte array with a cursor, checking lengths before each read. ImSyncReq
 * gives a request a one-shot wait/notify handle that still works when the reply arrives before the
 * wait.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

/*!
 * <summary>
 *   IM(WebSocket)二进制帧的编解码 (289/311/312/313/314/281)
 *   帧 = 命令字(int32) + 各字段按类中顺序; 整数均为网络字节序(大端);
 *   字符串 = int32字节数(-1为null) + UTF-8; 字节数组同; 字符串数组/整数数组 = int32个数(-1为null) + 各元素;
 *   时间 = 字符串 yyyyMMddHHmmss
 * </summary>
 */
namespace IPIProtocol.msg
{
    /// <summary>
    /// 需要同步等待响应的请求(心跳、token、IM等待项)
    /// </summary>
    public abstract class ImSyncReq
    {
        // 响应可能先于wait到达, 所以用事件而不是Monitor.Pulse
        private readonly ManualResetEvent signal = new ManualResetEvent(false);

        /// <summary>等待响应, 收到通知返回true, 超时返回false</summary>
        public bool wait(int ms)
        {
            // The event is never reset in this class, so once notify has run, every wait on the
            // instance returns true at once; one instance covers one request.
            return signal.WaitOne(ms);
        }

        public void notify()
        {
            signal.Set();
        }
    }

    internal sealed class ImWriter
    {
        private readonly MemoryStream ms = new MemoryStream();

        public void putInt(int v)
        {
            // The most significant byte goes first: 0x01020304 becomes 01 02 03 04, and -1 becomes
            // FF FF FF FF.
            ms.WriteByte((byte)(v >> 24));
            ms.WriteByte((byte)(v >> 16));
            ms.WriteByte((byte)(v >> 8));
            ms.WriteByte((byte)v);
        }

        public void putUInt(uint v)
        {
            // The bits are reused as they are, so 0xFFFFFFFF is written as the same four bytes as
            // -1.
            putInt((int)v);
        }

        public void putShort(ushort v)
        {
            ms.WriteByte((byte)(v >> 8));
            ms.WriteByte((byte)v);
        }

        public void putLong(long v)
        {
            // The high 32 bits go first and then the low 32, giving eight big-endian bytes.
            putInt((int)(v >> 32));
            putInt((int)v);
        }

        public void putBytes(byte[] v)
        {
            if (v == null)
            {
                putInt(-1);
                return;
            }
            putInt(v.Length);
            ms.Write(v, 0, v.Length);
        }

        public void putString(string v)
        {
            putBytes(v == null ? null : Encoding.UTF8.GetBytes(v));
        }

        public void putStrings(string[] v)
        {
            // Null writes count -1 with no elements, and an empty array writes 0; a null element
            // is written as a -1 string.
            putInt(v == null ? -1 : v.Length);
            if (v != null)
            {
                foreach (string s in v)
                {
                    putString(s);
                }
            }
        }

        public void putInts(int[] v)
        {
            putInt(v == null ? -1 : v.Length);
            if (v != null)
            {
                foreach (int i in v)
                {
                    putInt(i);
                }
            }
        }

        public void putTime(DateTime t)
        {
            // The invariant culture keeps the digits and the Gregorian calendar fixed whatever the
            // machine's culture is, so the text matches the exact format that getTime parses.
            putString(t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        }

        public byte[] toArray()
        {
            return ms.ToArray();
        }
    }

    internal sealed class ImReader
    {
        private readonly byte[] buf;
        private int pos;

        public ImReader(byte[] buf)
        {
            if (buf == null)
            {
                throw new InvalidDataException("IM二进制帧为空");
            }
            this.buf = buf;
        }

        private void need(long n)
        {
            // Negative counts and reads past the end both fail; pos + n is computed as long, so a
            // large n cannot wrap around.
            if (n < 0 || pos + n > buf.Length)
            {
                throw new InvalidDataException("IM二进制帧不完整");
            }
        }

        public int getInt()
        {
            need(4);
            // Each byte is promoted to int before shifting; a first byte of 0x80 or more gives a
            // negative result, which undoes putInt.
            int v = (buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3];
            pos += 4;
            return v;
        }

        public uint getUInt()
        {
            return (uint)getInt();
        }

        public ushort getShort()
        {
            need(2);
            ushort v = (ushort)((buf[pos] << 8) | buf[pos + 1]);
            pos += 2;
            return v;
        }

        public long getLong()
        {
            // Going through uint stops sign extension; without it, a low word of 0xFFFFFFFF would
            // set all 32 high bits.
            long hi = (uint)getInt();
            long lo = (uint)getInt();
            return (hi << 32) | lo;
        }

        public byte[] getBytes()
        {
            int n = getInt();
            if (n == -1)
            {
                return null;
            }
            need(n);
            byte[] v = new byte[n];
            Buffer.BlockCopy(buf, pos, v, 0, n);
            pos += n;
            return v;
        }

        public string getString()
        {
            byte[] b = getBytes();
            return b == null ? null : Encoding.UTF8.GetString(b);
        }

        /// <summary>读数组个数: -1为null; 每个元素至少min字节, 先校验再分配</summary>
        public int getCount(int min)
        {
            int n = getInt();
            if (n != -1)
            {
                // The product is computed in long, so n = 1,000,000,000 with min 4 needs
                // 4,000,000,000 bytes and fails before any array is allocated.
                need((long)n * min);
            }
            return n;
        }

        public string[] getStrings()
        {
            // 4 bytes is the least a string can take, since it always has a length prefix; a null
            // string is -1 in those 4 bytes.
            int n = getCount(4);
            if (n == -1)
            {
                return null;
            }
            string[] v = new string[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = getString();
            }
            return v;
        }

        public int[] getInts()
        {
            int n = getCount(4);
            if (n == -1)
            {
                return null;
            }
            int[] v = new int[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = getInt();
            }
            return v;
        }

        /// <summary>yyyyMMddHHmmss; 缺失或格式不对时取当前时间</summary>
        public DateTime getTime()
        {
            string s = getString();
            DateTime t;
            if (s != null && DateTime.TryParseExact(s, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                return t;
            }
            // A parsed value has DateTimeKind.Unspecified, while this fallback is local time.
            return DateTime.Now;
        }
    }
}
