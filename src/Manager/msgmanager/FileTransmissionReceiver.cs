/*
 * Handles a file-transfer command that arrives from the message server as a dynamic JSON object.
 * The payload is copied into a FileTransmissionReq, cached in the main form by sourceid, and
 * acknowledged to the server with a FileTransmissionRsp before any local work starts. The code
 * then branches on opttype. Value 0 registers an incoming file, makes sure the conversation and
 * its member rows exist, and stores a file message record. Value 1 sends the locally stored file
 * to the server given in serverInfo and falls back to the configured file server. Value 2 rewrites
 * the stored record's status, and value 3 stops a running send.
 */
using ESBasic;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Model;
using VELLENO.Manager.websocket;
using IPILib.Controls;
using IPIProtocol;
using IPIProtocol.msg;
using IPIUtility;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Inherits formM, wsm and CurrentUser from BaseMsgDeliver; every branch below works through
    /// those shared objects and the static DAL classes.
    /// </summary>
    class FileTransmissionReceiver : BaseMsgDeliver
    {
        public FileTransmissionReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        {
        }

        /// <summary>
        /// Strips any directory part so that only the last path segment is kept, accepting both
        /// separators: "C:\in\a.txt" gives "a.txt" and "dir/b.txt" gives "b.txt". A name without
        /// separators is returned as is, and null or empty input comes back unchanged.
        /// </summary>
        private static string GetLeafName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            int index = name.LastIndexOfAny(new[] { '\\', '/' });
            return index >= 0 ? name.Substring(index + 1) : name;
        }

        /// <summary>
        /// Runs the whole conversion and dispatch inside one try block, so a malformed payload or a
        /// failed lookup is logged and never reaches the caller.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                if (obj != null)
                {
                    FileTransmissionReq req = new FileTransmissionReq();

                    req.conversationId = obj.conversationId;

                    req.seq = obj.seq;

                    req.cmd = obj.cmd;

                    // recipientIds must be a JSON array; a missing or non-array value makes the
                    // cast fail, and the catch below logs it.
                    JArray receiveids = (JArray)obj.recipientIds;

                    ArrayList receiveidsArray = new ArrayList();

                    foreach (JToken receiveid in receiveids)
                    {
                        receiveidsArray.Add(receiveid);
                    }

                    req.recipientIds = new string[receiveidsArray.Count];

                    for (int i = 0; i < receiveidsArray.Count; i ++)
                    {
                        // Removes every "3_" occurrence from each id, so "3_1024" is stored as
                        // "1024".
                        req.recipientIds[i] = receiveidsArray[i].ToString().Replace("3_", "");
                    }

                    req.senderId = obj.senderId;

                    req.sendTime = obj.sendTime;

                    req.blockLength = obj.blockLength;

                    req.conversationId = obj.conversationId;

                    req.fileLength = obj.fileLength;

                    string receivedFileName = obj.fileName;

                    req.fileName = GetLeafName(receivedFileName);

                    req.opttype = obj.opttype;

                    req.serverInfo = obj.serverInfo;

                    // sourceid keys the cache, the acknowledgement, the transfer managers and the
                    // stored message record, so every later step in this method depends on it.
                    req.sourceid = obj.sourceid; // sourceid为文件的sourceid

                    // The token comes from the local constant rather than from the payload.
                    req.token = (int)TxlConstants.MsgServerToken;

                    req.msgId = obj.msgId;

                    // A payload without fileTransPointers leaves count at 0, so an empty list is
                    // stored and echoed back.
                    int count = 0;

                    if (obj.fileTransPointers != null)
                    {
                        count = obj.fileTransPointers.Count;
                    }

                    ArrayList fileTransPointerArray = new ArrayList();

                    for (int i = 0 ; i < count ; i ++)
                    {
                        FileTransPointer fileTransPointer = new FileTransPointer();

                        fileTransPointer.blockId = obj.fileTransPointers[i].blockId;

                        fileTransPointer.downLoadPointer = obj.fileTransPointers[i].downLoadPointer;

                        fileTransPointer.uploadPointer = obj.fileTransPointers[i].uploadPointer;

                        fileTransPointerArray.Add(fileTransPointer);
                    }
                    
                    req.fileTransPointers = fileTransPointerArray;

                    // Only the first request seen for a sourceid is cached; a repeated sourceid
                    // keeps the earlier request object.
                    if (!formM.dicFileMsg.ContainsKey(req.sourceid.ToString()))
                    {
                        formM.dicFileMsg.Add(req.sourceid.ToString(), req);
                    }

                    // The acknowledgement echoes seq, opttype, sourceid and the block pointers,
                    // and always carries result 0. It is sent before the opttype branches run, so
                    // the server gets it even if the local handling below throws.
                    FileTransmissionRsp rsp = new FileTransmissionRsp();

                    rsp.cmd = 0x8123;

                    rsp.seq = req.seq;

                    rsp.opttype = req.opttype;

                    rsp.sourceid = req.sourceid;

                    rsp.result = 0;

                    rsp.fileTransPointers = req.fileTransPointers;

                    // 发送给服务器
                    wsm.send(rsp);

                    // 上传文件的处理
                    if (req.opttype == 0)
                    {
                        // Registers the incoming file with the receive manager under the string
                        // form of sourceid.
                        formM.frManager.addFileReceive(req.sourceid + "", req);

                        String filesizeLength = "";

                        // Chooses a unit by size range and formats to two decimals. For example,
                        // 500 gives "500.00 B", 1536 gives "1.50 K", and 2621440 gives "2.50 M".
                        if (req.fileLength < 1024)
                        {
                            filesizeLength = req.fileLength.ToString("F2") + " B";
                        }
                        else if (req.fileLength >= 1024 && req.fileLength < 1048576)
                        {
                            filesizeLength = (req.fileLength / 1024.0).ToString("F2") + " K";
                        }
                        else if (req.fileLength >= 1048576 && req.fileLength < 1073741824)
                        {
                            filesizeLength = (req.fileLength / 1024.0 / 1024).ToString("F2") + " M";
                        }
                        else if (req.fileLength >= 1073741824)
                        {
                            filesizeLength = (req.fileLength / 1024.0 / 1024 / 1024).ToString("F2") + " G";
                        }

                        // 会话修改
                        MsgChat msgChat = new MsgChat();
                        msgChat.ConversationId = req.conversationId;
                        msgChat.ConversationIdNew = "";
                        // Builds a comma-separated member list from the recipient ids.
                        StringBuilder receiveIDString = new StringBuilder();

                        // recipientids
                        string recipientId = "";
                        foreach (string receive in req.recipientIds)
                        {
                            if (receive.StartsWith("3_"))
                            {
                                recipientId = receive.Replace("3_", "");
                            }
                            else
                            {
                                recipientId = receive;
                            }
                            receiveIDString.Append(recipientId + ",");
                        }

                        // Drops the trailing comma, so "12,34," becomes "12,34". This step needs
                        // at least one recipient id.
                        msgChat.Members = receiveIDString.ToString().Substring(0, receiveIDString.Length - 1);
                        msgChat.Type = 0;
                        // The conversation is named after the sender, looked up as a contact of
                        // the current user; the sender must exist as a contact for .Name to be
                        // read.
                        msgChat.Name = ContactDAL.GetContactById((int)req.senderId, CurrentUser.ContactId).Name;
                        msgChat.IsStaticGroup = false;
                        msgChat.NameType = 1;
                        msgChat.MsgToken = Convert.ToInt32(TxlConstants.MsgServerToken);
                        msgChat.ManagerId = Convert.ToInt64(req.senderId);

                        // The conversation and its member rows are inserted only when the main
                        // form does not already know this conversation id with these recipients.
                        if (!formM.IsExistConversation(req.conversationId, out _, req.recipientIds))
                        {
                            MsgChatDAL.AddConversation(msgChat, TxlConstants.ContactId);
                            //插入聊天成员表
                            var contacts = ContactDAL.GetAllById(TxlConstants.ContactId, msgChat.Members);
                            // The first-letter and full pinyin of the conversation name are
                            // computed once and copied onto every member row.
                            getPYHelper getpy = new getPYHelper();
                            string first = getpy.GetChineseSpell(msgChat.Name);//取出首字母
                            string full = getpy.Convert(msgChat.Name);//取出全拼
                            var contactslist = new System.Collections.Generic.List<ChatContacts>();
                            for (int i = 0; i < contacts.Count; i++)
                            {
                                ChatContacts item = new ChatContacts();
                                item.BelongContact = TxlConstants.ContactId;
                                item.ConversationId = msgChat.ConversationId;
                                item.ContactId = contacts[i].ContactId.ToString();
                                item.NamePyFirst = contacts[i].FirstNamePy;
                                item.NamePyFull = contacts[i].FullNamePy;
                                item.ChatPyFirstName = first;
                                item.ChatPyFullName = full;
                                // IsStaticGroup is set to false above, so each row gets
                                // msgChat.Type, which is "0" here.
                                if (msgChat.IsStaticGroup)
                                {
                                    item.Type = "2";
                                }
                                else
                                {
                                    item.Type = msgChat.Type.ToString();
                                }
                                item.ChineseName = contacts[i].Name;
                                item.ChineseGroupName = msgChat.Name;
                                contactslist.Add(item);
                            }

                            ChatContactsDAL.AddChatContacts(contactslist);
                        }

                        // Runs whether or not the conversation was just created.
                        MsgChatDAL.UpdateIsDeleteCon(CurrentUser.ContactId, req.conversationId);

                        ChatBoxContent contenturl = new ChatBoxContent();
                        // This is the directory shown for the received file. It uses the path
                        // stored for the contact, or BaseDirectory plus "FileReceive" when that
                        // path is empty.
                        string filePath = LoginDAL.GetFilePathById(TxlConstants.ContactId);

                        if (string.IsNullOrEmpty(filePath))
                        {
                            filePath = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                        }

                        contenturl.Text = filePath;

                        contenturl.filesize = filesizeLength;
                        // The record starts at 0 percent transferred with status 10. Later
                        // branches overwrite only the status field of this serialized object.
                        contenturl.transper = 0;
                        contenturl.usertype = 2;
                        contenturl.status = 10;
                        contenturl.filename = req.fileName;
                        contenturl.SendTime = DateTime.Now;

                        contenturl.ManagerId = req.senderId;

                        contenturl.ConversationId = req.conversationId;
                        
                        contenturl.UserName = ContactDAL.GetNameById(TxlConstants.ContactId, req.senderId.ToString());

                        MsgRecord msgRecord = new MsgRecord();
                        // The display object is stored serialized, as bytes, in the record. The
                        // opttype 1 and 2 branches read it back with BytesToObject, so both sides
                        // must keep the same ChatBoxContent shape.
                        msgRecord.Content = NetBits.ObjectToBytes(contenturl);
                        msgRecord.ConversationId = req.conversationId;
                        msgRecord.SpeakerId = req.senderId.ToString();
                        msgRecord.OccureTime = DateTime.Now;
                        // Stored as a type "5" record with the file's sourceid, which is how
                        // SelectFilePath finds it again in later branches.
                        msgRecord.Type = "5";
                        msgRecord.sourceid = req.sourceid;
                        msgRecord.Text = "";
                        msgRecord.msgid = req.msgId;

                        MsgRecordsDAL.AddRecord(msgRecord, TxlConstants.ContactId);

                        //书写会话记录
                        msgChat.IsTop = MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, msgRecord.ConversationId);
                        // The top flag and the do-not-disturb status are read before the summary
                        // row is deleted, so the rebuilt row keeps both values.
                        var isDisturb = LoginDAL.GetDisturbStatus(TxlConstants.ContactId, msgRecord.ConversationId);
                        // Deletes and re-adds the conversation's summary row, replacing it with
                        // one that points at this file message.
                        MsgChatDAL.DeleteMsgChatReByConversationId(msgRecord.ConversationId, formM.CurrentUser.ContactId);
                        MsgChatDAL.AddChatRe(msgRecord, msgChat, formM.CurrentUser.ContactId, formM.CurrentUser.Name, isDisturb);

                        this.formM.PushContactFileMessage(req.senderId.ToString(), VELLENO.Manager.websocket.MessageType.ContactFileMessage, contenturl);
                        
                        // Hands the same size text, directory, time and message id to the main
                        // form, so the two notifications show matching values.
                        formM.ThreadpWEBFileMsg(req.fileName, filesizeLength, req.conversationId, req.senderId, req.sourceid, msgRecord.OccureTime, filePath, req.msgId);
                    }
                    else if (req.opttype == 1) // 下载文件的处理
                    {
                        // Expects a record for this sourceid to exist already. An empty result
                        // makes records[0] throw, and the catch logs it.
                        List<MsgRecord> records = MsgRecordsDAL.SelectFilePath(req.sourceid, TxlConstants.ContactId);

                        ChatBoxContent content = (ChatBoxContent)NetBits.BytesToObject(records[0].Content);

                        // serverInfo must have the form "host:port"; without a colon,
                        // serverinfos[1] throws.
                        string[] serverinfos = req.serverInfo.Split(':');

                        // The local file is rebuilt from the stored directory and the leaf of the
                        // stored name, so a stored name that contains directories still resolves
                        // inside that directory. The first attempt passes 0 as the fifth argument.
                        bool isSuccess = this.formM.fsManager.startsend(serverinfos[0], Convert.ToInt32(serverinfos[1]), content.Text + "\\" + GetLeafName(content.filename), 0, req.sourceid, req.recipientIds, this.formM, req.conversationId);

                        if (!isSuccess)
                        {
                            ChatBoxContent contentget = new ChatBoxContent();

                            // Reloads the record instead of reusing content, so only the status
                            // changes, to 2, and the rest of the stored content is written back as
                            // it is.
                            MsgRecord msgrecord = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(req.sourceid), CurrentUser.ContactId)[0];
                            contentget = (ChatBoxContent)NetBits.BytesToObject(msgrecord.Content);
                            contentget.status = 2;
                            byte[] body = NetBits.ObjectToBytes(contentget);
                            MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(req.sourceid), CurrentUser.ContactId, body);

                            formM.ThreadpWEBFileFail("2", "0", req.sourceid, "");

                            #region 下载失败切换另外一台服务器
                            // Retries the same file against the server in TxlConstants, passing 1
                            // instead of 0 as the fifth argument.
                            isSuccess = this.formM.fsManager.startsend(TxlConstants.FileServerIP, Convert.ToInt32(TxlConstants.FileServerPort), content.Text + "\\" + GetLeafName(content.filename), 1, req.sourceid, req.recipientIds, this.formM, req.conversationId);

                            if (!isSuccess)
                            {
                                ChatBoxContent contentget2 = new ChatBoxContent();

                                // Applies the same reload and rewrite as the first failure, this
                                // time setting status 3 and sending the matching "3" notification.
                                MsgRecord msgrecord2 = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(req.sourceid), CurrentUser.ContactId)[0];
                                contentget2 = (ChatBoxContent)NetBits.BytesToObject(msgrecord2.Content);
                                contentget2.status = 3;
                                byte[] body2 = NetBits.ObjectToBytes(contentget2);
                                MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(req.sourceid), CurrentUser.ContactId, body2);

                                formM.ThreadpWEBFileFail("3", "0", req.sourceid, ""); 
                            }
                            #endregion
                        }
                    }
                    else if (req.opttype == 2)
                    {
                        ChatBoxContent contentget = new ChatBoxContent();

                        // Sets status 7 on the stored record and notifies the form with "7"; no
                        // transfer is started or stopped in this branch.
                        MsgRecord msgrecord = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(req.sourceid), CurrentUser.ContactId)[0];
                        contentget = (ChatBoxContent)NetBits.BytesToObject(msgrecord.Content);
                        contentget.status = 7;
                        byte[] body = NetBits.ObjectToBytes(contentget);
                        MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(req.sourceid), CurrentUser.ContactId, body);

                        formM.ThreadpWEBFileFail("7", "0", req.sourceid, "");
                    }
                    else if (req.opttype == 3)
                    {
                        // Stops an active send for this sourceid. No record or status is changed
                        // here.
                        formM.fsManager.stopsendfile(Convert.ToInt64(req.sourceid));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged and not rethrown. Steps that already ran, such as
                // the cache entry, the acknowledgement and database writes, stay in effect.
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
