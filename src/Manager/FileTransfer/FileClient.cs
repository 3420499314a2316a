/*
 * Wraps one TCP connection used for file transfer. The connection is either accepted by a server,
 * through the first constructor, which starts receiving at once, or opened outward by ConnectionTo
 * after the second constructor. A background thread runs ReceiveData, which reads a 12-byte header
 * and then the rest of the message, and hands the whole frame to the FileDecodeHandler with its
 * message type and clientID. SendToClient writes serialized messages on the same stream. Close is
 * guarded by a lock: it tears down the reader, writer and socket, tells the handler through
 * closednotify and clears isactive so the receive loop ends.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;

/*!
 * <summary>
 *   FileClient对象
 * </summary>
 */
namespace VELLENO.Manager.FileTransfer
{
    internal class FileClient : System.Object
    {
        /// <summary>
        /// Size of the frame header: three 4-byte fields read at offsets 0, 4 and 8. The first
        /// field is the total message length, including these 12 bytes.
        /// </summary>
        private const int RSPMESSAGE_LENGTH = 12;

		private string _serverip;
		public string serverip
		{
            get { return _serverip; }
            set { _serverip = value; }
		}

		private int _serverport;
		public int serverport
		{
            get { return _serverport; }
            set { _serverport = value; }
		}

		private TcpClient _client;
		private TcpClient client
		{
            get { return _client; }
            set { _client = value; }
		}

		private BinaryReader _br;
		private BinaryReader br
		{
            get { return _br; }
            set { _br = value; }
		}

		private BinaryWriter _bw;
		private BinaryWriter bw
		{
            get { return _bw; }
            set { _bw = value; }
		}

		/// <summary>
		/// Holds DateTime.Now.Ticks from construction and is refreshed each time a complete message
		/// is delivered.
		/// </summary>
		private long _lifeTimes;
		public long lifeTimes
		{
            get { return _lifeTimes; }
            set { _lifeTimes = value; }
		}

		private string _clientID;
		public string clientID
		{
            get { return _clientID; }
            set { _clientID = value; }
		}

        private FileServer fileserver;

        private MainForm form;

        /// <summary>
        /// 用于接收从socket传来的数据的FileDeliver
        /// </summary>
        private FileDecodeHandler handler;

        public bool IfUserLogin { get; set; }

        /// <summary>
        /// Serializes Close so the receive thread and another caller can't both close the socket or
        /// notify the handler twice.
        /// </summary>
        private object thisLock = new object();

        public long fileID { get; set; }

        /// <summary>
        /// Keeps the ReceiveData loop running. It is set true once a stream exists and set false
        /// only by Close, after the socket is released.
        /// </summary>
        private bool isactive;

        /// <summary>
        /// FileClient构造函数
        /// </summary>
        /// <param as="tcpclient">客户端连接</param>
        /// <param as="dl">用于接收从socket传来的数据的FileDeliver</param>
        public FileClient(TcpClient client, string cid, FileDecodeHandler dl, FileServer server, MainForm formM, long sourceid)
		{
            this.form = formM;
            this.fileID=sourceid;
            isactive = true;
            this.fileserver = server;
            this.handler = dl;
            this.clientID = cid;
            this.client = client;
			this.lifeTimes = System.DateTime.Now.Ticks;
			// Reader and writer share one NetworkStream: reads happen on the receive thread, while
			// SendToClient writes on the caller's thread.
			NetworkStream ns = client.GetStream();
            this.br = new BinaryReader(ns);
            this.bw = new BinaryWriter(ns);
			Thread t = new Thread(new ThreadStart(ReceiveData));
            t.Start();
		}
        /// <summary>
        /// 关闭该客户端的tcp连接
        /// </summary>
        public void Close()
        {
            lock (thisLock)
            {
                br.Close();
                bw.Close();
                // The null check inside the lock means only the first Close closes the socket and
                // calls closednotify; later calls only close the reader and writer again.
                if (client != null)
                {
                    client.Close();
                    //通知服务器移除该连接
                    handler.closednotify(clientID);
                    client = null;
                    isactive = false;

                }
            }
        }

        /// <summary>
        /// Builds an outgoing client without connecting. br, bw and the receive thread exist only
        /// after ConnectionTo succeeds, so a SendToClient before that fails and is only logged.
        /// </summary>
        public FileClient(string ip, int port, string cid, FileDecodeHandler dl, MainForm formM, long sourceid)
        {
            this.handler = dl;
            this.clientID = cid;
            this.serverip = ip;
            this.serverport = port;
            this.lifeTimes = System.DateTime.Now.Ticks;
            this.form = formM;
            this.fileID = sourceid;
        }

        /// <summary>
        /// Returns true only when the socket reports connected. Any exception while connecting is
        /// swallowed and yields false, and the client is then left without streams.
        /// </summary>
        public bool ConnectionTo()
        {
            bool connected = false;
            try
            {
                this.client = TcpClientConnector.Connect(serverip, serverport, 3000);
                LogHelper.InfoLog("开始建立到文件接收端的连接，IP：" + serverip + "，端口：" + serverport);
                if (client.Connected)
                {
                    LogHelper.InfoLog("建立到文件接收端的连接成功，IP：" + serverip + "，端口：" + serverport);
                    connected = true;
                    this.isactive = true;
                    NetworkStream ns = client.GetStream();
                    this.br = new BinaryReader(ns);
                    this.bw = new BinaryWriter(ns);
                    Thread t = new Thread(new ThreadStart(ReceiveData));
                    t.Start();
                }
                return connected;
            }
            catch
            {
                return connected;
            }
        }

        #region 接受数据
        /// <summary>
        /// 接收数据包，组成完整的数据包后交给处理器
        /// </summary>
        private void ReceiveData()
        {
            // Each pass reads exactly one frame and delivers it only when complete. The loop ends
            // when isactive is cleared or an exception occurs.
            do
            {
                int messageLength = -1;
                try
                {
                    byte[] header = new byte[RSPMESSAGE_LENGTH];
                    // A read returning 0 means the peer closed the connection; the inner loop
                    // turns that into rd = 0, so the frame is treated as failed.
                    int rd = br.Read(header, 0, RSPMESSAGE_LENGTH);
                    // 帧头可能分几段到达：读满12字节（连接断了按读失败处理）
                    while (rd > 0 && rd < RSPMESSAGE_LENGTH)
                    {
                        int more = br.Read(header, rd, RSPMESSAGE_LENGTH - rd);
                        rd = more > 0 ? rd + more : 0;
                    }
                    if (rd > 0)
                    {
                        // Example: a length field of 112 gives a 100-byte body. A value below 12
                        // makes the body length negative, the array allocation throws, and the
                        // catch closes the connection.
                        messageLength = (int)IPIUtility.NetBits.getInt(header, 0);
                        uint msgtype = IPIUtility.NetBits.getInt(header, 4);
                        // The third header field is read, but its value is not used here.
                        IPIUtility.NetBits.getInt(header, 8);
                        int bodyLength = messageLength - RSPMESSAGE_LENGTH;
                        byte[] body = new byte[bodyLength];
                        // temp is resized after each read to the bytes still missing, so a read
                        // never pulls in bytes of the next frame. With a 100-byte body and a first
                        // read of 60, the next read asks for 40.
                        byte[] temp = new byte[bodyLength];
                        //每次实际读取出来的字节数
                        int bodyRead = 0;
                        while (rd > 0 && bodyRead < bodyLength)
                        {
                            rd = br.Read(temp, 0, temp.Length);
                            //文件接收
                            if (rd > 0)
                            {
                                Buffer.BlockCopy(temp, 0, body, bodyRead, rd);
                                bodyRead += rd;
                                temp = new byte[bodyLength - bodyRead];
                            }
                        }
                        // A zero-length body (length field 12) skips the read loop and still
                        // delivers the header alone.
                        if (bodyRead == bodyLength)
                        {
                            //重新组织完整的数据包
                            byte[] message = new byte[messageLength];
                            Buffer.BlockCopy(header, 0, message, 0, RSPMESSAGE_LENGTH);
                            Buffer.BlockCopy(body, 0, message, RSPMESSAGE_LENGTH, messageLength - RSPMESSAGE_LENGTH);
                            // The handler receives the header and body rejoined in wire order.
                            handler.doDeliver(message, msgtype, clientID);
                            lifeTimes = System.DateTime.Now.Ticks;
                        }
                        else
                        {
                            LogHelper.InfoLog("接收数据失败，返回：" + rd);
                            if (client != null)
                            {
                                Close();
                            }
                        }

                    }
                    else
                    {
                        LogHelper.InfoLog("接收数据失败，返回：" + rd);
                        if (client != null)
                        {
                            Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ErrorLog("文件接收服务端处理接收数据失败,消息长度：" + messageLength, e);
                    // Any exception ends the thread after closing, even if Close had already run.
                    Close();
                    break;
                }
            } while (this.isactive);
        }
        #endregion

        #region 发送数据
        /// <summary>
        /// Writes the message's serialized bytes and flushes. Errors are logged and not rethrown,
        /// so the caller gets no failure signal.
        /// </summary>
        public void SendToClient(IPIProtocol.file.FileBaseMsg msg)
        {
            try
            {
                byte[] data = msg.writeObject();
                bw.Write(data);
                bw.Flush();
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog("文件接收服务端发送数据失败", e);
            }
        }
        #endregion
    }
}
