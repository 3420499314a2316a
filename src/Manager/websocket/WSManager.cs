/*
 * Sends client requests over a WebSocket connection and routes each inbound message to a handler
 * registered under its command id. Most send methods first record an IMWaitReq under the request's
 * seq in dicReq. msgOn matches the reply by seq and passes that record to the handler. Inbound
 * frames are queued through doDeliver and doMsgDeliver, and two background loops started by the
 * constructor drain the queues. initConnect opens the link and starts a heartbeat thread that
 * detects a dead connection and reconnects. getMsgToken is the one blocking call, and wsClosed
 * reconnects or restarts the process depending on the close code.
 */
using VELLENO.DAL;
using VELLENO.Model;
using VELLENO.Properties;
using IPIProtocol;
using IPIProtocol.msg;
using IPIUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WebSocket4Net;

namespace VELLENO.Manager.websocket
{
    /**
     * 即时通讯管理器
     */
    public class WSManager : WSReceiveHandler
    {
        /// <summary>
        /// The single connection, built in the constructor with this manager as its receive
        /// handler. Every send method goes through it.
        /// </summary>
        private WSConnection conn;

        private CommonTxlManager txlmanager;

        /// <summary>
        /// Used to update the tray icon through BeginInvoke, to call closeSocket and openSocket,
        /// and as the owner of the duplicate-login message box.
        /// </summary>
        public MainForm formM;

        /// <summary>
        /// Text-message handlers keyed by command id as a decimal string, for example "316",
        /// because msgOn looks them up with cmd + "".
        /// </summary>
        private Dictionary<string, VELLENO.Manager.msgmanager.BaseMsgDeliver> dicMsgReceiver = new Dictionary<string, VELLENO.Manager.msgmanager.BaseMsgDeliver>();

        /// <summary>
        /// Binary-frame handlers keyed the same way. dataOn checks this table before its 33057
        /// branch, so a handler registered under "33057" would receive those frames instead of the
        /// heartbeat check.
        /// </summary>
        private Dictionary<string, VELLENO.Manager.msgmanager.BaseDataDeliver> dicDataReceiver = new Dictionary<string, VELLENO.Manager.msgmanager.BaseDataDeliver>();

        /// <summary>
        /// Pending requests keyed by seq as a string. msgOn removes an entry when the reply with
        /// the same seq arrives and passes it to the handler. Dictionary.Add throws if a seq is
        /// already pending. Senders and the worker thread both use it, so every access locks it.
        /// </summary>
        public Dictionary<string, IMWaitReq> dicReq = new Dictionary<string, IMWaitReq>();

        /// <summary>
        /// Outstanding heartbeat requests keyed by seq string. The entry is removed by whichever of
        /// dataOn or msgOn sees the matching reply first.
        /// </summary>
        private Dictionary<string, HeartBeatReq> dicReqheat = new Dictionary<string, HeartBeatReq>();

        /// <summary>
        /// Starts at 0. wsClosed sets it to 1 the first time it handles a 1008 close whose reason
        /// is 重复登录, so any later such close skips that branch.
        /// </summary>
        public int LoginStatus;

        /// <summary>
        /// These static values are shared by every WSManager instance. HeartBeat switches them
        /// between 30000/30000 and 5000/10000, and each pass reads them fresh.
        /// </summary>
        public static int heartbeatInterval = 30000;

        public static int heartbeatTimeout = 30000;

        /// <summary>
        /// Static flag read and written only by HeartBeat. It records that the previous pass found
        /// the link down.
        /// </summary>
        public static int LinkDownStatus = 0;

        public object lockobj = new object();

        /// <summary>
        /// Inbound binary frames go in dataQueue and parsed text messages in msgQueue. Each is
        /// drained by its own background thread. Both are plain Queue&lt;T&gt;, written by the
        /// receive side and read by the worker, so Enqueue and Dequeue lock the queue.
        /// </summary>
        private Queue<byte[]> dataQueue = new Queue<byte[]>();

        /// <summary>
        /// Items are read back as dynamic objects and must expose cmd, with either seq,
        /// msgReadedList or seqs to resolve the reply seq.
        /// </summary>
        private Queue<object> msgQueue = new Queue<object>();
        /// <summary>
        /// Token requests waiting for a reply, keyed by seq string. getMsgToken removes its own
        /// entry after the wait; msgOn only reads it.
        /// </summary>
        private Dictionary<string, GetMsgTokenReq> syncReqs = new Dictionary<string, GetMsgTokenReq>();

        /// <summary>
        /// The worker threads start before conn is assigned, but they only poll the empty queues
        /// until something is delivered.
        /// </summary>
        public WSManager(MainForm form, CommonTxlManager manager)
        {
            StartMsg();
            StartData();
            txlmanager = manager;
            formM = form;
            conn = new WSConnection(this, manager, formM);
        }

        public void adddicMsgReceiver(string key, VELLENO.Manager.msgmanager.BaseMsgDeliver deliver)
        {
            // Dictionary.Add throws ArgumentException if the key is already registered, so each
            // command id can have one handler only.
            dicMsgReceiver.Add(key, deliver);
        }

        public void adddicDataReceiver(string key, VELLENO.Manager.msgmanager.BaseDataDeliver deliver)
        {
            // Same rule as the text table. Duplicate keys throw.
            dicDataReceiver.Add(key, deliver);
        }

        public void initConnect()
        {
            // Each call starts another heartbeat loop thread, so this method is meant to be called
            // once per manager.
            conn.initConnect();
            Thread thread = new Thread(new ThreadStart(HeartBeat));
            thread.IsBackground = true;
            thread.Start();
        }

        private void HeartBeat()
        {
            // Each pass sleeps heartbeatInterval and then waits up to heartbeatTimeout for the
            // reply. With the connected values of 30000 and 30000, a dead link is noticed within
            // about 60 seconds. After a drop the values become 5000 and 10000, so a reconnect is
            // tried about every 15 seconds.
            while (true)
            {
                try
                {
                    // The interval is read at the start of each pass, so a value changed in the
                    // previous pass applies here.
                    Thread.Sleep(heartbeatInterval);
                }
                catch { }

                try
                {
                    HeartBeatReq req = new HeartBeatReq();
                    // The heartbeat uses command 289 and a fresh seq from Global.MakeSequence,
                    // which is the key a reply must carry to be matched.
                    req.cmd = 289;
                    req.seq = (int)Global.MakeSequence();
                    byte[] buffer = req.writeBody();
                    // Cleared before registration so that only a matched reply, through dataOn or
                    // msgOn, can make it true.
                    req.result = false;
                    // Registered before sending so a reply that arrives immediately can still find
                    // its entry.
                    lock (dicReqheat)
                    {
                        this.dicReqheat.Add(req.seq.ToString(), req);
                    }
                    // Sent as a binary frame. The reply may come back as binary (dataOn) or as
                    // text (msgOn), and both paths handle it.
                    conn.sendBinary(buffer, 0);
                    // The wait ends early only when a 33057 reply with this seq comes back. An
                    // unanswered entry stays in dicReqheat.
                    req.wait(heartbeatTimeout);
                    // When disconnected, or when the socket still looks open but no reply came
                    // (a half-open link), the loop shortens its intervals, greys the tray icon,
                    // calls closeSocket and sets LinkDownStatus to 1. It then reconnects and skips
                    // the restore branch.
                    if (conn.isConnect == false || req.result == false)
                    {
                        //心跳连接
                        heartbeatInterval = 5000;
                        heartbeatTimeout = 10000;
                        // HeartBeat runs on a background thread, so the tray icon change is posted
                        // to the form's UI thread instead of being set directly.
                        formM.BeginInvoke(new Action(() => formM.twinkleNotifyIcon1.notifyIcon1.Icon = Resources.grayOA));
                        formM.closeSocket();
                        LinkDownStatus = 1;
                        LogHelper.InfoLog("握手连接");
                        conn.reconnect();
                        continue;
                    }
                    else
                    {
                        // LinkDownStatus 1 means the last pass found the link down. The first
                        // connected pass after that restores the 30000 intervals, the normal icon
                        // and openSocket, once only.
                        if (LinkDownStatus == 1)
                        {
                            // Restores the connected values. For example, after a drop at
                            // 5000/10000, the first answered heartbeat switches the next pass back
                            // to 30000/30000.
                            heartbeatInterval = 30000;
                            heartbeatTimeout = 30000;
                            formM.BeginInvoke(new Action(() => formM.twinkleNotifyIcon1.notifyIcon1.Icon = Resources.logo16));
                            formM.openSocket();
                            LinkDownStatus = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in a pass is logged and the loop goes on to the next sleep, so
                    // the heartbeat thread never ends.
                    LogHelper.ErrorLog(ex.ToString() + "   方法名：Heart()");
                }
            }
        }

        public void send(Object obj)
        {
            // No dicReq entry is recorded, so any reply to this object reaches its handler with a
            // null wait request.
            conn.send(obj);
        }

        /*
         * 即时会话请求
         */
        public void sendFileTransmission(FileTransmissionReq req, string msgid)
        {
            IMWaitReq wreq = new IMWaitReq();
            // Keeps the file request and its details so the handler of the matching reply, keyed
            // by req.seq, receives them as wreq.
            wreq.filereq = req;
            wreq.msgid = msgid;
            wreq.conversationId = req.conversationId;
            wreq.Qcontacts = req.recipientIds;
            wreq.filelength = req.fileLength;
            wreq.filename = req.FileName;
            wreq.second = Convert.ToInt32(req.second);
            lock (dicReq)
            {
                // The entry is stored before conn.send so the reply cannot arrive ahead of it. A
                // reused seq throws here, and nothing is sent.
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendFileServerTransmissionReq(FileServerTransmissionReq req)
        {
            IMWaitReq wreq = new IMWaitReq();
            // sourceid is turned into a string with + "", so a null value becomes an empty string.
            wreq.filesourceid = req.sourceid + "";
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendMsg(IPIProtocol.MessageProtocol.ImMessageReq req, string[] Qcontacts, string FriendName, string DiscussGroupName, string WEBguid)
        {
            // Copies the text, recipients, display names and ids of the message into the wait
            // record, so the reply handler can act without the original request.
            IMWaitReq wreq = new IMWaitReq();
            wreq.content = req.content;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.DiscussGroupName = DiscussGroupName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = req.conversationIdNew;
            wreq.managerId = req.managerId + "";
            wreq.token = req.token;
            wreq.WEBguid = WEBguid;
            wreq.msgid = req.msgid;
            wreq.model = req.model;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendRadiate(SendRadiateReqcs req)
        {
            // sendRadiate, sendTempFile, sendReadStatus, sendLineStatus, sendReadStatusRsp and
            // sendGroupFull record nothing in dicReq. Replies to them are dispatched with wreq
            // null.
            conn.send(req);
        }

        public void sendTempFile(SmallVideoReq req)
        {
            conn.send(req);
        }

        public void sendReadStatus(MsgReadedReq req)
        {
            conn.send(req);
        }

        public void sendLineStatus(LineStatusReq req)
        {
            conn.send(req);
        }

        public void sendReadStatusRsp(MsgReadRsp rsp)
        {
            conn.send(rsp);
        }

        public void sendGroupCreateMsg(CreateGroupReq req, int[] groupMembers, string groupname, string managerId)
        {
            // Keeps the member ids, group name and manager id for the handler of the
            // group-creation reply.
            IMWaitReq wreq = new IMWaitReq();
            wreq.Groupmem = groupMembers;
            wreq.managerId = managerId;
            wreq.DiscussGroupName = groupname;
            wreq.token = req.token;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendStaticGroupChangeMsg(GroupInviteReq req)
        {
            IMWaitReq wreq = new IMWaitReq();
            // The invite's targetId is stored as the member list, together with the group name,
            // type and group id for the reply handler.
            wreq.Groupmem = req.targetId;
            wreq.DiscussGroupName = req.groupName;
            wreq.token = req.token;
            wreq.type = req.type;
            wreq.groupId = req.groupId;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendGroupChangeMsg(GroMsgChangeReq req, ChangeMsgGro list)
        {
            IMWaitReq wreq = new IMWaitReq();
            // Only the request itself is kept, so the reply handler reads everything it needs from
            // the request.
            wreq.groMsgChangeReq = req;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendGroupOnTemMsg(GropOnTem req)
        {
            IMWaitReq wreq = new IMWaitReq();
            wreq.grop = req;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendGroupFull(StaticGroupFullReq req)
        {
            conn.send(req);
        }

        public void sendMediaMsg(MediaImClientReq req, string ImageAddress, string[] Qcontacts, string FriendName, string DiscussGroupName, string WEBguid)
        {
            // The media request is sent as an object through conn.send. The sendData variants
            // instead send a prebuilt buffer and use req only for its seq and context.
            IMWaitReq wreq = new IMWaitReq();
            wreq.ImageAddress = ImageAddress;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.DiscussGroupName = DiscussGroupName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = "";
            wreq.WEBguid = WEBguid;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        public void sendDataPeoMsg(byte[] buffer, MediaImClientReq req, string ImageAddress, string[] Qcontacts, string FriendName)
        {
            IMWaitReq wreq = new IMWaitReq();
            wreq.ImageAddress = ImageAddress;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = "";
            wreq.msgid = req.msgid;
            wreq.model = (int)req.model;
            // type marks the kind of binary send for the reply handler. The values used in the
            // code are 1 here and in sendDataGroMsg, 2 in sendTempDataGroMsg, and 12 in both audio
            // variants.
            wreq.type = 1;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            // The frame on the wire is the caller's buffer. The reply is still matched by req.seq,
            // so the buffer must carry that same seq.
            conn.sendBinary(buffer, 0);
        }

        public void sendDataGroMsg(byte[] buffer, MediaImClientReq req, string ImageAddress, string[] Qcontacts, string FriendName, string DiscussGroupName, string WEBguid)
        {
            IMWaitReq wreq = new IMWaitReq();
            wreq.ImageAddress = ImageAddress;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.DiscussGroupName = DiscussGroupName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = "";
            wreq.WEBguid = WEBguid;
            wreq.msgid = req.msgid;
            wreq.model = (int)req.model;
            wreq.type = 1;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.sendBinary(buffer, 0);
        }

        public void sendTempDataGroMsg(byte[] buffer, MediaImClientReq req, string ImageAddress, string[] Qcontacts, string FriendName, string DiscussGroupName, string WEBguid)
        {
            IMWaitReq wreq = new IMWaitReq();
            wreq.ImageAddress = ImageAddress;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.DiscussGroupName = DiscussGroupName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = "";
            wreq.WEBguid = WEBguid;
            wreq.msgid = req.msgid;
            wreq.model = (int)req.model;
            // This method is the same as sendDataGroMsg except that type is 2.
            wreq.type = 2;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.sendBinary(buffer, 0);
        }


        public void sendDataStaticMsg(byte[] buffer, SendStaticGroupMsgReq sendMsg)
        {
            IMWaitReq wreq = new IMWaitReq();
            // All context comes from the first item in sendMsg.list. An empty list throws here,
            // before anything is recorded or sent.
            wreq.conversationId = (sendMsg.groupId).ToString();
            wreq.type = (int)sendMsg.list[0].type;
            wreq.managerId = sendMsg.list[0].senderId.ToString();
            wreq.sendTime = sendMsg.list[0].sendTime;
            wreq.imgType = sendMsg.list[0].imgType;
            wreq.second = sendMsg.list[0].second;
            wreq.Bcontent = sendMsg.list[0].content;
            wreq.msgid = sendMsg.list[0].msgid;
            wreq.model = (int)sendMsg.list[0].model;
            lock (dicReq)
            {
                // The key is the first item's seq, not a seq on the outer request, so the reply
                // must echo list[0].seq.
                this.dicReq.Add(sendMsg.list[0].seq.ToString(), wreq);
            }
            conn.sendBinary(buffer, 0);  //包含文件上传和文字发送（返回图片地址）
        }

        public void sendGroupItemChangeMsg(TempGroupChangeReq req, TempGroupChangeItem groupitem, string type)
        {
            IMWaitReq wreq = new IMWaitReq();
            // ADtype keeps the caller's type string alongside the request for the reply handler.
            // The groupitem argument is not stored.
            wreq.tempGroupChangeReq = req;
            wreq.ADtype = type;
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.send(req);
        }

        /// <summary>
        /// 获取token
        /// </summary>
        /// <returns></returns>
        public string getMsgToken()
        {
            // This call blocks the caller for up to 15000 ms. The reply is delivered by the
            // msgLoop thread, so calling it from that thread would always wait out the timeout.
            // Any failure or timeout returns an empty string.
            try
            {
                GetMsgTokenReq req = new GetMsgTokenReq();
                req.mobile = TxlConstants.Mobile;
                req.cmd = 605;
                req.seq = (Int32)Global.MakeSequence();
                req.entId = TxlConstants.EntId;
                lock (syncReqs)
                {
                    // Registered before sending so msgOn can match a fast reply.
                    this.syncReqs.Add(req.seq.ToString(), req);
                }
                conn.send(req);
                // Returns early when msgOn calls notify after setResponse. Otherwise it returns
                // after 15000 ms with no response set.
                req.wait(15000);
                // The entry is removed whether or not a reply came, so a reply arriving after the
                // timeout finds no match and only reaches the command handler.
                lock (syncReqs)
                {
                    if (this.syncReqs.ContainsKey(req.seq.ToString()))
                    {
                        this.syncReqs.Remove(req.seq.ToString());
                    }
                }
                GetMsgTokenRsp rsp = req.getResponse();
                if (rsp == null)
                {
                    LogHelper.ErrorLog("请求未得到有效的响应：command_id:" + 605 + "sequence:" + req.seq);
                    return "";
                }
                return rsp.token;
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void doDeliver(byte[] data)
        {
            lock (dataQueue)
            {
                // Only enqueues and returns. Parsing and dispatch happen later on the dataLoop
                // thread.
                dataQueue.Enqueue(data);
            }
        }
        public void doMsgDeliver(object obj)
        {
            lock (msgQueue)
            {
                msgQueue.Enqueue(obj);
            }
        }


        /*
         * 接收到消息时，通知对应的消息处理模块处理
         */
        public void StartData()//启动数据推送
        {
            // Background threads, so these loops do not keep the process alive after the forms
            // close.
            Thread thread = new Thread(new ThreadStart(dataLoop));
            thread.IsBackground = true;
            thread.Start();
        }

        public void StartMsg()//启动数据推送
        {
            Thread thread = new Thread(new ThreadStart(msgLoop));
            thread.IsBackground = true;
            thread.Start();
        }

        private void dataLoop()
        {
            // When the queue is empty the loop sleeps 500 ms, so a frame can wait up to about half
            // a second before it is handled.
            while (true)
            {
                if (dataQueue.Count > 0)//数据推送
                {
                    try
                    {
                        dataOn();
                    }
                    catch (Exception e)
                    {
                        LogHelper.ErrorLog("消息接收处理失败", e);
                    }
                }
                else
                {
                    Thread.Sleep(500);
                    continue;
                }
            }
        }

        private void msgLoop()
        {
            while (true)
            {
                if (msgQueue.Count > 0)//数据推送
                {
                    try
                    {
                        msgOn();
                    }
                    catch (Exception e)
                    {
                        LogHelper.ErrorLog("消息接收处理失败", e);
                    }
                }
                else
                {
                    Thread.Sleep(500);
                    continue;
                }
            }
        }

        /// <summary>
        /// 文件传输
        /// </summary>
        public void dataOn()//文件数据推送
        {
            // Drains the queue until it is empty. Each frame is handled inside its own try, so one
            // bad frame is logged and the rest are still processed.
            while (dataQueue.Count > 0)
            {
                try
                {
                    Byte[] data;
                    lock (dataQueue)
                    {
                        data = dataQueue.Dequeue();
                    }
                    // Null or zero-length frames are skipped without logging.
                    if (data != null && data.Length > 0)
                    {
                        OffSet offset = new OffSet(0);
                        // A frame begins with an integer command id at offset 0. The same OffSet
                        // object is then passed to getLong2 to read the seq that follows.
                        var cmd = (int)NetBits.getInt(data, offset);
                        LogHelper.InfoLog("接受服务端二进制消息：" + cmd);
                        if (dicDataReceiver.ContainsKey(cmd + ""))
                        {
                            VELLENO.Manager.msgmanager.BaseDataDeliver deliver = dicDataReceiver[cmd + ""];
                            deliver.doDeliver(data);
                        }
                        else if (cmd == 33057)
                        {//回应
                            // The seq is read as a long and turned into a string, so it matches
                            // keys made from the int seq. For example, 1234 gives "1234" either
                            // way.
                            string seq = NetBits.getLong2(data, offset) + "";
                            lock (dicReqheat)
                            {
                                if (dicReqheat.ContainsKey(seq) && dicReqheat[seq] != null)
                                {
                                    HeartBeatReq req = dicReqheat[seq];
                                    dicReqheat.Remove(seq);
                                    req.result = true;
                                    req.notify();
                                }
                            }
                        }
                        else
                        {
                            // Frames with no handler and no heartbeat match are logged and
                            // dropped.
                            LogHelper.ErrorLog("收到无法处理的Data请求，commandId：" + cmd);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog(ex.ToString() + "   方法名：websocket_DataReceived");
                }
            }
        }


        /// <summary>
        /// 消息传输
        /// </summary>
        public void msgOn()//消息传输
        {
            // Each item is handled in its own try, so an exception drops only that message and the
            // loop goes on.
            while (msgQueue.Count > 0)
            {
                try
                {
                    dynamic json;
                    lock (msgQueue)
                    {
                        json = msgQueue.Dequeue();
                    }
                    // cmd is read through dynamic binding. A message without it throws, and the
                    // message is logged and dropped.
                    int cmd = (int)json.cmd;
                    IMWaitReq wreq = null;
                    string jsonData = "";
                    string replySeq = "";
                    if (cmd == 33057)
                    {//回应
                        string seq = json.seq.ToString();
                        lock (dicReqheat)
                        {
                            if (dicReqheat.ContainsKey(seq) && dicReqheat[seq] != null)
                            {
                                HeartBeatReq req = dicReqheat[seq];
                                dicReqheat.Remove(seq);
                                req.result = true;
                                req.notify();
                            }
                        }
                    }
                    else
                    {
                        // 唯一tag
                        replySeq = "";
                        LogHelper.InfoLog("接受服务端文本消息命令字：" + cmd);
                        // The reply seq comes from seq when present. For cmd 316 it comes from the
                        // first msgReadedList entry, and otherwise from the first element of seqs.
                        // For example, {"cmd":316,"msgReadedList":[{"seq":42}]} gives "42". A
                        // missing or empty seqs array throws, and the message is dropped.
                        if (json.seq == null)
                        {
                            if (json.cmd == 316)
                            {
                                replySeq = json.msgReadedList[0].seq.ToString();
                            }
                            else
                            {
                                JArray jArray = JArray.Parse(json["seqs"].ToString());
                                if (jArray != null)
                                {
                                    replySeq = jArray[0].ToString();
                                }
                            }
                        }
                        else
                        {
                            replySeq = json.seq.ToString();
                        }
                        lock (dicReq)
                        {
                            // On a match the waiter is notified and the entry removed, and wreq is
                            // passed to the handler below. Without a match wreq stays null.
                            if (dicReq.ContainsKey(replySeq))
                            {
                                //解决服务器收到了返回消息，代理消息重传出现问题
                                wreq = dicReq[replySeq];
                                wreq.notify();
                                dicReq.Remove(replySeq);
                            }
                        }
                        lock (syncReqs)
                        {
                            if (syncReqs.ContainsKey(replySeq))
                            {
                                GetMsgTokenReq greq = this.syncReqs[replySeq];
                                // The dynamic message is turned back into JSON text and
                                // deserialized as GetMsgTokenRsp, then handed to the waiting
                                // getMsgToken call before it is woken.
                                jsonData = JsonConvert.SerializeObject(json);
                                JavaScriptSerializer serializer = new JavaScriptSerializer();
                                GetMsgTokenRsp rsp = serializer.Deserialize<GetMsgTokenRsp>(jsonData);
                                greq.setResponse(rsp);
                                greq.notify();
                            }
                        }
                        // Dispatch happens whether or not the seq matched a waiting request, so
                        // handlers must accept a null wreq.
                        if (dicMsgReceiver.ContainsKey(cmd + ""))//通知
                        {
                            VELLENO.Manager.msgmanager.BaseMsgDeliver deliver = dicMsgReceiver[cmd + ""];
                            deliver.doDeliver(json, wreq);
                        }
                        else
                        {
                            LogHelper.ErrorLog("收到无法处理的MSG请求，commandId：" + cmd + "，seq：" + replySeq);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("消息服务器Data接收失败：" + ex.ToString(), ex);
                }
            }
        }

        /// <summary>
        /// Code 1002 starts conn.reconnectWS on a background thread. A 1008 close with reason 重复登录
        /// is acted on only while LoginStatus is 0.
        /// </summary>
        public void wsClosed(object sender, EventArgs e)
        {
            try
            {
                ClosedEventArgs closed = e as ClosedEventArgs;
                if (closed != null)
                {
                    LogHelper.ErrorLog("收到服务器断开连接请求：" + closed.Code);
                }
                // When ClosedEventArgs is missing, closed is null and reading Code throws. The
                // empty catch then swallows it.
                if (closed.Code == 1002)
                {//服务端重启重连
                    Thread thread = new Thread(new ThreadStart(conn.reconnectWS));
                    thread.IsBackground = true;
                    thread.Start();
                }
                if (closed.Reason == "重复登录")
                {
                    if (closed.Code == 1008)
                    {
                        if (LoginStatus == 0)
                        {
                            // Both flags are set before the blocking MessageBox so a second
                            // duplicate-login close skips this branch while the box is open.
                            conn.status = 1;
                            LoginStatus = 1;
                            MessageBox.Show(formM, "您的帐号在别处登录,如非本人操作请联系管理员!");
                            LoginInfo logininfo = new LoginInfo();
                            // Writes IsAutoLogin "0" for the current mobile and contact through
                            // LoginDAL.UpdateRememberByMobile before the process ends.
                            logininfo.Mobile = TxlConstants.Mobile;
                            logininfo.BelongContact = TxlConstants.ContactId;
                            logininfo.IsAutoLogin = "0";
                            LoginDAL.UpdateRememberByMobile(logininfo);
                            Application.Exit(); //程序退出 

                            // Starts a new copy of the running executable, then kills the current
                            // process rather than waiting for Application.Exit to finish.
                            Process.Start(Assembly.GetExecutingAssembly().Location);
                            Process current = Process.GetCurrentProcess();
                            if (current != null)
                            {
                                current.Kill();
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 建立连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void wsOpened(object sender, EventArgs e)
        {
            // Opening only logs. The heartbeat loop is what restores the icon and openSocket after
            // a reconnect.
            LogHelper.InfoLog("建立到消息服务器连接.....");
        }

        public void sendDataPeoMsgAudio(byte[] buffer, MediaImClientReq req, string ImageAddress, string[] Qcontacts, string FriendName)
        {
            // Same as sendDataPeoMsg, but with type 12 and the clip length in second, converted
            // with Convert.ToInt32.
            IMWaitReq wreq = new IMWaitReq();
            wreq.ImageAddress = ImageAddress;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = "";
            wreq.msgid = req.msgid;
            wreq.model = (int)req.model;
            wreq.type = 12;
            wreq.second = Convert.ToInt32(req.second);
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.sendBinary(buffer, 0);
        }

        public void sendDataGroMsgAudio(byte[] buffer, MediaImClientReq req, string ImageAddress, string[] Qcontacts, string FriendName, string DiscussGroupName, string WEBguid)
        {
            // Group audio version: type 12 plus second, with the group name and WEBguid kept as in
            // sendDataGroMsg.
            IMWaitReq wreq = new IMWaitReq();
            wreq.ImageAddress = ImageAddress;
            wreq.Qcontacts = Qcontacts;
            wreq.FriendName = FriendName;
            wreq.DiscussGroupName = DiscussGroupName;
            wreq.conversationId = req.conversationId;
            wreq.conversationIdNew = "";
            wreq.WEBguid = WEBguid;
            wreq.msgid = req.msgid;
            wreq.model = (int)req.model;
            wreq.type = 12;
            wreq.second = Convert.ToInt32(req.second);
            lock (dicReq)
            {
                this.dicReq.Add(req.seq.ToString(), wreq);
            }
            conn.sendBinary(buffer, 0);
        }
    }
}
