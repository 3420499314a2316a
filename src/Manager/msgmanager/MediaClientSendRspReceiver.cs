/*
 * Handles the server's reply to a media send request by matching it with its pending request,
 * `msg`. When the reply's result is 1 and the request type is 1 (voice or file) or 12 (short
 * video), it makes sure the conversation exists locally, creating it and its member rows if
 * needed. It then restores the conversation if deleted, stores the sent message record, rebuilds
 * the chat-list entry and tells the main form the message was sent. A result of 1 with any other
 * type does nothing, and any other result marks the message as failed. Exceptions are logged and
 * not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using VELLENO.Model;

using VELLENO.Manager.websocket;

using IPIUtility;

using VELLENO.DAL;

using VELLENO.Helper;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// TCP服务器发送文件响应
    /// </summary>
    public class MediaClientSendRspReceiver : BaseMsgDeliver
    {

        /// <summary>
        /// Hands every dependency to `BaseMsgDeliver`; the `formM` and `CurrentUser` members used
        /// below come from that base, not from this class.
        /// </summary>
        public MediaClientSendRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm,user)
        {
        }

        /// <summary>
        /// `obj` is the server reply read dynamically, so `obj.result` is bound at runtime and a
        /// missing member throws inside the try, where it is only logged; `msg` is the request this
        /// reply answers.
        /// </summary>
        public override void doDeliver(dynamic obj,IMWaitReq msg)
        {
            try
            {
                // A null request means no pending send matched the reply; returning here calls
                // neither `ThreadpSendSuccess` nor `ThreadpSendFail`, so the form keeps whatever
                // state it showed.
                if (msg == null)
                {
                    LogHelper.ErrorLog("消息发送响应消息没有找到指定的请求....");
                    return;
                }

                // Only a result of exactly 1 counts as success; every other value goes to the
                // failure branch at the bottom.
                if (obj.result == 1)
                {

                    #region  发送语音 发送文件
                    if (msg.type == 1)
                    {
                        MsgChat chat = new MsgChat();
                        // This content object is later serialized into the stored record, so the
                        // fields set on it become the saved message body.
                        IPILib.Controls.ChatBoxContent v_content = new IPILib.Controls.ChatBoxContent();
                        v_content.UserName = this.CurrentUser.Name;  
                        v_content.SendTime = System.DateTime.Now;
                        v_content.ManagerId = Convert.ToInt32(this.CurrentUser.ContactId);


                        // The message text is the address of the uploaded file, taken from the
                        // request's `ImageAddress`.
                        v_content.Text = msg.ImageAddress;

                        chat.ConversationId = msg.conversationId;
                        chat.ConversationIdNew = "";
                        chat.IsStaticGroup = false;

                        System.Text.StringBuilder v_sb = new System.Text.StringBuilder();
                        string contactId = "";
                        // Builds the comma-separated member list from the request's contacts,
                        // removing the "3_" marker, so "3_1024" becomes "1024" and "88" stays
                        // "88".
                        foreach (string vid in msg.Qcontacts)
                        {
                            if (vid.StartsWith("3_"))
                            {
                                contactId = vid.Replace("3_", "");
                            }
                            else
                            {
                                contactId = vid;
                            }
                            v_sb.Append(contactId + ",");
                        }
                        // Removes the trailing comma: ["3_7","9"] gives "7,9". With no contacts
                        // the builder is empty, Substring gets length -1 and throws, and the catch
                        // only logs it.
                        chat.Members = v_sb.ToString().Substring(0, v_sb.Length - 1); //成员Id，以逗号分隔
                        chat.NameType = 1; //默认名称、简称

                        // An underscore in the conversation id is treated as a one-to-one chat
                        // (Type 0, friend's name); anything else is a group (Type 1, discussion
                        // group name).
                        if (msg.conversationId.Contains("_"))
                        {
                            chat.Type = 0;
                            chat.Name = msg.FriendName;
                        }
                        else
                        {
                            chat.Type = 1;
                            chat.Name = msg.DiscussGroupName;
                        }

                        // A zero `managerId` on the request falls back to the current user's
                        // contact id; a non-numeric value makes Convert.ToInt32 throw.
                        if (Convert.ToInt32(msg.managerId) != 0)
                        {
                            chat.ManagerId = Convert.ToInt32(msg.managerId);
                        }
                        else
                        {
                            chat.ManagerId = Convert.ToInt32(this.CurrentUser.ContactId);
                        }

                        // The request's token is stored as the conversation's integer token, so it
                        // must convert to Int32.
                        chat.MsgToken = Convert.ToInt32(msg.token); //消息的唯一标识

                        long conId = 0;
                        // Only when no conversation matches the id, contacts and user are the
                        // conversation row and its member rows written; an existing conversation
                        // is reused unchanged.
                        if (!MsgSessionHelper.IsExistConversation(msg.conversationId, out conId, msg.Qcontacts, this.CurrentUser)) //判断是否已存在对话
                        {
                            MsgChatDAL.AddConversation(chat, CurrentUser.ContactId); //会话表
                            //加入聊天人员
                            List<Contract> v_alls = ContactDAL.GetAllById(TxlConstants.ContactId, chat.Members);
                            // Pinyin for the chat name is computed once and copied into every
                            // member row so rows can be searched by the chat's spelling.
                            VELLENO.Helper.getPYHelper v_helper = new VELLENO.Helper.getPYHelper();
                            string chatfirstpy = v_helper.GetChineseSpell(chat.Name);
                            string chatfullpy = v_helper.Convert(chat.Name);
                            List<VELLENO.Model.ChatContacts> v_chatcontacts = new List<VELLENO.Model.ChatContacts>();
                            //记录聊天人(人与群操作)
                            for (int di = 0; di < v_alls.Count; di++)
                            {
                                // One row per contact that `GetAllById` returned for the member
                                // string; ids it does not find get no row.
                                VELLENO.Model.ChatContacts v_temp = new VELLENO.Model.ChatContacts();
                                v_temp.BelongContact = TxlConstants.ContactId;
                                v_temp.ConversationId = chat.ConversationId;
                                v_temp.ContactId = v_alls[di].ContactId.ToString();
                                v_temp.NamePyFirst = v_alls[di].FirstNamePy;
                                v_temp.NamePyFull = v_alls[di].FullNamePy;
                                v_temp.ChatPyFirstName = chatfirstpy;
                                v_temp.ChatPyFullName = chatfullpy;
                                // `IsStaticGroup` was set to false above, so in this branch rows
                                // take the chat's own Type, "0" or "1".
                                if (chat.IsStaticGroup)
                                {
                                    v_temp.Type = "2";
                                }
                                else
                                {
                                    v_temp.Type = chat.Type.ToString();
                                }
                                v_temp.ChineseName = v_alls[di].Name;
                                v_temp.ChineseGroupName = chat.Name;
                                v_chatcontacts.Add(v_temp);
                            }
                            VELLENO.DAL.ChatContactsDAL.AddChatContacts(v_chatcontacts);
                        }

                        // Runs whether or not the conversation was just created, so a conversation
                        // the user deleted reappears after sending into it.
                        VELLENO.DAL.MsgChatDAL.UpdateIsDeleteCon(this.CurrentUser.ContactId,msg.conversationId); //恢复当前会话（若删除）

                        v_content.ConversationId = msg.conversationId;
                        // Same value as `msg.conversationId`, since `chat.ConversationId` was
                        // copied from it above.
                        string conversationId = chat.ConversationId;
                        //添加消息记录
                        MsgRecord v_msgRecord = new MsgRecord();
                        v_msgRecord.Id = null;
                        // Record Type is "2" for this voice/file branch, versus "1" in the
                        // short-video branch.
                        v_msgRecord.Type = "2";
                        v_msgRecord.ConversationId = msg.conversationId;
                        // The whole content object is serialized to bytes by `NetBits`, and those
                        // bytes are the record's stored body.
                        v_msgRecord.Content = NetBits.ObjectToBytes(v_content);
                        v_msgRecord.OccureTime = v_content.SendTime;
                        // The send time is formatted as 24-hour "yyyy-MM-dd HH:mm:ss", losing
                        // milliseconds, and this string is what the form receives on success.
                        string timestr = v_msgRecord.OccureTime.ToString("yyyy-MM-dd HH:mm:ss");
                        
                        v_msgRecord.SpeakerId = this.CurrentUser.ContactId.ToString();
                        v_msgRecord.msgid = msg.msgid;
                        v_msgRecord.model = msg.model;
                        v_msgRecord.Text = "";
                        // The sender's own message is stored with `AudioIsRead` set to "1".
                        v_msgRecord.AudioIsRead = "1";

                        MsgRecordsDAL.AddRecord(v_msgRecord,CurrentUser.ContactId);

                        // Pin state and do-not-disturb status are read before the chat-list row is
                        // deleted, so the rebuilt row keeps them.
                        chat.IsTop = MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, v_msgRecord.ConversationId);
                       string isDisturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId,v_msgRecord.ConversationId);
                        // Deleting before adding leaves one chat-list row per conversation for
                        // this user, holding the newest record.
                        VELLENO.DAL.MsgChatDAL.DeleteMsgChatReByConversationId(v_msgRecord.ConversationId,formM.CurrentUser.ContactId);
                        MsgChatDAL.AddChatRe(v_msgRecord, chat, formM.CurrentUser.ContactId, formM.CurrentUser.Name, isDisturb);

                        //重置该消息的状态为已发送
                        formM.ThreadpSendSuccess(msg.WEBguid, conversationId, timestr, msg.msgid);
                        // Only records whose model is 1 also get `flashTime` called with "0" for
                        // their message id.
                        if (v_msgRecord.model == 1)
                        {
                            formM.flashTime(v_msgRecord.msgid, "0");
                        }
                        
                    }

                    #endregion

                    #region 发送短视频
                    else if (msg.type == 12)
                    {
                        // Mirrors the voice/file branch step for step; it differs only in setting
                        // `AudioTime` from the request and storing record Type "1".
                        MsgChat chat = new MsgChat();
                        IPILib.Controls.ChatBoxContent v_content = new IPILib.Controls.ChatBoxContent();
                        v_content.UserName = this.CurrentUser.Name;  
                        v_content.SendTime = System.DateTime.Now;
                        v_content.ManagerId = Convert.ToInt32(this.CurrentUser.ContactId);

                        
                        v_content.Text = msg.ImageAddress;

                        
                        // The duration from the request's `second` value is carried on the content
                        // as a string.
                        v_content.AudioTime = msg.second.ToString();



                        chat.ConversationId = msg.conversationId;
                        chat.ConversationIdNew = "";
                        chat.IsStaticGroup = false;

                        System.Text.StringBuilder v_sb = new System.Text.StringBuilder();
                        string contactId = "";
                        foreach (string vid in msg.Qcontacts)
                        {
                            if (vid.StartsWith("3_"))
                            {
                                contactId = vid.Replace("3_", "");
                            }
                            else
                            {
                                contactId = vid;
                            }
                            v_sb.Append(contactId + ",");
                        }
                        // Same trimming as the other branch, so an empty contact list throws here
                        // too and is only logged.
                        chat.Members = v_sb.ToString().Substring(0, v_sb.Length - 1); //成员Id，以逗号分隔
                        chat.NameType = 1; //默认名称、简称

                        if (msg.conversationId.Contains("_"))
                        {
                            chat.Type = 0;
                            chat.Name = msg.FriendName;
                        }
                        else
                        {
                            chat.Type = 1;
                            chat.Name = msg.DiscussGroupName;
                        }

                        if (Convert.ToInt32(msg.managerId) != 0)
                        {
                            chat.ManagerId = Convert.ToInt32(msg.managerId);
                        }
                        else
                        {
                            chat.ManagerId = Convert.ToInt32(this.CurrentUser.ContactId);
                        }

                        chat.MsgToken = Convert.ToInt32(msg.token); //消息的唯一标识

                        long conId = 0;
                        // As in the other branch, conversation and member rows are written only
                        // when no matching conversation exists.
                        if (!MsgSessionHelper.IsExistConversation(msg.conversationId, out conId, msg.Qcontacts, this.CurrentUser)) //判断是否已存在对话
                        {
                            MsgChatDAL.AddConversation(chat, CurrentUser.ContactId); //会话表
                            //加入聊天人员
                            List<Contract> v_alls = ContactDAL.GetAllById(TxlConstants.ContactId, chat.Members);
                            VELLENO.Helper.getPYHelper v_helper = new VELLENO.Helper.getPYHelper();
                            string chatfirstpy = v_helper.GetChineseSpell(chat.Name);
                            string chatfullpy = v_helper.Convert(chat.Name);
                            List<VELLENO.Model.ChatContacts> v_chatcontacts = new List<VELLENO.Model.ChatContacts>();
                            //记录聊天人(人与群操作)
                            for (int di = 0; di < v_alls.Count; di++)
                            {
                                VELLENO.Model.ChatContacts v_temp = new VELLENO.Model.ChatContacts();
                                v_temp.BelongContact = TxlConstants.ContactId;
                                v_temp.ConversationId = chat.ConversationId;
                                v_temp.ContactId = v_alls[di].ContactId.ToString();
                                v_temp.NamePyFirst = v_alls[di].FirstNamePy;
                                v_temp.NamePyFull = v_alls[di].FullNamePy;
                                v_temp.ChatPyFirstName = chatfirstpy;
                                v_temp.ChatPyFullName = chatfullpy;
                                if (chat.IsStaticGroup)
                                {
                                    v_temp.Type = "2";
                                }
                                else
                                {
                                    v_temp.Type = chat.Type.ToString();
                                }
                                v_temp.ChineseName = v_alls[di].Name;
                                v_temp.ChineseGroupName = chat.Name;
                                v_chatcontacts.Add(v_temp);
                            }
                            VELLENO.DAL.ChatContactsDAL.AddChatContacts(v_chatcontacts);
                        }

                        // Restores the conversation for this user even when it already existed.
                        VELLENO.DAL.MsgChatDAL.UpdateIsDeleteCon(this.CurrentUser.ContactId,msg.conversationId); //恢复当前会话（若删除）

                        v_content.ConversationId = msg.conversationId;
                        string conversationId = chat.ConversationId;
                        //添加消息记录
                        MsgRecord v_msgRecord = new MsgRecord();
                        v_msgRecord.Id = null;
                        // Record Type "1" marks this as the short-video record, unlike the "2"
                        // used for voice and file.
                        v_msgRecord.Type = "1";
                        v_msgRecord.ConversationId = msg.conversationId;
                        v_msgRecord.Content = NetBits.ObjectToBytes(v_content);
                        v_msgRecord.OccureTime = v_content.SendTime;
                        string timestr = v_msgRecord.OccureTime.ToString("yyyy-MM-dd HH:mm:ss");
                        
                        v_msgRecord.SpeakerId = this.CurrentUser.ContactId.ToString();
                        v_msgRecord.msgid = msg.msgid;
                        v_msgRecord.model = msg.model;
                        v_msgRecord.Text = "";
                        v_msgRecord.AudioIsRead = "1";

                        MsgRecordsDAL.AddRecord(v_msgRecord,CurrentUser.ContactId);

                        // Pin and disturb state are read before the delete below so the rebuilt
                        // chat-list row keeps them.
                        chat.IsTop = MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, v_msgRecord.ConversationId);
                       string isDisturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId,v_msgRecord.ConversationId);
                        VELLENO.DAL.MsgChatDAL.DeleteMsgChatReByConversationId(v_msgRecord.ConversationId,formM.CurrentUser.ContactId);
                        MsgChatDAL.AddChatRe(v_msgRecord, chat, formM.CurrentUser.ContactId, formM.CurrentUser.Name, isDisturb);

                        //重置该消息的状态为已发送
                        formM.ThreadpSendSuccess(msg.WEBguid, conversationId, timestr, msg.msgid);
                        // As above, only model 1 triggers `flashTime` with "0".
                        if (v_msgRecord.model == 1)
                        {
                            formM.flashTime(v_msgRecord.msgid, "0");
                        }
                        
                    }
                    #endregion


                }
                else
                {
                    // On any result other than 1 the form is told the send failed, identified only
                    // by message id; nothing is written to storage.
                    formM.ThreadpSendFail(null, null, null, msg.msgid);
                }

            }
            catch (Exception ex)
            {
                // An exception in either branch is logged with its full text, but no success or
                // failure callback is made, so the form keeps the message's previous state.
                LogHelper.ErrorLog(ex.ToString());
            }
        }



    }
}
