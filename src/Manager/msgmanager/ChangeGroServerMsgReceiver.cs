/*
 * Handles an incoming group-change message that renames a discussion group for the current user.
 * It waits for the main form's page to load, then reads only the first entry of the change list.
 * It either updates the existing local conversation's name or creates its chat-contact rows and
 * chat record. It then stores a system message saying who renamed the group, rebuilds the
 * recent-chat row, and notifies the form. Every failure after the wait is caught and logged, and
 * any writes already made stay in place.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IPILib.Controls;
using IPIProtocol.msg;
using VELLENO.Manager.websocket;
using System.Threading;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Receiver for group-change messages, run through doDeliver by the base deliverer with the
    /// form and managers passed to the constructor.
    /// </summary>
    public class ChangeGroServerMsgReceiver : BaseMsgDeliver
    {
        public ChangeGroServerMsgReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract user)
            : base(form, ws, ctm, user)
        {

        }

        public override void doDeliver(object obj, IMWaitReq msg)
        {
            try
            {
                // Blocks this thread while formM.pageLoaded is 0, checking once a second, then waits
                // one more second, so this method must not run on the UI thread.
                while (formM.pageLoaded == 0)
                {
                    Thread.Sleep(1000);
                }
                Thread.Sleep(1000);
                // A null request is only logged and skipped, and this check happens after the
                // page-load wait.
                if (msg == null)
                {
                    LogHelper.ErrorLog("群组信息变更发送响应消息没有找到指定的请求....");
                    return;
                }
                //判断当前是否存在会话，如果存在就更改会话ChatContacts表的讨论组名称，如果不存在就生成一个会话
                bool isConversation = VELLENO.DAL.MsgChatDAL.GetISConversation(msg.groMsgChangeReq.list[0].conversationId, TxlConstants.ContactId);
                // Member ids are joined with commas, the trailing comma is cut off, and every "3_"
                // is removed. For example, {"3_12","3_34"} gives "3_12,3_34," then "12,34". An
                // empty array makes Substring get length -1 and throw, and the catch below logs
                // it.
                string selectids = "";
                // Two pinyin forms of the new group name are computed once and reused for the
                // update branch and for every new chat-contact row.
                VELLENO.Helper.getPYHelper pyHelper = new VELLENO.Helper.getPYHelper();
                string chatPyFirstName = pyHelper.GetChineseSpell(msg.groMsgChangeReq.list[0].imGroupName);
                string chatPyFullName = pyHelper.Convert(msg.groMsgChangeReq.list[0].imGroupName);
                for (int i = 0; i < msg.groMsgChangeReq.list[0].recipientIds.Length; i++)
                {
                    selectids = selectids + msg.groMsgChangeReq.list[0].recipientIds[i] + ",";
                }
                selectids = selectids.Substring(0, selectids.Length - 1);
                selectids = selectids.Replace("3_", "");
                #region 创建会话
                if (isConversation)
                {
                    VELLENO.DAL.MsgChatDAL.UpdateChatName(msg.groMsgChangeReq.list[0].conversationId, TxlConstants.ContactId, msg.groMsgChangeReq.list[0].imGroupName, msg.groMsgChangeReq.list[0].imGroupNameType);
                    VELLENO.DAL.ChatContactsDAL.UpdateChatContacts(msg.groMsgChangeReq.list[0].conversationId, chatPyFirstName, chatPyFullName, TxlConstants.ContactId, msg.groMsgChangeReq.list[0].imGroupName);
                }
                else
                {
                    // Builds one chat-contact row, of type "2", for each contact the DAL returns
                    // for the joined ids. The conversation's chat-name record is added after these
                    // rows.
                    List<VELLENO.Model.Contract> contacts = VELLENO.DAL.ContactDAL.GetAllById(TxlConstants.ContactId, selectids);
                    List<VELLENO.Model.ChatContacts> l_selectContract = new List<VELLENO.Model.ChatContacts>();
                    for (int i = 0; i < contacts.Count; i++)
                    {
                        VELLENO.Model.ChatContacts newmychat = new VELLENO.Model.ChatContacts();
                        newmychat.BelongContact = TxlConstants.ContactId;
                        newmychat.ConversationId = msg.groMsgChangeReq.list[0].conversationId;
                        newmychat.ContactId = contacts[i].ContactId.ToString();
                        newmychat.NamePyFirst = contacts[i].FirstNamePy;
                        newmychat.NamePyFull = contacts[i].FullNamePy;
                        newmychat.ChatPyFirstName = chatPyFirstName;
                        newmychat.ChatPyFullName = chatPyFullName;
                        newmychat.Type = "2";
                        newmychat.ChineseName = contacts[i].Name;
                        newmychat.ChineseGroupName = msg.groMsgChangeReq.list[0].imGroupName;
                        l_selectContract.Add(newmychat);
                    }
                    VELLENO.DAL.ChatContactsDAL.AddChatContacts(l_selectContract);

                    string msgToken = TxlConstants.MsgServerToken.ToString();
                    DateTime nowTime = DateTime.Now;
                    VELLENO.DAL.MsgChatDAL.AddChatName(msg.groMsgChangeReq.list[0].conversationId, TxlConstants.ContactId, msg.groMsgChangeReq.list[0].imGroupName, msg.groMsgChangeReq.list[0].imGroupNameType, selectids, msgToken, nowTime, msg.groMsgChangeReq.list[0].senderId);
                }
                #endregion
                // The notice reads "<sender name> renamed the discussion group to <new name>". It
                // is serialized to bytes for the message record of type "4", and its Text and
                // Title are read back by deserializing those bytes below.
                ChatBoxContent contentBoxContent = new ChatBoxContent();

                VELLENO.Model.MsgRecord mrd = new VELLENO.Model.MsgRecord();
                contentBoxContent.SendTime = System.DateTime.Now;
                mrd.ConversationId = msg.groMsgChangeReq.list[0].conversationId;
                mrd.SpeakerId = msg.groMsgChangeReq.list[0].senderId.ToString();
                string senderName = VELLENO.DAL.ContactDAL.GetNameById(TxlConstants.ContactId, msg.groMsgChangeReq.list[0].senderId.ToString());
                contentBoxContent.Text = senderName + "修改讨论组名为" + msg.groMsgChangeReq.list[0].imGroupName;
                mrd.Content = IPIUtility.NetBits.ObjectToBytes(contentBoxContent);
                mrd.OccureTime = System.DateTime.Now;
                mrd.Type = "4";
                mrd.msgid = "";
                mrd.model = 0;
                mrd.Text = "";
                VELLENO.DAL.MsgRecordsDAL.AddRecord(mrd, TxlConstants.ContactId);
                VELLENO.Model.ConModel ConModel = new VELLENO.Model.ConModel();

                ConModel.Name = msg.groMsgChangeReq.list[0].imGroupName;
                ConModel.ConversationId = mrd.ConversationId;
                // The {0:u} format item is ignored because its argument is already a string, so
                // the value is the time in yyyy-MM-dd HH:mm:ss.fff form.
                ConModel.OccureTime = string.Format("{0:u}", mrd.OccureTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                ConModel.Content = ((ChatBoxContent)(IPIUtility.NetBits.BytesToObject(mrd.Content))).Text;
                ConModel.Type = mrd.Type;
                ConModel.NameType = Convert.ToInt32(msg.groMsgChangeReq.list[0].imGroupNameType);
                ConModel.ManagerId = msg.groMsgChangeReq.list[0].senderId;
                ConModel.IsStaticGroup = "false";
                ConModel.model = mrd.model;
                ConModel.Title = ((ChatBoxContent)(IPIUtility.NetBits.BytesToObject(mrd.Content))).Title;
                ConModel.SpeakerId = mrd.SpeakerId;
                ConModel.IsTop = Convert.ToInt32(VELLENO.DAL.MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, mrd.ConversationId));
                ConModel.MyContactId = formM.CurrentUser.ContactId;
                ConModel.MyName = formM.CurrentUser.Name;
                ConModel.ContactId = selectids;
                // The disturb status is read before the old recent-chat row for this conversation
                // is deleted, and it is then passed into the row that AddChatReS writes.
                string disturbStatus = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, mrd.ConversationId);
                VELLENO.DAL.MsgChatDAL.DeleteMsgChatReByConversationId(mrd.ConversationId, formM.CurrentUser.ContactId);
                VELLENO.DAL.MsgChatDAL.AddChatReS(ConModel, formM.CurrentUser.ContactId, formM.CurrentUser.Name, disturbStatus);
                string managerId = VELLENO.DAL.MsgChatDAL.GetManagerId(TxlConstants.ContactId, msg.groMsgChangeReq.list[0].conversationId);
                // The form is given the new name, conversation, sender, member ids and the manager
                // id just read, so that it can update its display.
                formM.ThreadpUpdateGroSuccess(msg.groMsgChangeReq.list[0].imGroupName, msg.groMsgChangeReq.list[0].conversationId, msg.groMsgChangeReq.list[0].senderId.ToString(), selectids, managerId);

            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("讨论组信息变更（本人）" + ex);
            }
        }
    }
}
