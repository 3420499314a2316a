/*
 * Base class for file-service messages. Subclasses supply writeBody and readBody, which must
 * handle their fields in the same order, and this class adds and checks the 12-byte header.
 * writeObject builds the frame in a Writer and fills in the length afterwards. readObject accepts
 * exactly one whole frame and passes readBody a Reader that is already past the header. An
 * instance also serves as the waiting slot for a synchronous request: the receiver sets response
 * and then calls notify.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using IPIUtility;

/*!
 * <summary>
 *   文件服务协议基类
 *   帧 = 12字节头(总长度, 命令字, 序列号; 均为网络字节序uint32, 读写用 IPIUtility.NetBits) + 消息体
 *   消息体: int32/int64 大端; 字符串 = int32字节数(-1为null) + UTF-8; 字节数组同;
 *   块表 = int32条数(-1为null) + 每条(int32 blockId, int64 uploadPosition, int64 downloadPosition)
 * </summary>
 */
namespace IPIProtocol.file
{
    public abstract class FileBaseMsg
    {
        public const int HEAD_LENGTH = 12;

        /// <summary>整帧长度(含头), 由writeObject/readObject设置</summary>
        public uint msgLength;

        public uint cmd;

        public uint seq;

        /// <summary>同步请求收到的响应</summary>
        public FileBaseMsg response;

        // 响应可能先于wait到达, 所以用事件而不是Monitor.Pulse
        private readonly ManualResetEvent signal = new ManualResetEvent(false);

        protected FileBaseMsg(uint cmd)
        {
            this.cmd = cmd;
        }

        /// <summary>等待响应, 收到通知返回true, 超时返回false</summary>
        public bool wait(int ms)
        {
            // The event is manual reset and nothing in this class resets it, so after one notify
            // every later wait on the same instance returns true at once.
            return signal.WaitOne(ms);
        }

        public void notify()
        {
            signal.Set();
        }

        /// <summary>返回整帧(头+体)</summary>
        public byte[] writeObject()
        {
            Writer w = new Writer();
            // The length is written as 0 first and filled in at offset 0 once the body size is
            // known; a 10-byte body gives a 22-byte frame with 22 in bytes 0-3.
            w.putInt(0);
            w.putInt((int)cmd);
            w.putInt((int)seq);
            writeBody(w);
            byte[] frame = w.toArray();
            msgLength = (uint)frame.Length;
            NetBits.putInt(frame, 0, (uint)frame.Length);
            return frame;
        }

        /// <summary>解析整帧(头+体)</summary>
        public void readObject(byte[] frame)
        {
            if (frame == null || frame.Length < HEAD_LENGTH)
            {
                throw new InvalidDataException("文件协议帧长度不足");
            }
            Reader r = new Reader(frame);
            msgLength = (uint)r.getInt();
            // The buffer must hold exactly one frame: a 30-byte buffer whose header says 28 is
            // rejected, not read in part.
            if (msgLength != frame.Length)
            {
                throw new InvalidDataException("文件协议帧长度不符：" + msgLength + "/" + frame.Length);
            }
            cmd = (uint)r.getInt();
            seq = (uint)r.getInt();
            readBody(r);
        }

        protected abstract void writeBody(Writer w);

        protected abstract void readBody(Reader r);

        protected sealed class Writer
        {
            private readonly MemoryStream ms = new MemoryStream();

            /// <summary>
            /// putInt and putLong both stage their big-endian bytes here, so calls on one Writer
            /// must not overlap.
            /// </summary>
            private readonly byte[] scratch = new byte[8];

            public void putInt(int v)
            {
                NetBits.putInt(scratch, 0, (uint)v);
                ms.Write(scratch, 0, 4);
            }

            public void putLong(long v)
            {
                NetBits.putLong(scratch, 0, v);
                ms.Write(scratch, 0, 8);
            }

            public void putBytes(byte[] v)
            {
                if (v == null)
                {
                    // -1 marks null, which is different from 0 for an empty array, and
                    // Reader.getBytes keeps the same difference.
                    putInt(-1);
                    return;
                }
                putInt(v.Length);
                ms.Write(v, 0, v.Length);
            }

            public void putString(string v)
            {
                // The prefix counts UTF-8 bytes, not characters, so "文件" is written with length 6.
                putBytes(v == null ? null : Encoding.UTF8.GetBytes(v));
            }

            public void putBlockTable(ArrayList table)
            {
                if (table == null)
                {
                    putInt(-1);
                    return;
                }
                putInt(table.Count);
                // Each element is cast to BlockList; any other element type throws
                // InvalidCastException partway through the table.
                foreach (BlockList b in table)
                {
                    putInt(b.blockId);
                    putLong(b.uploadPosition);
                    putLong(b.downloadPosition);
                }
            }

            public byte[] toArray()
            {
                return ms.ToArray();
            }
        }

        protected sealed class Reader
        {
            private readonly byte[] buf;
            private int pos;

            public Reader(byte[] buf)
            {
                this.buf = buf;
            }

            private void need(long n)
            {
                // Negative lengths and reads past the end both fail; pos + n is computed as long,
                // so a large n cannot wrap around.
                if (n < 0 || pos + n > buf.Length)
                {
                    throw new InvalidDataException("文件协议消息体不完整");
                }
            }

            public int getInt()
            {
                need(4);
                // Casting back to int restores values that putInt wrote from ints, negatives such
                // as -1 included.
                int v = (int)NetBits.getInt(buf, pos);
                pos += 4;
                return v;
            }

            public long getLong()
            {
                need(8);
                long v = NetBits.getLong(buf, pos);
                pos += 8;
                return v;
            }

            public byte[] getBytes()
            {
                int n = getInt();
                if (n == -1)
                {
                    return null;
                }
                // A length such as -2 fails here as negative, so no array is allocated.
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

            public ArrayList getBlockTable()
            {
                int n = getInt();
                if (n == -1)
                {
                    return null;
                }
                // 每条20字节, 先校验长度再分配
                need(20L * n);
                ArrayList table = new ArrayList(n);
                for (int i = 0; i < n; i++)
                {
                    BlockList b = new BlockList();
                    b.blockId = getInt();
                    b.uploadPosition = getLong();
                    b.downloadPosition = getLong();
                    table.Add(b);
                }
                return table;
            }
        }
    }
}
