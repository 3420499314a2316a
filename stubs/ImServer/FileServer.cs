// 替身：厂商的文件服务器（TCP）。帧 = 12字节头（总长度、命令字、序号，大端）+ 消息体，
// 由客户端自己的协议源码（src/Protocol/file）编解码。
// 上传：101 → 32869（同序号，块表给出每块已有字节数，供续传），每个 103 数据片 → 32871（同序号、块号，result 0）。
// 下载：104（客户端现有代码在头里写 32869，两者都当下载请求）→ 32872（0 成功，3 文件不存在），
//       随后按请求块表从各块的位置起依次推送 103（新序号，每片 ≤ 10240 字节）；还在上传的部分等数据到了再推。
// 存储：<目录>/<sourceid>.dat 为文件内容（按长度预分配），<sourceid>.json 记文件名、长度、块长和每块已收字节数，
//       服务器重启后仍可续传和下载。目录里放一个内容为 * 的 .gitignore，存下的文件不会进 git。
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IPIProtocol.file;
using IPIUtility;
using Newtonsoft.Json;

namespace ImServer
{
    public static class FileServer
    {
        private const int Chunk = 10240;
        private const int MaxFrame = 16 << 20;
        // 下载等待上传数据的最长空闲时间
        private const int IdleMs = 600000;
        // 下载请求先于 101 到达时等它的时间
        private const int WaitNewMs = 5000;

        private static string dir;
        private static readonly Dictionary<long, StoredFile> files = new Dictionary<long, StoredFile>();
        private static int lastSeq;

        /// <summary>在 host:port 上开始监听，文件存到 folder（不存在则创建）</summary>
        public static void Start(string host, int port, string folder)
        {
            dir = Path.GetFullPath(folder);
            Directory.CreateDirectory(dir);
            string ignore = Path.Combine(dir, ".gitignore");
            if (!File.Exists(ignore))
            {
                File.WriteAllText(ignore, "*\n");
            }
            TcpListener listener = new TcpListener(IPAddress.Parse(host), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(new Conn(c).Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("[file] 监听 {0}:{1}，存储目录 {2}", host, port, dir);
        }

        private static uint NextSeq()
        {
            return (uint)Interlocked.Increment(ref lastSeq) & 0x7FFFFFFF;
        }

        /// <summary>按 sourceid 取已登记的文件（内存里没有就从磁盘读）</summary>
        private static StoredFile Find(long sourceid)
        {
            lock (files)
            {
                StoredFile f;
                if (files.TryGetValue(sourceid, out f))
                {
                    return f;
                }
                string meta = Path.Combine(dir, sourceid + ".json");
                string data = Path.Combine(dir, sourceid + ".dat");
                if (!File.Exists(meta) || !File.Exists(data))
                {
                    return null;
                }
                try
                {
                    f = JsonConvert.DeserializeObject<StoredFile>(File.ReadAllText(meta));
                    f.Open(false);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[file] {0} 的记录无法读取：{1}", sourceid, e.Message);
                    return null;
                }
                files[sourceid] = f;
                return f;
            }
        }

        /// <summary>上传握手：同名同长度同块长的续传，否则重新建立</summary>
        private static StoredFile Register(FileInfoRequest q)
        {
            lock (files)
            {
                StoredFile f = Find(q.sourceid);
                if (f != null && f.fileLength == q.fileLength && f.blockLength == q.blockLength)
                {
                    return f;
                }
                if (f != null)
                {
                    f.Close();
                }
                f = new StoredFile { sourceid = q.sourceid, fileName = q.fileName, fileLength = q.fileLength, blockLength = q.blockLength };
                f.held = new long[f.BlockCount];
                f.Open(true);
                f.Save();
                files[q.sourceid] = f;
                Monitor.PulseAll(files);
                return f;
            }
        }

        /// <summary>一个上传或下载中的文件</summary>
        private class StoredFile
        {
            public long sourceid;
            public string fileName;
            public long fileLength;
            public int blockLength;
            /// <summary>每块从块首起已连续收到的字节数</summary>
            public long[] held;
            private FileStream fs;

            [JsonIgnore]
            public int BlockCount
            {
                get { return (int)((fileLength + blockLength - 1) / blockLength); }
            }

            public long BlockSize(int b)
            {
                return Math.Min(blockLength, fileLength - (long)b * blockLength);
            }

            public bool Complete()
            {
                for (int b = 0; b < held.Length; b++)
                {
                    if (held[b] < BlockSize(b)) return false;
                }
                return true;
            }

            public void Open(bool create)
            {
                string path = Path.Combine(dir, sourceid + ".dat");
                fs = new FileStream(path, create ? FileMode.Create : FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                fs.SetLength(fileLength);
            }

            public void Close()
            {
                lock (this)
                {
                    fs.Dispose();
                }
            }

            /// <summary>记录落盘（先刷数据，再写记录，记录里的字节数不会多于磁盘上的）</summary>
            public void Save()
            {
                lock (this)
                {
                    fs.Flush(true);
                    string meta = Path.Combine(dir, sourceid + ".json");
                    File.WriteAllText(meta + ".tmp", JsonConvert.SerializeObject(this));
                    File.Move(meta + ".tmp", meta, true);
                }
            }

            public ArrayList Table()
            {
                ArrayList t = new ArrayList();
                lock (this)
                {
                    for (int b = 0; b < held.Length; b++)
                    {
                        t.Add(new BlockList { blockId = b, uploadPosition = held[b], downloadPosition = 0 });
                    }
                }
                return t;
            }

            /// <summary>写一个数据片：块内须从已收位置之前（含）接着写，返回 false 表示拒收</summary>
            public bool Write(int block, long pos, byte[] data)
            {
                lock (this)
                {
                    if (data == null || block < 0 || block >= held.Length || pos < 0 || pos > held[block] || pos + data.Length > BlockSize(block))
                    {
                        return false;
                    }
                    fs.Position = (long)block * blockLength + pos;
                    fs.Write(data, 0, data.Length);
                    long end = pos + data.Length;
                    if (end > held[block])
                    {
                        held[block] = end;
                        if (end == BlockSize(block))
                        {
                            Save();
                            if (Complete())
                            {
                                Console.WriteLine("[file] {0}（{1}，{2} 字节）上传完成", sourceid, fileName, fileLength);
                            }
                        }
                        Monitor.PulseAll(this);
                    }
                    return true;
                }
            }

            /// <summary>文件区间 [from, to) 是否都已收到（按上传的块划分）</summary>
            public bool Has(long from, long to)
            {
                for (long b = from / blockLength; b * blockLength < to; b++)
                {
                    if (b * blockLength + held[b] < Math.Min(to, (b + 1) * blockLength)) return false;
                }
                return true;
            }

            /// <summary>读 [off, off+n)，调用方持有锁</summary>
            public byte[] Read(long off, int n)
            {
                byte[] buf = new byte[n];
                fs.Position = off;
                fs.ReadExactly(buf, 0, n);
                return buf;
            }
        }

        /// <summary>一个客户端连接：读帧、按命令字处理；每帧一次写出</summary>
        private class Conn
        {
            private readonly TcpClient client;
            private readonly NetworkStream ns;
            private readonly object writeLock = new object();
            private readonly string name;
            private readonly HashSet<StoredFile> uploads = new HashSet<StoredFile>();
            private volatile bool closed;

            public Conn(TcpClient c)
            {
                client = c;
                ns = c.GetStream();
                name = "file " + c.Client.RemoteEndPoint;
            }

            public void Run()
            {
                try
                {
                    byte[] head = new byte[FileBaseMsg.HEAD_LENGTH];
                    while (true)
                    {
                        ns.ReadExactly(head, 0, head.Length);
                        uint len = NetBits.getInt(head, 0);
                        if (len < FileBaseMsg.HEAD_LENGTH || len > MaxFrame) throw new InvalidDataException("帧长度无效：" + len);
                        byte[] frame = new byte[len];
                        Buffer.BlockCopy(head, 0, frame, 0, head.Length);
                        ns.ReadExactly(frame, head.Length, (int)len - head.Length);
                        Handle(NetBits.getInt(head, 4), frame);
                    }
                }
                catch (Exception e)
                {
                    if (!(e is EndOfStreamException || e is IOException || e is ObjectDisposedException))
                    {
                        Console.WriteLine("[{0}] 出错：{1}", name, e);
                    }
                }
                finally
                {
                    closed = true;
                    client.Close();
                    // 断开时把续传位置落盘
                    foreach (StoredFile f in uploads)
                    {
                        try { f.Save(); } catch (Exception) { }
                    }
                }
            }

            private void Send(FileBaseMsg m)
            {
                byte[] data = m.writeObject();
                lock (writeLock)
                {
                    ns.Write(data, 0, data.Length);
                }
            }

            private void Handle(uint cmd, byte[] frame)
            {
                switch (cmd)
                {
                    case FileInfoRequest.CMD:
                        {
                            FileInfoRequest q = new FileInfoRequest(cmd);
                            q.readObject(frame);
                            FileInfoResponse r = new FileInfoResponse(FileInfoResponse.CMD) { seq = q.seq, sourceid = q.sourceid, conversationid = q.conversationid };
                            if (q.blockLength <= 0 || q.fileLength < 0)
                            {
                                r.result = 1;
                                r.blockTable = new ArrayList();
                            }
                            else
                            {
                                StoredFile f = Register(q);
                                uploads.Add(f);
                                r.blockCount = f.BlockCount;
                                r.blockLength = f.blockLength;
                                r.blockTable = f.Table();
                                Console.WriteLine("[{0}] 上传 {1}（{2}，{3} 字节）", name, q.sourceid, q.fileName, q.fileLength);
                            }
                            Send(r);
                            break;
                        }
                    case FileUpLoadRequest.CMD:
                        {
                            FileUpLoadRequest q = new FileUpLoadRequest(cmd);
                            q.readObject(frame);
                            StoredFile f = Find(q.sourceid);
                            int result = f == null ? 3 : f.Write(q.blockId, q.position, q.filedata) ? 0 : 1;
                            if (result != 0)
                            {
                                Console.WriteLine("[{0}] 拒收 {1} 块 {2} 位置 {3}：{4}", name, q.sourceid, q.blockId, q.position, result);
                            }
                            Send(new FileUpLoadResponse(FileUpLoadResponse.CMD) { seq = q.seq, result = result, sourceid = q.sourceid, blockId = q.blockId });
                            break;
                        }
                    case FileDownloadRequest.CMD:
                    case FileInfoResponse.CMD:
                        {
                            FileDownloadRequest q = new FileDownloadRequest(cmd);
                            q.readObject(frame);
                            StoredFile f = Find(q.sourceid);
                            if (f == null)
                            {
                                // 上传方可能还没发 101，稍等
                                lock (files)
                                {
                                    DateTime until = DateTime.UtcNow.AddMilliseconds(WaitNewMs);
                                    while ((f = Find(q.sourceid)) == null && DateTime.UtcNow < until)
                                    {
                                        Monitor.Wait(files, 200);
                                    }
                                }
                            }
                            Send(new FileDownloadResponse(FileDownloadResponse.CMD) { seq = q.seq, result = f == null ? 3 : 0, sourceid = q.sourceid });
                            if (f != null)
                            {
                                new Thread(() => Push(f, q)) { IsBackground = true }.Start();
                            }
                            else
                            {
                                Console.WriteLine("[{0}] 下载 {1}：没有这个文件", name, q.sourceid);
                            }
                            break;
                        }
                    case FileUpLoadResponse.CMD:
                        {
                            FileUpLoadResponse r = new FileUpLoadResponse(cmd);
                            r.readObject(frame);
                            if (r.result != 0)
                            {
                                Console.WriteLine("[{0}] 下载方拒收 {1} 块 {2}：{3}，停止推送", name, r.sourceid, r.blockId, r.result);
                                closed = true;
                            }
                            break;
                        }
                    default:
                        Console.WriteLine("[{0}] 未知命令字 {1}", name, cmd);
                        break;
                }
            }

            /// <summary>按下载方的块表推送数据片（块长以下载方为准）</summary>
            private void Push(StoredFile f, FileDownloadRequest q)
            {
                int bl = q.blockLength > 0 ? q.blockLength : f.blockLength;
                int count = (int)((f.fileLength + bl - 1) / bl);
                SortedDictionary<int, long> from = new SortedDictionary<int, long>();
                if (q.blockTable == null)
                {
                    for (int b = 0; b < count; b++) from[b] = 0;
                }
                else
                {
                    foreach (BlockList b in q.blockTable)
                    {
                        if (b.blockId >= 0 && b.blockId < count) from[b.blockId] = Math.Max(0, b.uploadPosition);
                    }
                }
                Console.WriteLine("[{0}] 下载 {1}（{2}，{3} 字节，{4} 块）", name, f.sourceid, f.fileName, f.fileLength, from.Count);
                try
                {
                    foreach (KeyValuePair<int, long> e in from)
                    {
                        long start = (long)e.Key * bl;
                        long end = Math.Min(start + bl, f.fileLength);
                        for (long p = start + e.Value; p < end; )
                        {
                            int n = (int)Math.Min(Chunk, end - p);
                            byte[] data;
                            lock (f)
                            {
                                int idle = 0;
                                while (!f.Has(p, p + n))
                                {
                                    if (closed || idle >= IdleMs) return;
                                    idle = Monitor.Wait(f, 1000) ? 0 : idle + 1000;
                                }
                                data = f.Read(p, n);
                            }
                            if (closed) return;
                            Send(new FileUpLoadRequest(FileUpLoadRequest.CMD) { seq = NextSeq(), sourceid = f.sourceid, blockId = e.Key, position = p - start, filedata = data });
                            p += n;
                        }
                    }
                    Console.WriteLine("[{0}] 下载 {1} 推送完毕", name, f.sourceid);
                }
                catch (Exception ex)
                {
                    if (!closed) Console.WriteLine("[{0}] 下载 {1} 中断：{2}", name, f.sourceid, ex.Message);
                }
            }
        }
    }
}
