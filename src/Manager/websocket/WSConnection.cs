/*
 * Keeps at most one live WebSocket to the message server and routes its traffic. connect builds
 * the URL from TxlConstants, wires the socket's events to the handler and blocks until the
 * handshake opens, closes or fails. All creation and disposal of the socket happens under
 * connLock, while send and sendBinary read the current socket without that lock and drop the
 * message when it is not open. reconnect and reconnectWS are the two recovery paths, and both end
 * in connect, which refuses to run once status is 1.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;

namespace VELLENO.Manager.websocket
{
    /// <summary>
    /// 到消息服务器的WebSocket连接（WebSocket4Net）。地址取自登录时111应答存入的 TxlConstants.MsgServerIP/MsgServerPort，
    /// 连接URL的查询串向服务器表明当前登录的联系人：
    /// ws://ip:port/im?contactId=..&amp;entId=..&amp;mobile=..&amp;token=（登录token）&amp;client=pc
    /// 文本帧解析成JObject交给 handler.doMsgDeliver，二进制帧交给 handler.doDeliver
    /// </summary>
    public class WSConnection
    {
        /// <summary>
        /// Milliseconds that connect waits for the handshake to settle; after that it returns, and
        /// the socket may still be Connecting, which reconnect then leaves alone.
        /// </summary>
        private const int ConnectTimeout = 10000;

        // 文本帧中的时间字符串保持原样，由接收器自行解析
        private static readonly JsonSerializerSettings readSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly WSReceiveHandler handler;

        /// <summary>
        /// Serializes connect, reconnect and close so only one thread replaces ws at a time.
        /// </summary>
        private readonly object connLock = new object();

        /// <summary>
        /// Stops text and binary frames from different threads from being written at the same time.
        /// </summary>
        private readonly object sendLock = new object();

        /// <summary>
        /// Replaced under connLock but read elsewhere without it, so readers copy it to a local
        /// first.
        /// </summary>
        private WebSocket ws;

        /// <summary>1：账号在别处登录，不再重连</summary>
        public int status;

        public WSConnection(WSReceiveHandler handler, CommonTxlManager ctm, MainForm form)
        {
            this.handler = handler;
        }

        public bool isConnect
        {
            get
            {
                // The local copy means a concurrent close that sets ws to null cannot fault the
                // State read.
                WebSocket w = ws;
                return w != null && w.State == WebSocketState.Open;
            }
        }

        public void initConnect()
        {
            connect();
        }

        /// <summary>心跳发现断线或心跳无应答（链路半开）后重连：先丢弃旧连接（阻塞，最多约10秒）</summary>
        public void reconnect()
        {
            lock (connLock)
            {
                // 上一次重连还在等服务器握手：等它，不另起一条（服务器恢复后两条都到，会按重复登录关掉在用的那条）
                WebSocket w = ws;
                if (w != null && w.State == WebSocketState.Connecting)
                {
                    return;
                }
                close();
                connect();
            }
        }

        /// <summary>服务器重启（关闭码1002）后每5秒重连一次，一分钟内连不上则交给心跳继续</summary>
        public void reconnectWS()
        {
            // At most 12 attempts with a 5 s sleep before each, so about 60 s; the loop also stops
            // once connected or once status is 1.
            for (int i = 0; i < 12 && status != 1 && !isConnect; i++)
            {
                Thread.Sleep(5000);
                connect();
            }
        }

        private bool connect()
        {
            lock (connLock)
            {
                if (status == 1)
                {
                    return false;
                }
                if (isConnect)
                {
                    return true;
                }
                // Any leftover socket, including one stuck Connecting after a timeout, is dropped
                // before a new one is built.
                close();
                string ip = TxlConstants.MsgServerIP;
                if (string.IsNullOrEmpty(ip))
                {
                    LogHelper.ErrorLog("消息服务器地址未知，无法连接");
                    return false;
                }
                string url = "ws://" + ip + ":" + TxlConstants.MsgServerPort + "/im?contactId=" + TxlConstants.ContactId
                    + "&entId=" + TxlConstants.EntId + "&mobile=" + Uri.EscapeDataString(TxlConstants.Mobile ?? "")
                    + "&token=" + TxlConstants.LoginToken + "&client=pc";
                // 各请求里的token：登录token的低31位（请求里按int发送）
                TxlConstants.MsgServerToken = (uint)(TxlConstants.LoginToken & 0x7FFFFFFF);

                WebSocket w = new WebSocket(url, "", WebSocketVersion.Rfc6455);
                // 链路检测靠289心跳，不用WebSocket层的ping
                w.EnableAutoSendPing = false;
                // Whichever comes first of Opened, Closed or Error sets this, so WaitOne returns
                // as soon as the handshake settles or else after ConnectTimeout.
                ManualResetEvent done = new ManualResetEvent(false);
                EventHandler finished = (s, e) => done.Set();
                EventHandler<SuperSocket.ClientEngine.ErrorEventArgs> failed = (s, e) => done.Set();
                w.Opened += onOpened;
                w.Closed += onClosed;
                w.Error += onError;
                w.MessageReceived += onMessage;
                w.DataReceived += onData;
                w.Opened += finished;
                w.Closed += finished;
                w.Error += failed;
                // Assigned before Open so isConnect already looks at this socket when the wait
                // ends.
                ws = w;
                try
                {
                    w.Open();
                    done.WaitOne(ConnectTimeout);
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("连接消息服务器失败：" + url, ex);
                }
                // Only the one-shot wait handlers are removed; onClosed and the others stay to
                // report later disconnects and traffic.
                w.Opened -= finished;
                w.Closed -= finished;
                w.Error -= failed;
                if (!isConnect)
                {
                    LogHelper.ErrorLog("未能连接消息服务器：" + url);
                }
                return isConnect;
            }
        }

        /// <summary>丢弃旧连接，先摘掉事件，免得它的关闭再触发断线处理</summary>
        private void close()
        {
            // ws is cleared first so send and isConnect treat the link as down at once, even while
            // the old socket is still closing.
            WebSocket w = ws;
            ws = null;
            if (w == null)
            {
                return;
            }
            w.Opened -= onOpened;
            w.Closed -= onClosed;
            w.Error -= onError;
            w.MessageReceived -= onMessage;
            w.DataReceived -= onData;
            try
            {
                // Close is only attempted on a socket that is open or still handshaking; closed
                // ones are simply let go.
                if (w.State == WebSocketState.Open || w.State == WebSocketState.Connecting)
                {
                    w.Close();
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("关闭旧连接失败", ex);
            }
        }

        private void onOpened(object sender, EventArgs e)
        {
            handler.wsOpened(sender, e);
        }

        private void onClosed(object sender, EventArgs e)
        {
            LogHelper.InfoLog("与消息服务器的连接已断开");
            handler.wsClosed(sender, e);
        }

        private void onError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            LogHelper.ErrorLog("消息服务器连接错误", e.Exception);
        }

        private void onMessage(object sender, MessageReceivedEventArgs e)
        {
            // A JSON array or scalar parses without error but fails the cast, which leaves null
            // and hits the second log branch.
            JObject json = null;
            try
            {
                json = JsonConvert.DeserializeObject(e.Message, readSettings) as JObject;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("消息服务器文本消息解析失败：" + e.Message, ex);
                return;
            }
            if (json == null)
            {
                LogHelper.ErrorLog("消息服务器文本消息不是JSON对象：" + e.Message);
                return;
            }
            handler.doMsgDeliver(json);
        }

        private void onData(object sender, DataReceivedEventArgs e)
        {
            // Binary frames are passed on unparsed.
            handler.doDeliver(e.Data);
        }

        /// <summary>对象按成员名序列化为JSON，以文本帧发送；未连接时记日志后丢弃，不抛异常</summary>
        public void send(object obj)
        {
            WebSocket w = ws;
            if (w == null || w.State != WebSocketState.Open)
            {
                LogHelper.ErrorLog("消息服务器未连接，未发送：" + (obj == null ? "null" : obj.GetType().Name));
                return;
            }
            try
            {
                // Serialization happens outside sendLock so that only the socket write itself is
                // serialized.
                string text = JsonConvert.SerializeObject(obj);
                lock (sendLock)
                {
                    w.Send(text);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("发送文本消息失败", ex);
            }
        }

        /// <summary>从offset起以二进制帧发送；未连接时记日志后丢弃，不抛异常</summary>
        public void sendBinary(byte[] buffer, int offset)
        {
            WebSocket w = ws;
            if (w == null || w.State != WebSocketState.Open || buffer == null)
            {
                LogHelper.ErrorLog("消息服务器未连接，未发送二进制消息");
                return;
            }
            try
            {
                lock (sendLock)
                {
                    // Sends the tail of the buffer; for example, a 100-byte buffer with offset 4
                    // sends bytes 4 through 99, which is 96 bytes.
                    w.Send(buffer, offset, buffer.Length - offset);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("发送二进制消息失败", ex);
            }
        }
    }
}
