/*
 * Handles a full static-group list pushed over the websocket and mirrors it into local storage for
 * the current contact (TxlConstants.ContactId). It first acknowledges the message, then turns each
 * received group into a StaticGroupMsg and per-member ChatContacts rows. Stored group chats whose
 * conversation id matches no received group are deleted, chat names are updated, and the group and
 * group-member tables are cleared and refilled from the same list.
 */
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol.msg;
using System;
using System.Collections.Generic;
using System.Text;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 固定群组
    /// </summary>
    public class StaticGroupFullReqReceiver : BaseMsgDeliver
    {
        public StaticGroupFullReqReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // The reply is sent before any processing and echoes the incoming seq, so the
                // acknowledgment goes out even if the sync below fails.
                GroupFullRsp rsp = new GroupFullRsp();
                rsp.cmd = 33095;
                rsp.seq = obj.seq;
                rsp.result = 1;
                this.wsm.send(rsp);
                List<StaticGroupMsg> groupMsgList = new List<StaticGroupMsg>();
                if (obj != null && obj.groupList.Count > 0)
                {
                    // Temporary chat contacts for the current contact are cleared before being
                    // rebuilt; this only happens when at least one group arrived.
                    VELLENO.DAL.ChatContactsDAL.DeleteChatContactsTemp(TxlConstants.ContactId);
                    List<ChatContacts> chatContactsList = new List<ChatContacts>();
                    for (int i = 0; obj.groupList.Count > i; i++)
                    {
                        StaticGroupMsg groupMsg = new StaticGroupMsg();
                        groupMsg.groupId = obj.groupList[i].groupId;
                        groupMsg.groupName = obj.groupList[i].groupName;
                        groupMsg.managerId = obj.groupList[i].managerId;
                        string strDate = obj.groupList[i].createTime;
                        // createTime must be a 14-digit yyyyMMddHHmmss string; any other form
                        // throws, which ends the whole sync through the catch below.
                        groupMsg.createTime = DateTime.ParseExact(strDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                        int[] memberIds = obj.groupList[i].memberList.ToObject<int[]>();
                        // tar and the members string are filled in the same loop from memberIds,
                        // so both keep the member order as received.
                        groupMsg.tar = new long[obj.groupList[i].memberList.Count];
                        for (int m = 0; m < obj.groupList[i].memberList.Count; m++)
                        {
                            groupMsg.members = groupMsg.members + memberIds[m] + ",";
                            groupMsg.tar[m] = memberIds[m];
                        }
                        // Drops the trailing comma, so members 101 and 102 give "101,102". A group
                        // with no members gives "".
                        groupMsg.members = (groupMsg.members ?? "").TrimEnd(',');
                        groupMsgList.Add(groupMsg);
                        // Only members returned by this lookup get a ChatContacts row, and all
                        // rows of a group share the pinyin computed once below.
                        List<VELLENO.Model.Contract> cList = VELLENO.DAL.ContactDAL.GetAllById(TxlConstants.ContactId, groupMsg.members);
                        getPYHelper gp = new getPYHelper();
                        string chatPyFirstName = gp.GetChineseSpell(groupMsg.groupName);
                        string chatPyFullName = gp.Convert(groupMsg.groupName);
                        for (int j = 0; j < cList.Count; j++)
                        {
                            ChatContacts model = new ChatContacts();
                            model.BelongContact = TxlConstants.ContactId;
                            model.ConversationId = groupMsg.groupId.ToString();
                            model.ContactId = cList[j].ContactId.ToString();
                            model.NamePyFirst = cList[j].FirstNamePy;
                            model.NamePyFull = cList[j].FullNamePy;
                            model.ChatPyFirstName = chatPyFirstName;
                            model.ChatPyFullName = chatPyFullName;
                            model.Type = "2";
                            model.ChineseName = cList[j].Name;
                            model.ChineseGroupName = groupMsg.groupName;
                            chatContactsList.Add(model);
                        }
                    }
                    // Rows for all groups are written in one call after the loop, so a failure in
                    // any group leaves none added while the temporary rows are already deleted.
                    VELLENO.DAL.ChatContactsDAL.AddChatContacts(chatContactsList);
                }
                List<IPIProtocol.msg.StaticGroupFullMsg> listDbChats = new List<IPIProtocol.msg.StaticGroupFullMsg>();
                List<IPIProtocol.msg.StaticGroupFullMsg> listDeleteChats = new List<IPIProtocol.msg.StaticGroupFullMsg>();
                listDbChats = VELLENO.DAL.MsgChatDAL.GetMembersGroupList(TxlConstants.ContactId);
                // listDeleteChats and listDbChats refer to the same list, so each Remove below
                // also shrinks the list the inner loop walks.
                listDeleteChats = listDbChats;
                for (int m = 0; m < groupMsgList.Count; m++)
                {
                    for (int n = 0; n < listDbChats.Count; n++)
                    {
                        if (groupMsgList[m].groupId.ToString() == listDbChats[n].ConversationId)
                        {
                            listDeleteChats.Remove(listDbChats[n]);
                        }
                    }
                }
                // Chats left after removing those matched by a received group id are deleted.
                if (listDeleteChats.Count > 0)
                {
                    VELLENO.DAL.MsgChatDAL.DeleteMsgChat(listDeleteChats, TxlConstants.ContactId);
                }
                VELLENO.DAL.MsgChatDAL.UpdateTempChatName(groupMsgList, TxlConstants.ContactId);
                // Each table is deleted before it is refilled; when no groups were received,
                // groupMsgList is empty and the refills get an empty list.
                VELLENO.DAL.GroupDAL.DeleteGroupSql(TxlConstants.ContactId);
                VELLENO.DAL.GroupDAL.FullGroupSql(groupMsgList, TxlConstants.ContactId);
                VELLENO.DAL.GroupDAL.DeleteGroupPeoSql(TxlConstants.ContactId);
                VELLENO.DAL.GroupDAL.FullGroupPeoSql(groupMsgList, TxlConstants.ContactId);
            }
            catch (Exception ex)
            {
                // Any exception stops the sync at the step where it occurred and is only logged,
                // so the caller sees no failure.
                LogHelper.ErrorLog("固定群组同步" + ex.ToString());
            }
        }
    }
}
