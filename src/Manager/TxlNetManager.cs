/*
 * Runs the client side of a request/response protocol over one shared SyncClient connection. Each
 * login method opens a fresh connection, sends a login or lookup request, copies the reply into
 * TxlConstants and keeps the credentials so autologin can repeat them. Every outgoing message gets
 * a new sequence number. Synchronous callers park their MessageInfo in syncReqs and block on wait
 * until the reply with that sequence arrives, while asynchronous callers leave a one-shot handler
 * in asyncHandlers. doDeliver queues incoming raw frames, and a background thread started by the
 * constructor decodes them and routes each one to the waiting request, the one-shot handler or a
 * per-command default handler, in that order. A login method or Code must run before the send
 * methods, because they dereference con.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using IPIProtocol;
using VELLENO.Manager.Net;
using System.Windows.Forms;


namespace VELLENO.Manager
{
    /// <summary>
    /// 中间层的消息通信类
    /// </summary>
    public class TxlNetManager : DecodeHandler
    {
        /// <summary>
        /// This is the shared instance returned by getInstance and getInstanceUnlocked. Every
        /// construction starts its own receive thread.
        /// </summary>
        private static TxlNetManager instance = null;

        /// <summary>
        /// Holds raw frames handed over by doDeliver until the receive thread drains them. Every
        /// Enqueue and Dequeue takes this queue's own lock.
        /// </summary>
        private Queue<byte[]> dataQueue = new Queue<byte[]>();

        /// <summary>
        /// Guards creation of the singleton. It also serialises the login methods and autologin, so
        /// only one of them rebuilds or reconnects con at a time.
        /// </summary>
        private static object thislock = new object();

        /// <summary>
        /// Holds the current connection. It is null until a login method, Code or sendSyncTo
        /// creates it, and each of them replaces it outright.
        /// </summary>
        private SyncClient con;

        /// <summary>
        /// Holds pending synchronous requests, keyed by their sequence number as a decimal string.
        /// An entry is added just before sending and removed once the wait ends, whether or not a
        /// reply came.
        /// </summary>
        private Dictionary<string, MessageInfo> syncReqs = new Dictionary<string, MessageInfo>();

        /// <summary>
        /// Holds one-shot callbacks keyed by sequence string. DealDeliverMsg removes an entry when
        /// it delivers to it.
        /// </summary>
        private Dictionary<string, DeliverHandler> asyncHandlers = new Dictionary<string, DeliverHandler>();

        /// <summary>
        /// Holds standing callbacks keyed by command id string. They serve frames that match
        /// neither a pending sync request nor a one-shot handler.
        /// </summary>
        private Dictionary<string, DeliverHandler> defHandlers = new Dictionary<string, DeliverHandler>();

        //单例模式：
        public static TxlNetManager getInstance()
        {
            // Creation happens under thislock, so concurrent first callers of this method all get
            // the same instance.
            lock (thislock)
            {
                if (instance == null)
                {
                    instance = new TxlNetManager();
                }
            }
            return instance;
        }

        /// <summary>
        /// Creates the instance lazily, the same way getInstance does, but without taking thislock.
        /// </summary>
        public static TxlNetManager getInstanceUnlocked()
        {
            if (instance == null)
            {
                instance = new TxlNetManager();
            }
            return instance;
        }
        /// <summary>
        /// 注意：调用该方法之前，请确保ME已经登陆到服务器
        /// </summary>
        public TxlNetManager()
        {
            // Starts the background receive loop at once, so frames are processed as soon as a
            // connection delivers them.
            Start();
        }

        /// <summary>
        /// The login methods fill these, and autologin reuses username and userpwd to log in again
        /// on the same connection.
        /// </summary>
        private String username
        {
            get;
            set;
        }
        private String userpwd
        {
            get;
            set;
        }
        private String serverip
        {
            get;
            set;
        }
        private int serverport
        {
            get;
            set;
        }

        public int ismd5
        {
            get;
            set;
        }

        /// <summary>
        /// Replaces any existing connection with a new one to host and port, but sends no login.
        /// The connect result is not returned to the caller, and any exception is only logged.
        /// </summary>
        public void Code(string host, int port)
        {
            try
            { 
                if (con != null)
                {
                    if (con.IsConnect)
                    {
                        con.Close();
                    }
                    con = null;

                }
                con = new SyncClient(host, port, this);

                if (!con.IsConnect)
                {
                    con.ConnectionTo();
                }
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog("Code:", e);
            }

           
        }

         /// <summary>
         /// Logs in with a password. It returns -1 when the connection cannot be opened, and -2
         /// when no reply arrives within 30 s or any exception is thrown. Otherwise it returns the
         /// server's header status, which callers compare against LoginEnum values.
         /// </summary>
         public int login(string host, int port, string name, string pwd)
        {
            int ret = -1;
            try
            {
                Boolean res = true;

                // These are stored before connecting, so autologin can later repeat this login
                // with the same values.
                serverip = host;
                serverport = port;
                username = name;
                userpwd = pwd;

                lock (thislock)
                {

                    // Any previous connection is closed and dropped, so the login always runs on a
                    // fresh client.
                    if (con != null)
                    {
                        if (con.IsConnect)
                        {
                            con.Close();
                        }
                        con = null;

                    }
                    con = new SyncClient(host, port, this);

                    if (!con.IsConnect)
                    {
                        res = con.ConnectionTo();
                    }
                    if (!res)
                    {
                        return ret;
                    }
                    LoginManager login = new LoginManager();

                    // The request takes the previous ContactId and the current EntId from
                    // TxlConstants, so values set by an earlier login or by EntIdManager carry
                    // over.
                    IPIProtocol.LoginReq req = login.GetLoginInfo(username, userpwd, TxlConstants.ContactId);
                    req.entId = TxlConstants.EntId;
                    req.type = "0";
                    // Command 113 is the same login command that loginCode and autologin send.
                    IPIProtocol.MessageHeader header = new IPIProtocol.MessageHeader(113);
                    header.zip = 0;
                    uint sequence_id = 0;

                    // The reply is matched to this request by its sequence number, so the number
                    // must be on the header before the message is registered and sent.
                    sequence_id = Global.MakeSequence();
                    string seqStr = sequence_id.ToString();
                    header.Sequence_Id = sequence_id;

                    IPIProtocol.MessageInfo request = new MessageInfo(header, req);

                    // The entry is registered before SendTo because the receive thread may decode
                    // the reply before SendTo returns. Without the entry, that reply would fall
                    // through to the handler lookup.
                    lock (syncReqs) syncReqs.Add(seqStr, request);

                    con.SendTo(request);
                    // Blocks for up to 30000 ms, until DealDeliverMsg stores the reply and calls
                    // notify.
                    request.wait(30000);
                    // The entry is removed whether or not a reply arrived, so a late reply finds
                    // no entry and goes to the handler lookup instead.
                    lock (syncReqs) syncReqs.Remove(seqStr);
                    IPIProtocol.MessageInfo reply = request.getResponse();
                    if (reply == null)
                    {
                        LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + request.Header.Command_Id.ToString() + "sequence:" + seqStr);
                        ret = -2;
                    }
                    else
                    {
                        IPIProtocol.LoginRsp rsp;
                        IPIProtocol.LoginEnum loginSta = (LoginEnum)reply.Header.status;
                        ret = reply.Header.status;
                        // Three statuses count as logged in. Any other status is still returned to
                        // the caller and is only logged here.
                        if (loginSta.Equals(IPIProtocol.LoginEnum.SUCCESS) || loginSta.Equals(IPIProtocol.LoginEnum.CHANGE_INFO_REQ) || loginSta.Equals(IPIProtocol.LoginEnum.FIRST_LOGIN))
                        {
                     
                            // On those statuses the body is cast to LoginRsp, and its counts,
                            // token and ids replace the session values.
                            rsp = reply.Mbody as LoginRsp;

                            TxlConstants.DepartmentCount = rsp.EntDeptCount;
                            TxlConstants.ContactCount = rsp.EntCount;
                            TxlConstants.LoginToken = rsp.Token;
                            TxlConstants.ContactId = rsp.ContactId;
                            TxlConstants.EntId = rsp.EntId_i;
                            // Mobile is set to the name the caller logged in with, not to a value
                            // from the response.
                            TxlConstants.Mobile = username;

                        }
                        else
                        {
                            LogHelper.ErrorLog("用户登录失败" + reply.Header.status);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a body that is not a LoginRsp, is reported as -2, the
                // same as a timeout.
                ret = -2;
            }
            return ret;
        }

        /// <summary>
        /// Logs in with one data string instead of a name and password. Unlike login it has no
        /// outer exception handler, and it waits up to 150000 ms for the reply.
        /// </summary>
        public int loginTwoCode(string host, int port ,string data)
        {
            int ret = -1;
            Boolean res = true;

            serverip = host;
            serverport = port;

            lock (thislock)
            {

                if (con != null)
                {
                    if (con.IsConnect)
                    {
                        con.Close();
                    }
                    con = null;

                }
                con = new SyncClient(host, port, this);

                if (!con.IsConnect)
                {
                    res = con.ConnectionTo();
                }
                if (!res)
                {
                    return ret;
                }
                LoginManager login = new LoginManager();

                // The request is built from data alone; no ids from TxlConstants are added to it.
                IPIProtocol.txl.LoginTwoCodeReq req = login.GetTwoCodeLoginInfo( data);
               
                IPIProtocol.MessageHeader header = new IPIProtocol.MessageHeader(115);
                header.zip = 0;
                uint sequence_id = 0;

                sequence_id = Global.MakeSequence();
                string seqStr = sequence_id.ToString();
                header.Sequence_Id = sequence_id;

                IPIProtocol.MessageInfo request = new MessageInfo(header, req);

                lock (syncReqs) syncReqs.Add(seqStr, request);

                con.SendTo(request);
                request.wait(150000);
                lock (syncReqs) syncReqs.Remove(seqStr);
                IPIProtocol.MessageInfo reply = request.getResponse();
                // syncReqs is read after this request's own entry was removed, so a non-empty
                // count means another synchronous request is still waiting. In that case a missing
                // reply gives -100 instead of -2.
                if (reply == null&& syncReqs.Keys .Count <=0)
                {
                    LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + request.Header.Command_Id.ToString() + "sequence:" + seqStr);
                    ret = -2;
                }
                else if (syncReqs.Keys.Count > 0 && reply == null)
                {
                    ret = -100; 
                }
                else
                {
                    // This placeholder is replaced by the cast body when the status is a success.
                    IPIProtocol.txl.LoginTwoCodeRsp rsp = new IPIProtocol.txl.LoginTwoCodeRsp();
                    IPIProtocol.LoginEnum loginSta = (LoginEnum)reply.Header.status;
                    ret = reply.Header.status;
                    if (loginSta.Equals(IPIProtocol.LoginEnum.SUCCESS) || loginSta.Equals(IPIProtocol.LoginEnum.CHANGE_INFO_REQ) || loginSta.Equals(IPIProtocol.LoginEnum.FIRST_LOGIN))
                    {
                        try
                        {
                            rsp = reply.Mbody as IPIProtocol.txl.LoginTwoCodeRsp;

                            TxlConstants.DepartmentCount = rsp.EntDeptCount;
                            TxlConstants.ContactCount = rsp.EntCount;
                            TxlConstants.LoginToken = rsp.Token;
                            TxlConstants.ContactId = rsp.ContactId;
                            TxlConstants.EntId = rsp.EntId_i;
                            // Mobile and password come from the response and are also copied into
                            // username and userpwd. A later autologin therefore uses these
                            // credentials.
                            TxlConstants.Mobile = rsp.Mobile;
                            TxlConstants.MD5PassWord = rsp.PassWord;
                            userpwd = TxlConstants.MD5PassWord;
                            username = TxlConstants.Mobile;
                        }
                        catch
                        {
                            // Returns -2 if the body is not a LoginTwoCodeRsp or copying fails.
                            // Fields assigned before the failure keep their new values.
                            return -2;            
                        }
                       
                    }
                    else
                    {
                        LogHelper.ErrorLog("用户登录失败" + reply.Header.status);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Looks up the enterprise for a mobile number and password with command 310. With more
        /// than one enterprise it shows a chooser on form's UI thread and blocks until a choice is
        /// reported; with one it stores that enterprise directly. It returns -1 on connect failure,
        /// -2 on timeout, else the header status.
        /// </summary>
        public int EntIdManager(string host, int port, string mobile, string passWord,string type ,Login form,bool rb)
        {
            int ret = -1;
            Boolean res = true;
            lock (thislock)
            {

                if (con != null)
                {
                    if (con.IsConnect)
                    {
                        con.Close();
                    }
                    con = null;

                }
                con = new SyncClient(host, port, this);

                if (!con.IsConnect)
                {
                    res = con.ConnectionTo();
                }
                if (!res)
                {
                    return ret;
                }

                // The password is sent as its MD5 hash, computed over its Encoding.Default bytes
                // and turned into text by byteToHexpwd. The caller's plaintext never goes into the
                // request.
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] pwdnew = md5.ComputeHash(Encoding.Default.GetBytes(passWord));
                passWord = IPIUtility.NetBits.byteToHexpwd(pwdnew);

             
                IPIProtocol.MessageHeader header = new IPIProtocol.MessageHeader(310);
                header.zip = 0;
                uint sequence_id = 0;

                sequence_id = Global.MakeSequence();
                string seqStr = sequence_id.ToString();
                header.Sequence_Id = sequence_id;


                IPIProtocol.txl.GetDeptIdReq req = new IPIProtocol.txl.GetDeptIdReq();
                req.mobile = mobile;
                req.password = passWord;
                req.type = type;
                IPIProtocol.MessageInfo request = new MessageInfo(header, req);

                lock (syncReqs) syncReqs.Add(seqStr, request);

                con.SendTo(request);
                request.wait(30000);
                lock (syncReqs) syncReqs.Remove(seqStr);
                IPIProtocol.MessageInfo reply = request.getResponse();
                if (reply == null)
                {
                    LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + request.Header.Command_Id.ToString() + "sequence:" + seqStr);
                    ret = -2;
                }
                else
                {
                    IPIProtocol.txl.GetDeptIdRsp rsp = new IPIProtocol.txl.GetDeptIdRsp();
                    IPIProtocol.LoginEnum loginSta = (LoginEnum)reply.Header.status;
                    ret = reply.Header.status;
                    // Only SUCCESS and CHANGE_INFO_REQ are accepted here. FIRST_LOGIN is not,
                    // unlike in the login methods.
                    if (loginSta.Equals(IPIProtocol.LoginEnum.SUCCESS) || loginSta.Equals(IPIProtocol.LoginEnum.CHANGE_INFO_REQ))
                    {
                        rsp = reply.Mbody as IPIProtocol.txl.GetDeptIdRsp;
                        if (rsp.entInfoList.Count > 1)
                        {
                            // TopMost is cleared so the chooser dialog can appear above the login
                            // form.
                            form.TopMost = false;
                            VELLENO.Forms.ChoseEntForm entForm = new VELLENO.Forms.ChoseEntForm();
                            entForm.rsp = rsp;
                            entForm.form = form;
                            // The dialog is shown through BeginInvoke, so it runs on the form's UI
                            // thread while this thread waits below.
                            form.BeginInvoke(new EventHandler(delegate
                            {
                                entForm.ShowDialog();
                            }));
                            // Polls once a second until the chooser changes showSta from 0. The
                            // method does not return until then, and thislock stays held the whole
                            // time.
                            while (entForm.showSta == 0)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            form.BeginInvoke(new EventHandler(delegate
                            {
                                entForm.Opacity = 1;
                            }));
                        }
                        else { 
                            // With a single enterprise, the first entry supplies EntId, the names,
                            // and the user name kept for later logins.
                            TxlConstants.EntId = rsp.entInfoList[0].entId;
                            // An empty short name falls back to the full name, so EntShortName has
                            // text whenever entName does.
                            if (string.IsNullOrEmpty(rsp.entInfoList[0].shortName))
                            {
                                TxlConstants.EntShortName = rsp.entInfoList[0].entName;
                            }
                            else
                            {
                                TxlConstants.EntShortName = rsp.entInfoList[0].shortName;
                            }
                            TxlConstants.UserName = rsp.entInfoList[0].userName;
                            TxlConstants.EntName = rsp.entInfoList[0].entName;
                        }

                    }
                    else
                    {
                        LogHelper.ErrorLog("企业ID获取失败" + reply.Header.status);
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// 手机联系人登录
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="pwd"></param>
        /// <returns>-1表明登陆失败，不为-1表明登陆成功，返回值可用于联系人同步</returns>
        /// 
        public int loginCode(string host, int port, string name, string pwd)
        {
            // Logs in with a verification code. The flow and return values match login: -1 on
            // connect failure, -2 on timeout, otherwise the status. The request comes from
            // GetCodeLoginInfo with type "1", and there is no exception handler.
            int ret = -1;
            Boolean res = true;

            serverip = host;
            serverport = port;
            username = name;
            userpwd = pwd;

            lock (thislock)
            {

                if (con != null)
                {
                    if (con.IsConnect)
                    {
                        con.Close();
                    }
                    con = null;

                }
                con = new SyncClient(host, port, this);

                if (!con.IsConnect)
                {
                    res = con.ConnectionTo();
                }
                if (!res)
                {
                    return ret;
                }
                LoginManager login = new LoginManager();

                // The previous ContactId goes into the request and EntId is added next, as in
                // login.
                IPIProtocol.LoginReq req = login.GetCodeLoginInfo(username, userpwd, TxlConstants.ContactId);
                req.type = "1";
                req.entId = TxlConstants.EntId;

                IPIProtocol.MessageHeader header = new IPIProtocol.MessageHeader(113);
                header.zip = 0;
                uint sequence_id = 0;

                sequence_id = Global.MakeSequence();
                string seqStr = sequence_id.ToString();
                header.Sequence_Id = sequence_id;

                IPIProtocol.MessageInfo request = new MessageInfo(header, req);

                lock (syncReqs) syncReqs.Add(seqStr, request);
                
                con.SendTo(request);
                request.wait(30000);
                lock (syncReqs) syncReqs.Remove(seqStr);
                IPIProtocol.MessageInfo reply = request.getResponse();
                if (reply == null)
                {
                    LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + request.Header.Command_Id.ToString() + "sequence:" + seqStr);
                    ret = -2;
                }
                else
                {
                    IPIProtocol.LoginRsp rsp;
                    IPIProtocol.LoginEnum loginSta = (LoginEnum)reply.Header.status;
                    ret = reply.Header.status;
                    if (loginSta.Equals(IPIProtocol.LoginEnum.SUCCESS) || loginSta.Equals(IPIProtocol.LoginEnum.CHANGE_INFO_REQ) || loginSta.Equals(IPIProtocol.LoginEnum.FIRST_LOGIN))
                    {

                        rsp = reply.Mbody as LoginRsp;

                        TxlConstants.DepartmentCount = rsp.EntDeptCount;
                        TxlConstants.ContactCount = rsp.EntCount;
                        TxlConstants.LoginToken = rsp.Token;
                        TxlConstants.ContactId = rsp.ContactId;
                        TxlConstants.EntId = rsp.EntId_i;
                        TxlConstants.Mobile = username;
                        // The password returned by the server replaces userpwd. autologin sends a
                        // type 0 request through GetLoginInfo, so it logs in with this password
                        // rather than the code entered here.
                        TxlConstants.MD5PassWord = rsp.PassWord;

                        userpwd = TxlConstants.MD5PassWord;
                    }
                    else
                    {
                        LogHelper.ErrorLog("用户登录失败" + reply.Header.status);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Logs in again on the existing con. It returns true at once if the connection is already
        /// up. It returns false if reconnecting fails, no reply comes within 30 s, or the status is
        /// not one of the three success values. It returns true after a successful reply has
        /// updated the session values.
        /// </summary>
        private bool autologin()
        {
            LogHelper.InfoLog("开始自动登录....");
            lock (thislock)
            {
                Boolean res = true;
                // Reconnects through the existing client object, so the endpoint is whichever one
                // con was last created with.
                if (!con.IsConnect)
                {
                    LogHelper.InfoLog("无有效连接，重连....");

                    res = con.ConnectionTo();
                }
                else
                {
                    LogHelper.InfoLog("连接恢复，退出重登录....");
                    return true;
                }
                if (!res)
                {
                    LogHelper.InfoLog("连接重建失败，退出重登录....");
                    return false;
                }
                LoginManager login = new LoginManager();

                // Repeats a type 0 password login with the stored username and userpwd.
                IPIProtocol.LoginReq req = login.GetLoginInfo(username, userpwd, TxlConstants.ContactId);
                req.entId = TxlConstants.EntId;
                req.type = "0";
                IPIProtocol.MessageHeader header = new IPIProtocol.MessageHeader(113);
                header.zip = 0;
                uint sequence_id = 0;

                sequence_id = Global.MakeSequence();
                string seqStr = sequence_id.ToString();
                header.Sequence_Id = sequence_id;

                LogHelper.InfoLog("发送登录请求....");
                IPIProtocol.MessageInfo request = new MessageInfo(header, req);

                lock (syncReqs) syncReqs.Add(seqStr, request);

                con.SendTo(request);
                request.wait(30000);
                lock (syncReqs) syncReqs.Remove(seqStr);
                IPIProtocol.MessageInfo reply = request.getResponse();
                if (reply == null)
                {
                    LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + request.Header.Command_Id.ToString() + "sequence:" + seqStr);
                }
                else
                {
                    LogHelper.InfoLog("自动登录完成....");
                    IPIProtocol.LoginRsp rsp;
                    IPIProtocol.LoginEnum loginSta = (LoginEnum)reply.Header.status;
                    if (loginSta.Equals(IPIProtocol.LoginEnum.SUCCESS) || loginSta.Equals(IPIProtocol.LoginEnum.CHANGE_INFO_REQ) || loginSta.Equals(IPIProtocol.LoginEnum.FIRST_LOGIN))
                    {
                        LogHelper.InfoLog("自动登录成功....");
                        rsp = reply.Mbody as LoginRsp;

                        TxlConstants.DepartmentCount = rsp.EntDeptCount;
                        TxlConstants.ContactCount = rsp.EntCount;
                        TxlConstants.LoginToken = rsp.Token;
                        TxlConstants.ContactId = rsp.ContactId;
                        TxlConstants.EntId = rsp.EntId_i;
                        TxlConstants.Mobile = username;
                        return true;
                    }
                    else
                    {
                        LogHelper.ErrorLog("用户登录失败" + reply.Header.status);
                        return false;
                    }

                }
            }
            // Reached only when no reply arrived within the wait.
            return false;




        }
        /// <summary>
        /// Closes the current client but keeps the reference, so later calls still go through this
        /// same client object.
        /// </summary>
        public void closeConnection()
        {

            con.Close();
        }


        /// <summary>
        /// 发送等待方式:收发同步
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>MessageInfo 同步的响应</returns>
        public MessageInfo sendSync(MessageInfo msg)
        {
            // If the connection is down, autologin is tried first. The send goes ahead even if it
            // fails.
            if (!con.IsConnect)
            {
                LogHelper.InfoLog("连接状态异常，重登录.....");
                Boolean res = autologin();
                if (!res)
                {
                    LogHelper.ErrorLog("到服务器连接失败：" + "command_id:" + msg.Header.Command_Id.ToString());
                }
            }

            IPIProtocol.MessageHeader header = msg.Header;
            uint sequence_id = 0;

            // Overwrites any sequence already on the header. The string key is then read back from
            // the header.
            sequence_id = Global.MakeSequence();
            header.Sequence_Id = sequence_id;

            string seqStr = msg.Header.Sequence_Id.ToString();

            lock (syncReqs) syncReqs.Add(seqStr, msg);

            con.SendTo(msg);
            // Waits up to 30000 ms and returns null on timeout, so callers must check for null.
            msg.wait(30000);
            lock (syncReqs) syncReqs.Remove(seqStr);
            IPIProtocol.MessageInfo reply = msg.getResponse();
            if (reply == null)
            {
                LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + msg.Header.Command_Id.ToString() + "sequence:" + seqStr);
                return null;
            }
            return reply;




        }
        /// <summary>
        /// Works like sendSync, with three differences. When disconnected it replaces con with a
        /// new client to Server and Port instead of logging in again. It waits only 10000 ms. It
        /// returns null on connect failure, timeout or any exception.
        /// </summary>
        public MessageInfo sendSyncTo(MessageInfo msg, string Server, int Port)
        {
            try
            {
               
                Boolean res = true;
                if (!con.IsConnect)
                {
                    LogHelper.InfoLog("连接状态异常，重登录.....");
                    if (con != null)
                    {
                        if (con.IsConnect)
                        {
                            con.Close();
                        }
                        con = null;

                    }
                    // Because con is shared, every later call uses this endpoint too, until a
                    // login method replaces it.
                    con = new SyncClient(Server, Port, this);

                    if (!con.IsConnect)
                    {
                        res = con.ConnectionTo();
                    }
                    if (!res)
                    {
                        LogHelper.ErrorLog("到服务器连接失败：" + "command_id:" + msg.Header.Command_Id.ToString());
                        return null;
                    }
                }

                IPIProtocol.MessageHeader header = msg.Header;
                uint sequence_id = 0;

                sequence_id = Global.MakeSequence();
                header.Sequence_Id = sequence_id;

                string seqStr = msg.Header.Sequence_Id.ToString();

                lock (syncReqs) syncReqs.Add(seqStr, msg);

                con.SendTo(msg);
                msg.wait(10000);
                lock (syncReqs) syncReqs.Remove(seqStr);
                IPIProtocol.MessageInfo reply = msg.getResponse();
                if (reply == null)
                {
                    LogHelper.ErrorLog("请求未得到有效的响应：" + "command_id:" + msg.Header.Command_Id.ToString() + "sequence:" + seqStr);
                }
                return reply;
            }
            catch (Exception ex)
            {
                return null;
            }

        }
        /// <summary>
        /// 异步请求
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="handler"></param>
        public void send(MessageInfo msg, DeliverHandler handler)
        {
            // The handler is keyed by the new sequence, so the reply goes to it once, on the
            // receive thread, and the entry is then dropped.
            if (!con.IsConnect)
            {
                LogHelper.InfoLog("连接状态异常，重登录.....");
                Boolean res = autologin();
                if (!res)
                {
                    LogHelper.ErrorLog("到服务器连接失败：" + "command_id:" + msg.Header.Command_Id.ToString());
                }
            }

            IPIProtocol.MessageHeader header = msg.Header;
            uint sequence_id = 0;

            sequence_id = Global.MakeSequence();
            header.Sequence_Id = sequence_id;

            // Registered before sending, so a reply that arrives quickly still finds the handler.
            lock (asyncHandlers) this.asyncHandlers.Add(msg.Header.Sequence_Id.ToString(), handler);
            con.SendTo(msg);
        }

        public void send(MessageInfo msg)
        {
            // Fire-and-forget: nothing is registered, so a reply can only reach a default handler
            // for its command id.
            if (!con.IsConnect)
            {
                LogHelper.InfoLog("连接状态异常，重登录.....");
                Boolean res = autologin();
                if (!res)
                {
                    LogHelper.ErrorLog("到服务器连接失败：" + "command_id:" + msg.Header.Command_Id.ToString());
                }
            }

            IPIProtocol.MessageHeader header = msg.Header;
            uint sequence_id = 0;

            sequence_id = Global.MakeSequence();
            header.Sequence_Id = sequence_id;


            con.SendTo(msg);
        }

        public void sendCode(MessageInfo msg)
        {
            // Sends on the current con with a fresh sequence, without a connection check or
            // re-login.
            IPIProtocol.MessageHeader header = msg.Header;
            uint sequence_id = 0;

            sequence_id = Global.MakeSequence();
            header.Sequence_Id = sequence_id;

            con.SendTo(msg);
        }
        /// <summary>
        /// 添加默认的消息处理器，该处理器用于处理命令ID+sequenceID+MessageInfo
        /// 该消息不在syncRequest+AysyncHandler两个队列中
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="command_id"></param>
        public void addDeliverHandler(DeliverHandler handler, String command_id)
        {
            // An existing handler for the same command id is replaced, so each command has at most
            // one default handler.
            lock (defHandlers)
            {
                if (defHandlers.ContainsKey(command_id))
                {
                    defHandlers.Remove(command_id);
                }
                defHandlers.Add(command_id, handler);
            }
        }

        public void doDeliver(byte[] data)
        {
            // Receives raw frames and only queues them, so decoding and routing always happen on
            // the receive thread.
            lock (dataQueue) dataQueue.Enqueue(data);
        }

        public void Start()
        {
            // A background thread, so it does not keep the process alive at exit.
            Thread thread = new Thread(dataLoop);
            thread.IsBackground = true;
            thread.Start();
        }
        private void dataLoop()
        {
            // Runs forever. It drains the queue when there is data and otherwise sleeps 500 ms, so
            // a frame can wait about half a second before it is decoded.
            while (true)
            {
                if (dataQueue.Count > 0)
                {
                    try
                    {
                        DealDeliverMsg();
                    }
                    catch (Exception e)
                    {
                        LogHelper.ErrorLog("消息接收处理失败", e);
                    }

                }
                else
                {
                    Thread.Sleep(500);
                }

            }
        }
        private void DealDeliverMsg()
        {
            
            // Decodes each queued frame and routes it. A pending sync request matched by sequence
            // comes first, then a one-shot handler by sequence, then a default handler by command
            // id. A frame that matches none of these is only logged.
            while (dataQueue.Count > 0)
            {
                try
                {
                    Byte[] rspMsg;
                    lock (dataQueue) rspMsg = dataQueue.Dequeue();

                    MessageMapping mapping = MessageMapping.getInstance();

                    // The command id is the 16-bit value at byte offset 2 of the raw frame. It is
                    // read before decoding because it selects the decode factor.
                    UInt16 id = IPIUtility.NetBits.getushort(rspMsg, 2);

                    //加密因子选择 301至401为特殊加密因子
                    Int64 encrypt_factor = 8896391982563141749;
                    // Masking with 32767 drops the top bit. For example, id 33078 becomes 310,
                    // which lies in the 301 to 401 range.
                    int shortCommandId = ((int)id) & 32767;
                    // Commands 301 to 401 decode with the fixed literal, the same value as
                    // TxlConstants.encryptFactor. All other commands use Global.Encrypt_Factor.
                    if (shortCommandId >= 301 && shortCommandId <= 401)
                    {
                        encrypt_factor = 8896391982563141749;
                    }
                    else
                    {
                        encrypt_factor = Global.Encrypt_Factor;
                    }
                    IPIProtocol.MessageInfo info = mapping.Decode(rspMsg, Convert.ToUInt64(encrypt_factor));
                    string seqStr = info.Header.Sequence_Id.ToString();
                    // commandStr is the unmasked id, so a default handler must be registered under
                    // the full id exactly as it arrives.
                    string commandStr = id.ToString();

                    MessageInfo req = null;
                    lock (syncReqs) syncReqs.TryGetValue(seqStr, out req);
                    // Commands 208, 211, 212, 215, 218 and 219 skip sync matching even when their
                    // sequence is pending, so they always go to the handler lookup.
                    if (req != null && shortCommandId != 219 && shortCommandId != 215
                        && shortCommandId != 212 && shortCommandId != 211 && shortCommandId != 218 && shortCommandId != 208)
                    {
                        // 保存响应
                        req.setResponse(info);
                        // The response is stored before notify, so the woken caller's getResponse
                        // sees it.
                        req.notify();
                    }
                    else
                    {
                        DeliverHandler handler = null;
                        // Both dictionaries are locked together, so looking up and removing a
                        // one-shot handler happens as one step.
                        lock (asyncHandlers) lock (defHandlers)
                        {
                            if (asyncHandlers.ContainsKey(seqStr))
                            {
                                handler = asyncHandlers[seqStr];
                                // Removed so the one-shot handler runs only once.
                                asyncHandlers.Remove(seqStr);
                            }
                            else if (defHandlers.ContainsKey(commandStr))
                            {
                                handler = defHandlers[commandStr];
                            }
                        }
                        if (handler != null)
                        {
                            // Runs on the receive thread, so a slow handler delays every later
                            // frame.
                            handler.doProcess(info);
                        }
                        else
                        {
                            LogHelper.ErrorLog("未找到有效的处理对象：" + "command_id:" + commandStr + "sequence:" + seqStr);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure on one frame is logged, and the loop moves on to the next frame.
                    LogHelper.ErrorLog("消息接收处理失败", e);
                }

            }
        }

    }
}
