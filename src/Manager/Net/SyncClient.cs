/*
 * Keeps one TCP connection to a server, with a background thread that reads framed replies and a
 * method that writes requests. ConnectionTo opens the socket, wraps its stream in the shared
 * BinaryReader and BinaryWriter, and starts ReceiveData. ReceiveData loops: it reads a 16-byte
 * header, takes the frame length from it, reads the body, and hands the whole frame to the
 * DecodeHandler. SendTo chooses an encryption factor for a MessageInfo and writes its serialized
 * bytes. Close, guarded by a lock, shuts the streams and socket and sets isexit so the receive
 * loop stops; any read failure or invalid length also calls Close.
 */
using System;
using VELLENO.Manager.FileTransfer;
using IPIProtocol;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using VELLENO.Manager.Net;
using IPIUtility;

namespace VELLENO.Manager.Net
{
    class SyncClient
    {
        /// <summary>
        /// Size of the fixed frame header, which is also the smallest valid total length a header
        /// can announce.
        /// </summary>
        private static int RSPMESSAGE_LENGTH = 16;
        public String serverip { get; set; }
        public int serverport { get; set; }

        public bool IsConnect { get; set; }

        private  TcpClient client { get; set; }

        private BinaryReader br { get; set; }
        private BinaryWriter bw { get; set; }

        public bool isexit { get; set; } //是否已断开
        private DecodeHandler dhandler;
        /// <summary>
        /// Guards Close, which both outside callers and the receive thread may run.
        /// </summary>
        private Object thisLock = new Object();
       
        public void Close()
        {
            lock (thisLock)
            {
                // Only a connected client is torn down. A repeated Close does nothing beyond the
                // log line.
                if (IsConnect)
                {
                    // Setting isexit lets the receive loop leave once its current pass ends.
                    isexit = true;
                    br.Close();
                    bw.Close();
                    //断开服务器
                    if (client!=null)
                    { 
                    client.Close();
                    client = null;
                    IsConnect = false;
                    client = null;
                    }
                }
            }

            LogHelper.InfoLog("断开到TXL服务器的连接...");

        }

        public SyncClient(String ip, int port, DecodeHandler dl)
        {
            dhandler = dl;
            this.serverip = ip;
            this.serverport = port;
        }

        public bool ConnectionTo()
        {
            bool req = false;
            try
            {
                // Passes 3000 to TcpClientConnector.Connect. Any exception, including one from a
                // null client, is logged and false is returned.
                client = TcpClientConnector.Connect(serverip, serverport, 3000);
                LogHelper.InfoLog("开始建立到同步服务接收端的连接，IP：" + serverip + "，端口：" + serverport);
                if (client.Connected)
                {
                    LogHelper.InfoLog("建立到同步服务接收端的连接成功，IP：" + serverip + "，端口：" + serverport);
                    req = true;
                    IsConnect = true;
                    NetworkStream stream = client.GetStream();
                    br = new BinaryReader(stream);
                    bw = new BinaryWriter(stream);
                    isexit = false;
                    // The reader, writer and flags are set before the thread starts, because
                    // ReceiveData reads br at once.
                    Thread t = new Thread(ReceiveData);
                    t.Start();
                }
                else
                {
                    LogHelper.ErrorLog("建立服务端链接失败");
                }
                return req;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("建立服务端链接失败:" + ex);
                return req;
            }
        }

        //接收数据
        private void ReceiveData()
        {
            while (true)
            {
                int msgLength = -1;
                try
                {
                    byte[] header = new byte[RSPMESSAGE_LENGTH];
                    // A read that returns 0 means the peer closed the stream; it leaves re at 0,
                    // and the connection is then closed.
                    int re = br.Read(header, 0, RSPMESSAGE_LENGTH); //读取的长度
                    //协议头一次没读满16字节时接着读，直到读满或连接断开
                    int headRead = re;
                    while (re > 0 && headRead < RSPMESSAGE_LENGTH)
                    {
                        re = br.Read(header, headRead, RSPMESSAGE_LENGTH - headRead);
                        headRead += re;
                    }
                    if (re > 0)
                    {
                        //解析协议头中的长度
                        ushort command_Id = NetBits.getushort(header, 2);
                        // The low 24 bits of the status field hold the total frame length, header
                        // included. For example, status 0x01000040 gives 64, so 48 body bytes
                        // follow. The high byte plays no part in the length.
                        uint status = NetBits.getInt(header, 4);
                        uint sequence_Id = NetBits.getInt(header, 8);
                        msgLength = ((int)status) & 0x00ffffff;
                        int retBodyLen = msgLength - RSPMESSAGE_LENGTH;
                        // A length below 16 cannot hold even the header, so the connection is
                        // dropped.
                        if (retBodyLen < 0)
                        {
                            LogHelper.ErrorLog("接收数据失败，消息长度无效：" + msgLength);
                            this.Close();
                            break;
                        }
                        byte[] retBodyBytes = new byte[retBodyLen];
                        byte[] chunk = new byte[retBodyLen];
                        int bodyRead = 0;
                        LogHelper.InfoLog("收到数据，命令字：" + command_Id + "，sequence：" + sequence_Id);
                        // Each read asks only for the bytes still missing, so it never takes bytes
                        // of the next frame. For example, with 48 expected and 30 read, the next
                        // buffer is 18 bytes. A zero-length body skips the loop and the bare
                        // header is delivered.
                        while ((re > 0) && (bodyRead < retBodyLen))
                        {
                            re = br.Read(chunk, 0, chunk.Length);

                            if (re > 0)
                            {
                                Buffer.BlockCopy(chunk, 0, retBodyBytes, bodyRead, re); //chunk数组拷贝到retBodyBytes，re长度
                                bodyRead += re;
                                chunk = new byte[retBodyLen - bodyRead];
                            }
                        }

                        if (bodyRead == retBodyLen)
                        {
                            // Header and body are joined again so that doDeliver receives the
                            // whole frame.
                            byte[] allBytes = new byte[msgLength];
                            Buffer.BlockCopy(header, 0, allBytes, 0, RSPMESSAGE_LENGTH);
                            Buffer.BlockCopy(retBodyBytes, 0, allBytes, RSPMESSAGE_LENGTH, msgLength - RSPMESSAGE_LENGTH);
                            dhandler.doDeliver(allBytes);
                        }
                        else
                        {
                            // A short body means the stream ended partway through a frame, so the
                            // connection is closed.
                            LogHelper.InfoLog("接收数据失败，返回：" + re);
                            if (client != null)
                            {
                                this.Close();
                            }
                        }
                    }
                    else
                    {
                        LogHelper.InfoLog("接收数据失败，返回：" + re);
                         if (client != null)
                        {
                            this.Close();
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any exception ends the loop for good. Close does nothing beyond logging if
                    // the connection is already closed.
                    LogHelper.ErrorLog("文件接收服务端处理接收数据失败,消息长度：" + msgLength, e);
                    this.Close();
                    break;
                }
                // Close sets isexit, so after any close the loop stops instead of reading again.
                if (isexit) { break; }
            }
        }

        public void SendTo(MessageInfo msgReq)
        {
            LogHelper.InfoLog("向TXLSERVER 发送数据：" + msgReq.Header.Command_Id + "，序号：" + msgReq.Header.Sequence_Id);

            // Commands 113, 115, 117 and 301 through 401 get a fixed factor; all other commands
            // use Global.Encrypt_Factor.
            if (msgReq.Header.Command_Id == 117 ||
                msgReq.Header.Command_Id == 113 ||
                (msgReq.Header.Command_Id >= 301 && msgReq.Header.Command_Id <= 401) ||
                msgReq.Header.Command_Id == 115) //获取ENV、获取DATA、文件上传命令、获取文件地址 不加密
            {
                
                msgReq.EncryptFactor = Convert.ToUInt64(8896391982563141749L);
            }
            else
            {
               
                msgReq.EncryptFactor = Convert.ToUInt64(Global.Encrypt_Factor);
            }

            // Every outgoing message is marked zip 1, whatever the caller set in the header.
            msgReq.Header.zip = (ushort)1;

            try
            {
                // Write errors, including a send before any connection exists, are only logged;
                // the caller gets no signal.
                byte[] array = msgReq.writeObject();
                bw.Write(array, 0, array.Length);
                bw.Flush();
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog("文件接收服务端发送数据失败", e);
            }
        }
    }
}
