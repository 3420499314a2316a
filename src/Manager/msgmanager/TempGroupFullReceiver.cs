/*
 * Handles the server's full list of temporary groups: it acknowledges the message, turns the
 * dynamic payload into StaticGroupFullMsg records, and reconciles them with the groups stored for
 * TxlConstants.ContactId. Stored groups the server also lists are renamed, groups not yet stored
 * are added, and stored groups left unmatched have their chats deleted. The ChatContacts search
 * entries are then wiped and rebuilt from the server's groups. Every step runs inside one try
 * block, so a failure anywhere is only logged.
 */
using VELLENO.Manager.websocket;
using IPIProtocol.msg;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VELLENO.Manager.msgmanager
{
    public class TempGroupFullReceiver : BaseMsgDeliver
    {
        public TempGroupFullReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract user) : base(form, ws, ctm, user) { }


        /// <summary>
        /// obj is read dynamically: seq, count and groupList, where each group gives groupId,
        /// groupName, count, memberList, createTime and managerId; msg is not read here.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // The acknowledgement is sent before any processing, so the server gets result 1
                // even when the local update below throws.
                TempGroupFullRsp tempRsp = new TempGroupFullRsp();
                tempRsp.cmd = 33096;
                tempRsp.result = 1;
                tempRsp.seq = obj.seq;
                wsm.send(tempRsp);

                IPIProtocol.msg.StaticGroupFullRsp dynamicRsp = new IPIProtocol.msg.StaticGroupFullRsp();
                dynamicRsp.count = (int)obj.count;
                List<StaticGroupFullMsg> dynamicList = new List<StaticGroupFullMsg>();
                // count bounds the loop, so groupList must hold at least that many entries; a
                // shorter list throws and the catch ends the whole sync.
                for (int i = 0; i < dynamicRsp.count; i++)
                {


                    string conversationId = obj.groupList[i].groupId;
                    // Groups whose id contains an underscore are skipped and never reach the local
                    // store or the search table.
                    if (!conversationId.Contains("_"))
                    {
                        StaticGroupFullMsg dynamicMsg = new StaticGroupFullMsg();
                        dynamicMsg.groupName = obj.groupList[i].groupName;
                        dynamicMsg.count = obj.groupList[i].count;
                        List<StaticGroupFullId> memList = new List<StaticGroupFullId>();

                        string[] memberIds = new string[dynamicMsg.count];
                        // The group's own count sizes memberIds and bounds the indexing into
                        // memberList.
                        for (int j = 0; j < dynamicMsg.count; j++)
                        {
                            StaticGroupFullId memId = new StaticGroupFullId();
                            memId.memberList = obj.groupList[i].memberList[j];
                            memberIds[j] = memId.memberList.ToString();
                            // members starts as null, and concatenating onto null yields just the
                            // id, so the string grows as "101," and then "101,102,".
                            dynamicMsg.members = dynamicMsg.members + memberIds[j] + ",";
                            memList.Add(memId);
                        }
                        dynamicMsg.listAllId = memList;
                        // This drops the trailing comma, so members 101 and 102 give "101,102". A
                        // group with no members gives "".
                        dynamicMsg.members = (dynamicMsg.members ?? "").TrimEnd(',');
                        dynamicMsg.ConversationId = obj.groupList[i].groupId;   //群ID
                        dynamicMsg.createTime = obj.groupList[i].createTime;   //群创建时间
                        dynamicMsg.managerId = obj.groupList[i].managerId;
                        dynamicList.Add(dynamicMsg);

                    }

                }

                // With no qualifying groups nothing local changes, so stored groups are kept even
                // when the server sent none.
                if (dynamicList.Count > 0)
                {
                    List<StaticGroupFullMsg> listAll = new List<StaticGroupFullMsg>();
                    List<StaticGroupFullMsg> listTemp = new List<StaticGroupFullMsg>();
                    listAll = VELLENO.DAL.MsgChatDAL.GetMembersStaticGroupList(TxlConstants.ContactId);
                    // listTemp is the same list object as listAll, not a copy, so the Remove below
                    // also shortens listAll.
                    listTemp = listAll;
                    List<StaticGroupFullMsg> dynamicListTemp = new List<StaticGroupFullMsg>();
                    for (int i = 0; i < dynamicList.Count; i++)
                    {
                        for (int j = 0; j < listAll.Count; j++)
                        {
                            if (dynamicList[i].ConversationId == listAll[j].ConversationId)
                            {
                                // A matched stored group is taken out of listTemp, so the groups
                                // left in it are the unmatched ones deleted further down.
                                listTemp.Remove(listAll[j]);

                                if (dynamicList[i].groupName != "")
                                {
                                    dynamicListTemp.Add(dynamicList[i]);
                                }
                                else
                                {
                                    // An empty server name falls back to the name already stored
                                    // for that conversation.
                                    dynamicList[i].groupName = VELLENO.DAL.MsgChatDAL.GetName(TxlConstants.ContactId, dynamicList[i].ConversationId);
                                    dynamicListTemp.Add(dynamicList[i]);
                                }
                            }
                        }
                    }
                    // After this, dynamicList holds only groups with no stored match, and
                    // dynamicListTemp holds the matched ones to rename.
                    foreach (var x in dynamicListTemp)
                    {
                        dynamicList.Remove(x);
                    }
                    if (listTemp.Count > 0)
                    {
                        // Messages and chat records are removed for the stored groups that the
                        // server did not match.
                        VELLENO.DAL.MsgChatDAL.DeleteMsgChat(listTemp, TxlConstants.ContactId);
                        VELLENO.DAL.MsgChatDAL.DeleteChatRe(listTemp, TxlConstants.ContactId);
                    }
                    VELLENO.DAL.MsgChatDAL.UpdateTempChatName(dynamicListTemp, TxlConstants.ContactId);
                    VELLENO.DAL.MsgChatDAL.UpdateTempChatReName(dynamicListTemp, TxlConstants.ContactId);
                    // Only the groups not yet stored are added, together with the current user
                    // name.
                    VELLENO.DAL.MsgChatDAL.AddTempChatName(dynamicList, TxlConstants.ContactId, TxlConstants.UserName);
                    // This deletes all of the user's temp-group search entries; they are rebuilt
                    // below for the groups that already existed locally and for the new ones.
                    VELLENO.DAL.ChatContactsDAL.DeleteChatContacts(TxlConstants.ContactId);

                    List<StaticGroupFullMsg> chatTemplist = new List<StaticGroupFullMsg>();
                    // Matched groups come first, then new ones; each member string is rebuilt from
                    // listAllId in the same id order.
                    foreach (var x in dynamicListTemp.Concat(dynamicList))
                    {
                        StaticGroupFullMsg tempMsg = new StaticGroupFullMsg();
                        string strAll = "";
                        for (int j = 0; j < x.listAllId.Count; j++)
                        {
                            strAll = strAll + x.listAllId[j].memberList.ToString() + ",";
                        }
                        tempMsg.members = strAll.TrimEnd(',');
                        tempMsg.ConversationId = x.ConversationId;
                        tempMsg.groupName = x.groupName;
                        chatTemplist.Add(tempMsg);
                    }


                    VELLENO.Helper.getPYHelper pyh = new VELLENO.Helper.getPYHelper();
                    string chatPyFirst = "";
                    string chatPyFull = "";
                    List<VELLENO.Model.ChatContacts> listChat = new List<VELLENO.Model.ChatContacts>();
                    foreach (var x in chatTemplist)
                    {

                        // GetAllById takes the comma-separated ids, for example "101,102", and a
                        // row is built for each contact it returns, so a member it does not return
                        // gets no search entry.
                        List<VELLENO.Model.Contract> contractList = VELLENO.DAL.ContactDAL.GetAllById(TxlConstants.ContactId, x.members);
                        chatPyFirst = pyh.GetChineseSpell(x.groupName);
                        chatPyFull = pyh.Convert(x.groupName);
                        for (int j = 0; j < contractList.Count; j++)
                        {


                            VELLENO.Model.ChatContacts chatContacts = new VELLENO.Model.ChatContacts();
                            chatContacts.BelongContact = TxlConstants.ContactId;
                            chatContacts.ConversationId = x.ConversationId;
                            chatContacts.ContactId = contractList[j].ContactId.ToString();
                            chatContacts.NamePyFirst = contractList[j].FirstNamePy;
                            chatContacts.NamePyFull = contractList[j].FullNamePy;
                            chatContacts.ChatPyFirstName = chatPyFirst;
                            chatContacts.ChatPyFullName = chatPyFull;
                            chatContacts.Type = "1";
                            chatContacts.ChineseName = contractList[j].Name;
                            chatContacts.ChineseGroupName = x.groupName;
                            listChat.Add(chatContacts);
                        }
                    }

                    // All rows are written in one call after the loops; if anything before this
                    // throws, the search table stays empty after the earlier delete.
                    VELLENO.DAL.ChatContactsDAL.AddChatContacts(listChat);

                }


            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller never sees a failure.
                LogHelper.ErrorLog(e.ToString());
            }
        }
    }
}
