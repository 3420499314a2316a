/*
 * Handles the server's reply to a chat message this client sent, matched to its pending request
 * msg. On a result of 1 it builds a conversation from the request, and if the conversation is not
 * known locally it stores the conversation and one contact row per member. It then stores the sent
 * text as a message record, rebuilds the conversation's recent-chat entry, and tells the main form
 * the send succeeded. Any other result, or an exception while storing, is reported to the form as
 * a failure by msgid; errors outside that are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Security.Cryptography;
using log4net;
using IPILib.Controls;
using IPIProtocol.msg;
using IPIUtility;
using IPILib;
using VELLENO.Model;
using VELLENO.DAL;
using System.Runtime.InteropServices;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using System.Net.WebSockets;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using IPIProtocol;
using Newtonsoft.Json;

namespace VELLENO.Manager.msgmanager
{
    public class ClientSendRspReceiver : BaseMsgDeliver
    {
        public ClientSendRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // A reply with no matching pending request is logged and dropped without notifying
                // the form, so the message's send state is left as it was.
                if (msg == null)
                {
                    LogHelper.ErrorLog("消息发送响应消息没有找到指定的请求....");
                    return;
                }

                // obj is dynamic, so result is resolved at runtime; if the member is absent the
                // exception reaches the outer catch, which only logs.
                if (obj.result == 1)
                {
                    try
                    {
                        MsgChat mc = new MsgChat();
                        long conId;
                        ChatBoxContent txtContent = new ChatBoxContent();

                        txtContent.UserName = CurrentUser.Name;
                        txtContent.SendTime = DateTime.Now;
                        txtContent.ManagerId = Convert.ToInt32(CurrentUser.ContactId);
                        txtContent.Text = msg.content;

                        mc.ConversationId = msg.conversationId;
                        mc.ConversationIdNew = msg.conversationIdNew;
                        mc.IsStaticGroup = false;
                        System.Text.StringBuilder stbMembers = new System.Text.StringBuilder();
                        string contactId = "";
                        // Members becomes a comma list of contact ids, with Replace removing every
                        // "3_" from entries that start with it, e.g. ["3_15","22"] gives "15,22,".
                        foreach (string s in msg.Qcontacts)
                        {
                            if (s.StartsWith("3_"))
                            {
                                contactId = s.Replace("3_", "");
                            }
                            else
                            {
                                contactId = s;
                            }
                            stbMembers.Append(contactId + ",");
                        }
                        // Substring drops the trailing comma, turning "15,22," into "15,22"; an
                        // empty Qcontacts makes this Substring(0, -1), which throws and is
                        // reported as a send failure by the inner catch.
                        mc.Members = stbMembers.ToString().Substring(0, stbMembers.Length - 1);
                        mc.NameType = 1;
                        // A conversation id containing an underscore is treated as a one-to-one
                        // chat named after the friend; any other id is a group named after the
                        // discussion group.
                        if (msg.conversationId.Contains("_"))//单聊
                        {
                            mc.Type = 0;
                            mc.Name = msg.FriendName;
                        }
                        else
                        {
                            mc.Type = 1;
                            mc.Name = msg.DiscussGroupName;
                        }
                        // A nonzero managerId from the request wins, and zero falls back to the
                        // current user's contact id; non-numeric text makes Convert.ToInt32 throw
                        // into the inner catch.
                        if (Convert.ToInt32(msg.managerId) != 0)
                        {
                            mc.ManagerId = Convert.ToInt32(msg.managerId);
                        }
                        else
                        {
                            mc.ManagerId = Convert.ToInt32(CurrentUser.ContactId);
                        }
                        mc.MsgToken = Convert.ToInt32(msg.token);
                            // Only a conversation not yet known locally gets a conversation row
                            // and member rows; an existing one goes straight to storing the
                            // message.
                            if (!MsgSessionHelper.IsExistConversation(msg.conversationId, out conId,msg.Qcontacts, CurrentUser))
                            {
                                MsgChatDAL.AddConversation(mc, CurrentUser.ContactId);
                                // One ChatContacts row is made per contact returned for the
                                // Members list, each carrying that member's name spellings plus
                                // spellings computed once from the conversation name.
                                List<Contract> conts = ContactDAL.GetAllById(TxlConstants.ContactId, mc.Members);
                                getPYHelper cpHelper = new getPYHelper();
                                string firstPinYin = cpHelper.GetChineseSpell(mc.Name);
                                string fullPinYin = cpHelper.Convert(mc.Name);
                                List<ChatContacts> lstCts = new List<ChatContacts>();
                                for (int i = 0; i < conts.Count; i++)
                                {
                                    ChatContacts ct = new ChatContacts();
                                    ct.BelongContact = TxlConstants.ContactId;
                                    ct.ConversationId = mc.ConversationId;
                                    ct.ContactId = conts[i].ContactId.ToString();
                                    ct.NamePyFirst = conts[i].FirstNamePy;
                                    ct.NamePyFull = conts[i].FullNamePy;
                                    ct.ChatPyFirstName = firstPinYin;
                                    ct.ChatPyFullName = fullPinYin;
                                    // IsStaticGroup was set false above, so in this flow Type
                                    // always comes from mc.Type, giving "0" or "1".
                                    if (mc.IsStaticGroup == true)
                                    {
                                        ct.Type = "2";
                                    }
                                    else
                                    {
                                        ct.Type = mc.Type.ToString();
                                    }
                                    ct.ChineseName = conts[i].Name;
                                    ct.ChineseGroupName = mc.Name;
                                    lstCts.Add(ct);
                                }
                                ChatContactsDAL.AddChatContacts(lstCts);
                            }

                            // Runs for every successful send, whether the conversation was just
                            // created or already existed, before the message record is added.
                            MsgChatDAL.UpdateIsDeleteCon(CurrentUser.ContactId, msg.conversationId);
                            txtContent.ConversationId = msg.conversationId;

                            string conversationId = msg.conversationId;
                            MsgRecord txtRecord = new MsgRecord();
                            txtRecord.Id = null;
                            txtRecord.ConversationId = msg.conversationId;
                            txtRecord.Type = "0";
                            // The whole ChatBoxContent is serialized into Content while Text keeps
                            // a plain copy; OccureTime reuses SendTime so the stored record and
                            // the time string sent to the form agree.
                            txtRecord.Content = NetBits.ObjectToBytes(txtContent);
                            txtRecord.OccureTime = txtContent.SendTime;
                            // 24-hour format, so an afternoon send is written with hours 13 to 23
                            // rather than AM/PM.
                            string occureTime = txtRecord.OccureTime.ToString("yyyy-MM-dd HH:mm:ss");
                            txtRecord.SpeakerId = CurrentUser.ContactId.ToString();
                            txtRecord.msgid = msg.msgid;
                            txtRecord.model = msg.model;
                            txtRecord.Text = txtContent.Text;
                            txtRecord.AudioIsRead = "1";
                            MsgRecordsDAL.AddRecord(txtRecord, CurrentUser.ContactId);
                            mc.IsTop = MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, txtRecord.ConversationId);
                            string isDisturb = LoginDAL.GetDisturbStatus(TxlConstants.ContactId, txtRecord.ConversationId);
                            // The recent-chat entry is deleted and then re-added from this record,
                            // carrying the top flag and disturb status read just before.
                            MsgChatDAL.DeleteMsgChatReByConversationId(txtRecord.ConversationId, formM.CurrentUser.ContactId);
                            MsgChatDAL.AddChatRe(txtRecord, mc, formM.CurrentUser.ContactId, formM.CurrentUser.Name, isDisturb);
                            // Success is reported only after every store call above has returned;
                            // an exception in any of them skips this and reports failure instead.
                            formM.ThreadpSendSuccess(msg.WEBguid, conversationId, occureTime, msg.msgid);
                            // For a record whose model is 1 the form's flashTime is also called
                            // with the msgid and "0".
                            if (txtRecord.model == 1)
                            {
                                formM.flashTime(txtRecord.msgid, "0");
                            }
                    }
                    catch
                    {
                        // Failure is reported with only the msgid; the other three arguments are
                        // null.
                        formM.ThreadpSendFail(null, null, null, msg.msgid);
                    }
                }
                else
                {
                    formM.ThreadpSendFail(null, null, null, msg.msgid);
                }
            }
            catch (Exception ex)
            {
                // Only errors outside the inner try reach here, such as a null-request check
                // failing on obj, and they are logged without notifying the form.
                LogHelper.ErrorLog("发送文字成功返回：" + ex);
            }
        }
    }
}
