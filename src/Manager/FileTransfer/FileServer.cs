/*
 * Accepts incoming TCP connections for file transfer. Start opens a TcpListener and starts a
 * background accept loop, which wraps each accepted socket in a FileClient with a new id, the
 * shared decode handler, the form and the source id, and keeps it in clientMap. setMsg sends a
 * message to a client by id, closeClient closes one and forgets it, and stop ends listening.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections;
using IPIProtocol.file;


namespace VELLENO.Manager.FileTransfer
{
    class FileServer
    {

        private TcpListener myListener;

        private IPEndPoint localEndPoint;

        /// <summary>
        /// 客户端集合
        /// </summary>
        private HashMap clientMap = new HashMap();

        private Object thislock = new Object();

        private int m_numConnections;

        private int m_receiveBufferSize;
        
        private Semaphore m_maxNumberAcceptedClients;

        public long sourceid;

        public MainForm form;

        /// <summary>
        /// 文件解码器
        /// </summary>
        private FileDecodeHandler handler { get; set; }

        public bool islisten { get; set; }

        public FileServer(FileDecodeHandler dl)
        {
            handler = dl;
            islisten = false; //监听标识
        }

        /// <summary>
        /// 关闭监听
        /// </summary>
        public void stop()
        {
            // Clearing islisten ends both background loops. Stopping the listener makes a pending
            // AcceptTcpClient throw, which the accept loop catches and leaves on. A later Start
            // can then create a new listener, and a second stop does nothing.
            if (myListener != null)
            {
                islisten = false;
                myListener.Stop();
                myListener = null;
            }
        }


        /// <summary>
        /// 启动服务器监听
        /// </summary>
        public void Start(String serverIp,int port,MainForm formM,long sourceid)
        {
            lock (thislock)
            {
                // A second Start while listening returns at once and keeps the first address,
                // port, form and sourceid.
                if (islisten)
                {
                    return;
                }
                this.sourceid = sourceid;
                form = formM;
                IPAddress address = IPAddress.Parse(serverIp);
                myListener = new TcpListener(address, port);
                myListener.Start();
                islisten = true;
                LogHelper.InfoLog("启动文件服务监听端口："+serverIp+":"+port);

                // 后台线程：不拦着程序退出
                Thread th = new Thread(ListenClientConnect);
                th.IsBackground = true;
                th.Start();

                Thread th2 = new Thread(DaemonThread);
                th2.IsBackground = true;
                th2.Start();
            }            
        }


        public bool setMsg(String clientid, FileBaseMsg msg)
        {
            // 先取再判空：closeClient 可能在别的线程刚把它移走
            FileClient client = (FileClient)clientMap.getValue(clientid);
            if (client != null)
            {
                client.SendToClient(msg);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 监听客户端连接
        /// </summary>
        private void ListenClientConnect()
        {          
            TcpClient newClient = null;
            do
            {
                String clientIP;
                try
                {
                    // Blocks until a connection arrives; any error, including the one stop causes,
                    // ends the loop for good.
                    newClient = myListener.AcceptTcpClient();
                    clientIP = newClient.Client.RemoteEndPoint.ToString();

                    LogHelper.InfoLog("收到客户端请求："+clientIP);                   
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("监听客户端请求出错", ex);
                    break;
                }
                string clientID = System.Guid.NewGuid().ToString("N");
                FileClient client = new FileClient(newClient,clientID,handler,this,form,sourceid);
                clientMap.Add(clientID,client);
            }
            while (islisten);
        }

        public void DaemonThread()
        {
            // 停止监听后结束
            while (islisten)
            {
                // islisten is checked only every 60000 ms, so this thread can outlive stop by up
                // to a minute.
                Thread.Sleep(60000);
                if (clientMap.Count() <= 0)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// 关闭客户端
        /// </summary>
        public void closeClient(String clientId)
        {
            // An unknown id does nothing, and a known client is closed before it is removed from
            // clientMap.
            FileClient client = (FileClient)clientMap.getValue(clientId);
            if (client != null)
            {
                client.Close();
                clientMap.Remove(clientId);
            }
        }
    }
}
