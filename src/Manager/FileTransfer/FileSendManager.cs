/*
 * Drives the sending side of file transfers from a chat window: it lets the user pick files,
 * stores each one as a file message in the local database, and sends a file transmission request
 * through the message send manager. Transfers that actually move data run in FileSendProcessor
 * objects. Each one is kept in sendMap under its sourceid as a string, so the stop methods can
 * find and halt it. Every request is also registered in the main form's dicFileMsg: under msgid
 * when its sourceid is 0, and under the sourceid otherwise. startTempsend must run before
 * startTransDate, because only startTempsend sets tempProcessor.
 */
using CefSharp;
using ESBasic;
using VELLENO.DAL;
using VELLENO.Manager.common;
using VELLENO.Manager.msgmanager;
using VELLENO.Model;
using IPILib.Controls;
using IPIUtility;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace VELLENO.Manager.FileTransfer
{
    /// <summary>
    /// 发送管理类
    /// </summary>
    public class FileSendManager
    {
        /// <summary>
        /// Message send manager passed in by the constructor; it is handed to each
        /// FileSendProcessor and sends the transmission requests built at the bottom of the class.
        /// </summary>
        public MsgSendManager msm;
        /// <summary>
        /// Main form: supplies the browser used for prompts, the current user, the conversation
        /// check and the dicFileMsg request table.
        /// </summary>
        public MainForm mform;
        /// <summary>
        /// Running processors keyed by sourceid as a string, for example 1234 becomes "1234".
        /// startsend and startTempsend add to it, and both stopsendfile overloads remove from it.
        /// </summary>
        public HashMap sendMap = new HashMap();
        /// <summary>
        /// 文件类型序列字典：[key:msgid  value:0(文件类型)]
        /// </summary>
        public Dictionary<string, string> dicMap = new Dictionary<string, string>();

        /// <summary>
        /// Processor from the most recent startTempsend call. Each call replaces it, so
        /// startTransDate can only start that latest one, even though older ones stay in sendMap.
        /// </summary>
        private FileSendProcessor tempProcessor;

        /// <summary>
        /// Leaves mform and msm null; they must be assigned before any method that uses them is
        /// called.
        /// </summary>
        public FileSendManager()
        {
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="form">MainForm主界面对象</param>
        /// <param name="ms">消息发送管理类主对象</param>
        public FileSendManager(MainForm form,MsgSendManager ms) {
            this.mform = form;
            this.msm = ms;
        }

        /// <summary>
        /// 开始发送文件
        /// </summary>
        /// <param name="serverip">文件服务器IP</param>
        /// <param name="port">文件服务器PORT</param>
        /// <param name="filePathName">文件地址</param>
        /// <param name="type">文件类型：0  文件类型   1   语音类型  2 视频类型</param>
        /// <param name="sourceid">文件对应sourceid的ID</param>
        /// <param name="tar">接收方的ID集合</param>
        /// <param name="form">MainForm主界面对象</param>
        /// <param name="conversationId">conversationId对应会话窗体ID</param>
        /// <returns>bool</returns>
        public bool startsend(string serverip, int port, string filePathName, int type, long sourceid, string[] tar, MainForm form, string conversationId)
        {
            // result stays false only when initFileSend returns null, and in that case nothing is
            // added to sendMap.
            bool result = false;

            // Each call creates its own processor, which becomes the one registered for this
            // sourceid.
            FileSendProcessor fp = new FileSendProcessor(form,msm);
            string beginresult = fp.initFileSend(serverip, port, filePathName, type, sourceid);
            if (beginresult != null)
            {
                // Registered before the upload request, so the processor stays findable by
                // stopsendfile whatever initFileUpload returns.
                this.sendMap.Add(sourceid + "", fp);
                result = fp.initFileUpload(sourceid, 0, DateTime.Now.ToString("yyyyMMddHHmmss"), type, tar, conversationId);   //0表示重头传送
                // Data only starts flowing when the upload request succeeded; otherwise the
                // processor stays registered without transferring anything.
                if (result==true)
                {
                    LogHelper.InfoLog("文件上传请求成功.....");
                    fp.transData(sourceid);
                }
               
                // The method therefore returns true whenever initFileSend gave a non-null result,
                // whether or not the upload request succeeded.
                result = true;
                
            }
            return result;
        }

        /// <summary>
        /// 开始发送文件
        /// </summary>
        /// <param name="serverip">文件服务器IP</param>
        /// <param name="port">文件服务器PORT</param>
        /// <param name="filePathName">文件地址</param>
        /// <param name="type">文件类型：0  文件类型   1   语音类型  2 视频类型</param>
        /// <param name="sourceid">文件对应sourceid的ID</param>
        /// <param name="conversationId">conversationId对应会话窗体ID</param>
        /// <param name="form">MainForm主界面对象</param>
        /// <returns>bool</returns>
        public bool startTempsend(string serverip, int port, string filePathName, int type, long sourceid, string conversationId, MainForm form)
        {
            // This works like startsend, but keeps the processor in tempProcessor and does not start the
            // data transfer.
            bool result = false;
            // Replaces any earlier temp processor; only this one can later be started by
            // startTransDate.
            this.tempProcessor = new FileSendProcessor(form, msm);
            string beginresult = tempProcessor.initFileSend(serverip, port, filePathName, type, sourceid);
            if (beginresult != null)
            {
                this.sendMap.Add(sourceid + "", tempProcessor);
                // The temp upload request takes no recipient list, unlike initFileUpload in
                // startsend.
                result = tempProcessor.initTempFileUpload(sourceid, 0, DateTime.Now.ToString("yyyyMMddHHmmss"), type, conversationId);   //0表示重头传送
                if (result == true)
                {
                    LogHelper.InfoLog("文件上传请求成功.....");                   
                }
                // As in startsend, true here means only that initFileSend returned non-null.
                result = true;

            }
            return result;
        }

        /// <summary>
        /// 开始文件传输
        /// </summary>
        /// <param name="sourceid">文件对应sourceid的ID</param>
        public void startTransDate(long sourceid)
        {
            // This needs a prior startTempsend call. Before that, tempProcessor is unset.
            this.tempProcessor.transData(sourceid);
        }

        /// <summary>
        /// 选择要发送的文件
        /// </summary>
        /// <param name="conversationId">conversationId对应会话窗体ID</param>
        /// <param name="recipientIds">接收文件的人的ID集合</param>
        /// <param name="senderId">发送文件人的ID</param>
        /// <param name="msgid">对应的消息ID</param>
        /// <param name="IsStaticGroup">是否是群聊</param>
        /// <param name="recipientIds1">新录入的ID集合</param>
        /// <param name="Name">会话窗体的名称</param>
        /// <returns>字符串</returns>
          public string selectSendTempFile(string conversationId, string[] recipientIds, int senderId, string msgid, string IsStaticGroup, string[] recipientIds1, string Name)
        {

            string filename = "";
            string filePathName = "";
            string filesize = "";
            // Every file in the batch starts with this waiting status text, which is both stored
            // in the record content and returned to the page.
            string status = "等待接收";
            bool result = false;
            // With Multiselect and CheckFileExists set, each returned name refers to an existing
            // file, and each file becomes its own record and request.
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "所有文件(*.*)|*.*";

            dlg.ValidateNames = true;
            dlg.CheckPathExists = true;
            dlg.CheckFileExists = true;

            dlg.Multiselect = true;

            // One entry per selected file, serialized as a JSON array for the caller. If the
            // dialog is cancelled, an empty string is returned instead.
            List<sendFileModel> sendlist = new List<sendFileModel>();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                for (int i = 0; i < dlg.FileNames.Length; i++)
                {
                    // 下面按反斜杠拆路径（非 Windows 的对话框给的是 "/"）
                    filePathName = dlg.FileNames.GetValue(i).ToString().Replace('/', '\\');
                    result = true;

                    // Everything after the last backslash is the name, so C:\docs\a.txt gives
                    // a.txt; path is the part before that backslash.
                    filename = filePathName.Substring(filePathName.LastIndexOf("\\") + 1);

                    string path = filePathName.Substring(0, filePathName.LastIndexOf("\\"));

                    // Everything after the last dot. For a name with no dot, LastIndexOf returns
                    // -1, Substring starts at 0 and the whole path comes back.
                    string fileext = filePathName.Substring(filePathName.LastIndexOf(".") + 1);

                    // The cache object supplies the size, block size, name, path and transfer
                    // percentage that are used below.
                    FileSendMemCache fsm = FileSendMemCache.calculateFileTempCache(filePathName, filename, 1024 * 1024, 5, "0");

                    long filesizelong = fsm.filesize;
                    // An empty file stops the whole batch: the page shows a prompt and the method
                    // returns an empty string. Files earlier in this loop have already been
                    // recorded and their requests sent.
                    if (filesizelong <= 0)
                    {
                        mform.webBrower.ExecuteScriptAsync("propBoxShow", "选择文件的大小不能为空！");
                        return "";
                    }

                    // Picks a unit by size: 500 gives "500.00 B", 1536 gives 1536/1024.0 = "1.50
                    // K", 3145728 gives "3.00 M", and 1073741824 and above use G.
                    if (filesizelong < 1024)
                    {
                        filesize = filesizelong.ToString("F2") + " B";
                    }
                    else if (filesizelong >= 1024 && filesizelong < 1048576)
                    {
                        double fsl = filesizelong / 1024.0;
                        filesize = fsl.ToString("F2") + " K";
                    }
                    else if (filesizelong >= 1048576 && filesizelong < 1073741824)
                    {
                        double fsl = filesizelong / 1024.0 / 1024;
                        filesize = fsl.ToString("F2") + " M";
                    }
                    else if (filesizelong >= 1073741824)
                    {
                        double fsl = (filesizelong / 1024.0 / 1024 / 1024);
                        filesize = fsl.ToString("F2") + " G";
                    }

                    MsgChat chat = new MsgChat();
                    System.Text.StringBuilder strbuild = new System.Text.StringBuilder();
                    string contid = "";
                    // Members is the comma-joined recipient list with every "3_" removed, so
                    // {"3_12","45"} gives "12,45". recipientIds must be non-empty, or the
                    // Substring below gets length -1 and throws.
                    foreach (string contidStr in recipientIds)
                    {
                        if (contidStr.StartsWith("3_"))
                        {
                            contid = contidStr.Replace("3_", "");
                        }
                        else
                        {
                            contid = contidStr;
                        }
                        strbuild.Append(contid + ",");
                    }

                    chat.Members = strbuild.ToString().Substring(0, strbuild.Length - 1);
                    chat.Type = 0;
                    // An id without an underscore is named from recipientIds1 as a discussion
                    // group; otherwise the name is looked up with the current contact's own id.
                    if (!conversationId.Contains("_"))
                    {
                        chat.Name = VELLENO.DAL.ContactDAL.GetDiscussionGroupNameByIds(recipientIds1, TxlConstants.ContactId);
                    }
                    else
                    {
                        chat.Name = VELLENO.DAL.ContactDAL.GetNameById(TxlConstants.ContactId, TxlConstants.ContactId.ToString());
                    }
                    // "0" and "1" mean not a static group; any other value marks a static group
                    // and uses the Name argument. The value must still be numeric, because it goes
                    // through Convert.ToInt32 when the request is sent.
                    if (IsStaticGroup == "0" || IsStaticGroup == "1")
                    {
                        chat.IsStaticGroup = false;
                    }
                    else
                    {
                        chat.IsStaticGroup = true;
                        chat.Name = Name;
                    }
                    chat.NameType = 1;
                    chat.MsgToken = Convert.ToInt32(TxlConstants.MsgServerToken);
                    chat.ManagerId = TxlConstants.ContactId;
                    long count;
                    // For a conversation that does not exist yet, a fresh id is made unless the
                    // given id contains an underscore or IsStaticGroup is "2". The fresh id is the
                    // MD5 of "I", the user's phone and a millisecond timestamp. The form is told
                    // both the old and new ids, and conversationId is then replaced, so the record
                    // and request below use the new id.
                    if (mform.IsExistConversation(conversationId, out count, recipientIds) == false)
                    {
                        if (!conversationId.Contains("_") && IsStaticGroup != "2")
                        {
                            chat.ConversationId = EncryptHelper.UseMd5("I" + mform.CurrentUser.Phone + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                        }
                        else
                        {
                            chat.ConversationId = conversationId;
                        }
                        chat.ConversationIdNew = "";
                        MsgChatDAL.AddConversation(chat, TxlConstants.ContactId);
                        mform.ThreadpSendSuccess(conversationId, chat.ConversationId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msgid);
                        conversationId = chat.ConversationId;
                    }

                    MsgChatDAL.UpdateIsDeleteCon(TxlConstants.ContactId, conversationId);
                    ChatBoxContent content = new ChatBoxContent();
                    // Text holds everything before the last backslash of the cache's path, not
                    // message text.
                    content.Text = fsm.filePathName.Substring(0, fsm.filePathName.LastIndexOf("\\"));
                    content.transper = fsm.transPer;
                    content.filesize = filesize;
                    content.statusdesc = status;
                    content.SendTime = DateTime.Now;
                    content.usertype = 0;
                    content.transtype = 0;
                    // Status 10 is the starting state; both stopsendfile overloads rewrite it to
                    // 11 in the stored content.
                    content.status = 10;
                    content.filename = filename;
                    content.ManagerId = senderId;
                    content.UserName = VELLENO.DAL.ContactDAL.GetNameById(TxlConstants.ContactId, TxlConstants.ContactId.ToString());
                    //向会话窗体中追加一个文件
                    MsgRecord record = new MsgRecord();
                    // The content object is stored as serialized bytes. stopsendfile reads it back
                    // with BytesToObject, changes the status and writes it again.
                    record.Content = NetBits.ObjectToBytes(content);
                    record.ConversationId = conversationId;
                    record.SpeakerId = TxlConstants.ContactId.ToString();
                    record.OccureTime = System.DateTime.Now;
                    // Type "10" here, where selectSendFile stores "5"; the record's sourceid
                    // starts at 0.
                    record.Type = "10";
                    record.sourceid = 0;
                    // msgid is a millisecond timestamp. It keys dicMap and dicFileMsg for this
                    // request and is returned to the page with the file entry.
                    record.msgid = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    record.Text = "";
                    record.AudioIsRead = "1";
                    VELLENO.DAL.MsgRecordsDAL.AddRecord(record, TxlConstants.ContactId);

                    // The chat summary row is rebuilt. The top flag and disturb status are read
                    // first, while the old row still exists. Then the old row for this
                    // conversation is deleted and a new one is added from this record.
                    chat.IsTop = VELLENO.DAL.MsgChatDAL.GetIsTop(mform.CurrentUser.ContactId, record.ConversationId);
                    string chatDisturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, record.ConversationId);
                    VELLENO.DAL.MsgChatDAL.DeleteMsgChatReByConversationId(record.ConversationId, mform.CurrentUser.ContactId);
                    VELLENO.DAL.MsgChatDAL.AddChatRe(record, chat, mform.CurrentUser.ContactId, mform.CurrentUser.Name, chatDisturb);
                    // Sent as a temp request with type "10" and second "0"; IsStaticGroup is
                    // converted to int here.
                    sendTempFileTransmissionMsg(conversationId, recipientIds, senderId, fsm.blocksize, fsm.filesize, fsm.filename, 0, record.msgid, filePathName, record.Type, "0", "", Convert.ToInt32(IsStaticGroup));
                    sendFileModel file = new sendFileModel();
                    // result was set to true for every file that reaches this point, so this is
                    // always "true".
                    file.result = result.ToString().ToLower();
                    file.sourceid = "0";
                    file.filename = filename;
                    file.fileext = fileext;
                    file.filepathname = mform.stringToJson(filePathName);
                    file.filelength = filesize;
                    file.status = status;
                    file.msgid = record.msgid;
                    sendlist.Add(file);
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(sendlist);
            }

            return "";
        }

        /// <summary>
        /// 选择要发送的文件
        /// </summary>
        /// <param name="conversationId">conversationId对应会话窗体ID</param>
        /// <param name="recipientIds">接收文件的人的ID集合</param>
        /// <param name="senderId">发送文件人的ID</param>
        /// <param name="msgid">对应的消息ID</param>
        /// <returns>进行消息返回的String字符串</returns>
        public string selectSendFile(string conversationId, string[] recipientIds, int senderId,string msgid)
        {

            string filename = "";
            string filePathName = "";
            string filesize = "";
            string status = "等待接收";
            bool result = false;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "所有文件(*.*)|*.*";

            dlg.ValidateNames = true;
            dlg.CheckPathExists = true;
            dlg.CheckFileExists = true;

            dlg.Multiselect = true;

            List<sendFileModel> sendlist = new List<sendFileModel>();
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                for (int i = 0; i < dlg.FileNames.Length; i++)
                {
                    filePathName = dlg.FileNames.GetValue(i).ToString().Replace('/', '\\');
                    result = true;

                    filename = filePathName.Substring(filePathName.LastIndexOf("\\") + 1);

                    string path = filePathName.Substring(0, filePathName.LastIndexOf("\\"));

                    string fileext = filePathName.Substring(filePathName.LastIndexOf(".") + 1);

                    FileSendMemCache fsm = FileSendMemCache.calculateFileTempCache(filePathName, filename, 1024 * 1024, 5, "0");

                    long filesizelong = fsm.filesize;
                    if (filesizelong <= 0)
                    {
                     
                        mform.webBrower.ExecuteScriptAsync("propBoxShow", "选择文件的大小不能为空！" );
                        return "";
                    }

                    if (filesizelong < 1024)
                    {
                        filesize = filesizelong.ToString("F2") + " B";
                    }
                    else if (filesizelong >= 1024 && filesizelong < 1048576)
                    {
                        double fsl = filesizelong / 1024.0;
                        filesize = fsl.ToString("F2") + " K";
                    }
                    else if (filesizelong >= 1048576 && filesizelong < 1073741824)
                    {
                        double fsl = filesizelong / 1024.0 / 1024;
                        filesize = fsl.ToString("F2") + " M";
                    }
                    else if (filesizelong >= 1073741824)
                    {
                        double fsl = (filesizelong / 1024.0 / 1024 / 1024);
                        filesize = fsl.ToString("F2") + " G";
                    }

                    MsgChat chat = new MsgChat();
                    // Unlike the temp variant, the conversation id is used exactly as given and is
                    // never replaced.
                    chat.ConversationId = conversationId;
                    chat.ConversationIdNew = "";
                    System.Text.StringBuilder strbuild = new System.Text.StringBuilder();
                    string contid = "";
                    string id = "";
                    // id ends up as the last recipient that is not the current contact, and that
                    // contact's name becomes the chat name. If every recipient is the current
                    // contact, id stays empty and Convert.ToInt32 throws FormatException.
                    foreach (string contidStr in recipientIds)
                    {
                        if (contidStr.StartsWith("3_"))
                        {
                            contid = contidStr.Replace("3_", "");
                            if (contid != TxlConstants.ContactId.ToString())
                            {
                                id = contid;
                            }
                        }
                        else
                        {
                            contid = contidStr;
                            if (contid != TxlConstants.ContactId.ToString())
                            {
                                id = contid;
                            }
                        }                        
                        strbuild.Append(contid + ",");
                    }

                    chat.Members = strbuild.ToString().Substring(0, strbuild.Length - 1);
                    chat.Type = 0;
                    chat.Name = VELLENO.DAL.ContactDAL.GetContactById(Convert.ToInt32(id), TxlConstants.ContactId).Name;
                    chat.IsStaticGroup = false;
                    chat.NameType = 1;
                    chat.MsgToken = Convert.ToInt32(TxlConstants.MsgServerToken);
                    chat.ManagerId = TxlConstants.ContactId;
                    long count;
                    // A missing conversation is created under the given id; no new id is generated
                    // and the form is not notified.
                    if(mform.IsExistConversation(conversationId, out count,recipientIds) == false)
                    {
                        MsgChatDAL.AddConversation(chat, TxlConstants.ContactId);
                    }

                    ChatBoxContent content = new ChatBoxContent();
                    content.Text = fsm.filePathName.Substring(0, fsm.filePathName.LastIndexOf("\\"));
                    content.transper = fsm.transPer;
                    content.filesize = filesize;
                    content.statusdesc = status;
                    content.SendTime = DateTime.Now;
                    content.usertype = 0;
                    content.transtype = 0;
                    content.status = 10;
                    content.filename = filename;
                    content.ManagerId = senderId;
                    content.UserName = VELLENO.DAL.ContactDAL.GetNameById(TxlConstants.ContactId, TxlConstants.ContactId.ToString());
                    //向会话窗体中追加一个文件
                    MsgRecord record = new MsgRecord();
                    record.Content = NetBits.ObjectToBytes(content);
                    record.ConversationId = conversationId;
                    record.SpeakerId = TxlConstants.ContactId.ToString();
                    record.OccureTime = System.DateTime.Now;
                    // Type "5" marks a normal file message, as opposed to the "10" used by
                    // selectSendTempFile.
                    record.Type = "5";
                    record.sourceid = 0;
                    record.msgid = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    record.Text = "";
                    record.AudioIsRead = "1";
                    VELLENO.DAL.MsgRecordsDAL.AddRecord(record, TxlConstants.ContactId);

                    chat.IsTop = VELLENO.DAL.MsgChatDAL.GetIsTop(mform.CurrentUser.ContactId, record.ConversationId);
                    string chatDisturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, record.ConversationId);
                    VELLENO.DAL.MsgChatDAL.DeleteMsgChatReByConversationId(record.ConversationId, mform.CurrentUser.ContactId);
                    VELLENO.DAL.MsgChatDAL.AddChatRe(record, chat, mform.CurrentUser.ContactId, mform.CurrentUser.Name, chatDisturb);
                    // Sent with sourceid 0, so the request is filed in dicFileMsg under this
                    // record's msgid.
                    sendFileTransmissionMsg(conversationId, recipientIds, senderId, fsm.blocksize, fsm.filesize, fsm.filename, 0,record.msgid);
                    sendFileModel file = new sendFileModel();
                    file.result = result.ToString().ToLower();
                    file.sourceid = "0";
                    file.filename = filename;
                    file.fileext = fileext;
                    file.filepathname = mform.stringToJson(filePathName);
                    file.filelength = filesize;
                    file.status = status;
                    file.msgid = record.msgid;
                    sendlist.Add(file);
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(sendlist);
            }

            return "";
        }

        /// <summary>
        /// 停止发送文件
        /// </summary>
        /// <param name="filesourceid">文件对应sourceid的ID</param>
        /// <param name="obj">描述对象信息</param>
        public void stopsendfile(long filesourceid,BoundObject obj)
        {
            ChatBoxContent prop = new ChatBoxContent();
            List<MsgRecord> recordList = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(filesourceid, TxlConstants.ContactId);
            // If there is no row for this sourceid, the value is retried as a message id. The
            // found record's real sourceid then replaces it and is written to obj, so the map
            // lookup and page notice below use it. The retry must find a row, or recordList[0]
            // throws.
            if (recordList.Count <= 0)
            {
                recordList = VELLENO.DAL.MsgRecordsDAL.SelectFilePathForMsgid(filesourceid, TxlConstants.ContactId);
                obj.Sourceid = recordList[0].sourceid.ToString();
                filesourceid = recordList[0].sourceid;

                MsgRecord record = recordList[0];
                prop = (ChatBoxContent)NetBits.BytesToObject(record.Content);
                
                // Only the status changes to 11; the rest of the stored content is kept as it was.
                prop.status = 11;
                byte[] buf = NetBits.ObjectToBytes(prop);
                VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(obj.Sourceid), TxlConstants.ContactId, buf);
            }
            else
            {
                MsgRecord record = recordList[0];
                prop = (ChatBoxContent)NetBits.BytesToObject(record.Content);
                
                prop.status = 11;
                byte[] buf = NetBits.ObjectToBytes(prop);
                VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(filesourceid, TxlConstants.ContactId, buf);
            }
            
            // The record is updated before the processor is stopped. A sourceid with no running
            // processor is skipped here, and the page is still notified.
            FileSendProcessor fp = (FileSendProcessor)this.sendMap.getValue(filesourceid + "");
            if (fp!=null)fp.stop();
            this.sendMap.Remove(filesourceid + "");
            // Tells the page that this sourceid now has status "11".
            mform.ThreadpWEBFileFail("11", "0", filesourceid, "");
            
        }

        /// <summary>
        /// 停止发送文件
        /// </summary>
        /// <param name="filesourceid">文件对应sourceid的ID</param>
        public void stopsendfile(long filesourceid)
        {
            // This overload stops the processor first and updates the record afterwards. It has no
            // message-id fallback, so a sourceid with no stored record makes recordList[0] throw.
            FileSendProcessor fp = (FileSendProcessor)this.sendMap.getValue(filesourceid + "");
            if (fp!=null)fp.stop();
            this.sendMap.Remove(filesourceid + "");
            ChatBoxContent prop = new ChatBoxContent();
            List<MsgRecord> recordList = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(filesourceid, TxlConstants.ContactId);
            MsgRecord record = recordList[0];
            prop = (ChatBoxContent)NetBits.BytesToObject(record.Content);
           
            prop.status = 11;
            byte[] buf = NetBits.ObjectToBytes(prop);
            VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(filesourceid, TxlConstants.ContactId, buf);

            mform.ThreadpWEBFileFail("11", "0", filesourceid, "");
        }

        /// <summary>
        /// 继续发送文件
        /// </summary>
        /// <param name="sourceid">文件对应sourceid的ID</param>
        /// <param name="filepathname">文件地址</param>
        /// <param name="conversationId">conversationId对应会话窗体ID</param>
        /// <param name="recipientIds">接收人ID合集</param>
        /// <param name="senderId">发送人ID</param>
        /// <returns>String 字符串</returns>
        public string continuesend(long sourceid,string filepathname, string conversationId, string[] recipientIds, int senderId)
        {
            string filename = "";
            string filesize = "";
            string status = "等待接收";
            string fileext = "";
            bool result = false;
            // Name and extension are split at the last backslash and last dot, as in the select
            // methods.
            filename = filepathname.Substring(filepathname.LastIndexOf("\\") + 1);
            string path = filepathname.Substring(0, filepathname.LastIndexOf("\\"));
            fileext = filepathname.Substring(filepathname.LastIndexOf(".") + 1);
            FileSendMemCache fsm = FileSendMemCache.calculateFileTempCache(filepathname, filename, 1048576, 5, "0");

            long filesizelong = fsm.filesize;
            float fsl = 0;
            // Units differ from the select methods: the tests use strict greater-than and there is
            // no G. For example, 2048 bytes gives 2048/1024 = "2K", exactly 1048576 gives "1024K",
            // and 1024 bytes gives "1024字节". Math.Round drops trailing zeros, so 1.5 shows as
            // "1.5".
            if (filesizelong > 1048576)
            {
                fsl = (float)filesizelong / 1048576;
                filesize = Math.Round(fsl, 2) + "M";
            }
            else if (filesizelong > 1024)
            {
                fsl = (float)filesizelong / 1024;
                filesize = Math.Round(fsl, 2) + "K";
            }
            else
            {
                fsl = filesizelong;
                filesize = Math.Round(fsl, 2) + "字节";
            }
            // Only the request is sent, carrying the existing sourceid, so dicFileMsg files it
            // under that sourceid. No processor is created or registered here.
            sendFileTransmissionMsg(conversationId, recipientIds, senderId, fsm.blocksize, fsm.filesize, fsm.filename, sourceid, "");
            result = true;

            // The reply is a hand-built single-quoted object, not JSON. result is "True" once the
            // request is sent. Name and path are escaped, so a quote or backslash in them stays text.
            return "{result:'" + result + "',sourceid:'" + sourceid + "',filename:'" + mform.stringToJson(filename) + "',fileext:'" + mform.stringToJson(fileext) + "',filepathname:'" + mform.stringToJson(filepathname) + "',filelength:'" + filesize + "',status:'" + status + "'}";
        }

        /// <summary>
        /// 文件消息发送
        /// </summary>
        /// <param name="conversationId">会话窗体ID</param>
        /// <param name="recipientIds">接收文件的人的ID</param>
        /// <param name="senderId">发送文件的人的ID</param>
        /// <param name="blocklength">文件块大小</param>
        /// <param name="filelength">文件长度</param>
        /// <param name="filename">文件名</param>
        /// <param name="filesourceid">文件对应sourceid的ID</param>
        /// <param name="msgid">文件对应的消息ID</param>
        public void sendFileTransmissionMsg(string conversationId, string[] recipientIds, int senderId, long blocklength, long filelength, string filename, long filesourceid,string msgid)
        {
            // dicMap gains an entry only once per msgid; a repeated msgid keeps its first entry.
            if (!this.dicMap.ContainsKey(msgid))
            {
                this.dicMap.Add(msgid, "0");
            }
            IPIProtocol.msg.FileTransmissionReq reqObj = new IPIProtocol.msg.FileTransmissionReq();
            // Each request gets a fresh sequence number from Global.MakeSequence.
            reqObj.seq = (int)Global.MakeSequence();
            reqObj.cmd = (int)IPIProtocol.msg.Enumeration.MessageID.FileTransmissionReqCmdID;
            reqObj.recipientIds = recipientIds;
            reqObj.senderId = senderId;
            reqObj.sendTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            reqObj.blockLength = blocklength;
            reqObj.conversationId = conversationId;
            reqObj.fileLength = filelength;
            reqObj.fileName = filename;
            reqObj.opttype = 0;//0其他1  图片类型2音频类型 （语音）3视频类型
            reqObj.serverInfo = "";
            // A new file has sourceid 0 and is stored in dicFileMsg under msgid, where a repeat
            // replaces the earlier one. A resumed file carries its sourceid and is stored under it.
            reqObj.sourceid = filesourceid;//文件对应唯一标识
            reqObj.token = (int)TxlConstants.MsgServerToken;
            reqObj.msgId = msgid;
            // A resumed file's entry is added only once; a second request with the same sourceid
            // leaves the first request object in dicFileMsg.
            if (reqObj.sourceid != 0) { 
                if (! mform.dicFileMsg.ContainsKey(reqObj.sourceid.ToString()))
                {
                    mform.dicFileMsg.Add(reqObj.sourceid.ToString(), reqObj);
                }
            }
            if (reqObj.sourceid == 0)
            {
                if (!mform.dicFileMsg.ContainsKey(msgid))
                {
                    mform.dicFileMsg.Add(msgid, reqObj);
                }
                else
                {
                    mform.dicFileMsg[msgid] = reqObj;
                }
            }
            // The request object stored in dicFileMsg is the same one passed to the send manager.
            msm.sendFileTransmission(reqObj, msgid);
        }

        /// <summary>
        /// 发送文件传输消息
        /// </summary>
        /// <param name="conversationId">会话窗体ID</param>
        /// <param name="recipientIds">接收文件的人的ID</param>
        /// <param name="senderId">发送文件的人的ID</param>
        /// <param name="blocklength">文件块大小</param>
        /// <param name="filelength">文件长度</param>
        /// <param name="filename">文件名</param>
        /// <param name="filesourceid">文件对应sourceid的ID</param>
        /// <param name="msgid">文件对应的消息ID</param>
        /// <param name="filepathname">文件对应的全路径地址名</param>
        /// <param name="type">消息类型</param>
        /// <param name="second">语音文件长度</param>
        /// <param name="contantB">V3地址CONTANT字段信息</param>
        /// <param name="IsStaticGroup">是否是群聊</param>
        public void sendTempFileTransmissionMsg(string conversationId, string[] recipientIds, int senderId, long blocklength, long filelength, string filename, long filesourceid, string msgid, string filepathname, string type, string second, string contantB, int IsStaticGroup)
        {
            // As in sendFileTransmissionMsg, the first entry for a msgid is kept.
            if (!this.dicMap.ContainsKey(msgid))
            {
                this.dicMap.Add(msgid, "0");
            }
            IPIProtocol.msg.FileTransmissionReq reqObj = new IPIProtocol.msg.FileTransmissionReq();
            reqObj.seq = (int)Global.MakeSequence();
            // Uses the temp command id, whereas sendFileTransmissionMsg uses the plain one.
            reqObj.cmd = (int)IPIProtocol.msg.Enumeration.MessageID.FileTransmissionTempReqCmdID;
            reqObj.recipientIds = recipientIds;
            reqObj.senderId = senderId;
            reqObj.sendTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            reqObj.conversationId = conversationId;
            reqObj.fileLength = filelength;
            // fileName carries the full path and FileName the bare name; the plain request instead
            // puts the bare name in fileName.
            reqObj.fileName = filepathname;
            reqObj.opttype = 0;
            // sourceid is fixed at 0 whatever filesourceid is, so this request is always filed in
            // dicFileMsg under msgid, and a repeated msgid replaces the earlier object.
            reqObj.sourceid = 0;
            reqObj.FileName = filename;
            reqObj.blockLength = blocklength;
            reqObj.token = (int)TxlConstants.MsgServerToken;
            // Type "8" is sent as file type "7", and "12" stays "12"; both get contantB attached.
            // Any other type is sent unchanged with no contant, so selectSendTempFile's "10" goes
            // out as "10".
            if (type == "8")
            {
                reqObj.filetype = "7";
                reqObj.contant = contantB;
            }
            else if (type == "12")
            {
                reqObj.filetype = "12";
                reqObj.contant = contantB;
            }
            else
            {
                reqObj.filetype = type;
            }
            // second is passed through unchanged; selectSendTempFile sends "0".
            reqObj.second = second;
            if (reqObj.sourceid != 0)
            {
                 if (!mform.dicFileMsg.ContainsKey(reqObj.sourceid.ToString()))
                {
                    mform.dicFileMsg.Add(reqObj.sourceid.ToString(), reqObj);
                }
            }
            if (reqObj.sourceid == 0)
            {
                if (!mform.dicFileMsg.ContainsKey(msgid))
                {
                    mform.dicFileMsg.Add(msgid, reqObj);
                }
                else
                {
                    mform.dicFileMsg[msgid] = reqObj;
                }
            }
            msm.sendFileTransmission(reqObj, msgid);
        }
    }
}
