using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IPIProtocol;

namespace VELLENO.Tests
{
    /// <summary>
    /// 测试用的TXL服务端一端：接受一个连接，读出一帧请求交给测试，再写回测试给的应答帧。
    /// </summary>
    internal sealed class TxlServerFake : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<MessageInfo, MessageInfo> answer;
        private readonly Thread thread;
        public MessageInfo Request;

        public TxlServerFake(Func<MessageInfo, MessageInfo> answer)
        {
            this.answer = answer;
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream ns = client.GetStream();
                    while (true)
                    {
                        byte[] head = ReadFully(ns, 16);
                        int total = (int)(IPIUtility.NetBits.getInt(head, 4) & 0xFFFFFF);
                        byte[] frame = new byte[total];
                        Buffer.BlockCopy(head, 0, frame, 0, 16);
                        Buffer.BlockCopy(ReadFully(ns, total - 16), 0, frame, 16, total - 16);
                        ushort id = IPIUtility.NetBits.getushort(frame, 2);
                        Request = MessageMapping.getInstance().Decode(frame, (id >= 301 && id <= 401) || id == 113 || id == 115 ? 8896391982563141749UL : (ulong)Global.Encrypt_Factor);
                        MessageInfo reply = answer(Request);
                        if (reply == null) continue;
                        reply.EncryptFactor = (ulong)Global.Encrypt_Factor;
                        byte[] bytes = reply.writeObject();
                        ns.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static byte[] ReadFully(NetworkStream ns, int n)
        {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = ns.Read(buf, got, n - got);
                if (r <= 0) throw new SocketException();
                got += r;
            }
            return buf;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
