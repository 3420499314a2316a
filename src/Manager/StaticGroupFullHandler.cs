/*
 * Handles a group sync response by rebuilding the logged-in contact's stored groups from the
 * received list. For each group it builds a StaticGroupMsg holding member ids both as a
 * comma-joined string and as an array. It also creates one chat-contact row per member found
 * locally, carrying the group name's pinyin forms. It then checks local group conversations
 * against the received groups, updates conversation names, and clears and refills the group and
 * group-member tables. An exception stops the work where it happened and is only logged, so
 * earlier writes stay in place.
 */
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.msg;
using IPIProtocol.txl;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VELLENO.Manager
{
    class StaticGroupFullHandler : DeliverHandler
    {
        private List<StaticGroupMsg> listM;

        /// <summary>
        /// 收到,完成群列表的接受工作
        /// </summary>
        /// param name="groupSyncRsp"></param>
        public void doProcess(MessageInfo msgRsp)
        {
            try
            {
                // A body of another type leaves groupSyncRsp null, so the next line throws and
                // only a log entry results.
                StaticGroupSyncRsp groupSyncRsp = msgRsp.Mbody as StaticGroupSyncRsp;

                List<TempGroupMsg> lst = groupSyncRsp.TempGroupMsg;
                List<VELLENO.Model.StaticGroupMsg> listStaticGroupMsg = new List<VELLENO.Model.StaticGroupMsg>();
                TxlConstants.MsgServerToken.ToString();
                #region 全量

                // A null TempGroupMsg also throws here. With zero groups the temp chat contacts
                // are kept, but everything after this block still runs with an empty list.
                if (groupSyncRsp != null && groupSyncRsp.TempGroupMsg.Count > 0)
                {
                    // Old temp chat-contact rows are deleted once, before the loop, so the rows
                    // added at the end replace them rather than add to them.
                    VELLENO.DAL.ChatContactsDAL.DeleteChatContactsTemp(TxlConstants.ContactId);
                    List<VELLENO.Model.ChatContacts> listC = new List<VELLENO.Model.ChatContacts>();
                    for (int i = 0; i < groupSyncRsp.TempGroupMsg.Count; i++)
                    {
                        VELLENO.Model.StaticGroupMsg staticGroup = new VELLENO.Model.StaticGroupMsg();
                        staticGroup.groupId = lst[i].groupId;
                        staticGroup.groupName = lst[i].groupName;
                        staticGroup.managerId = lst[i].managerId;
                        // createTime must match yyyyMMddHHmmss exactly. Any other text makes
                        // ParseExact throw and aborts the rest of the sync.
                        staticGroup.createTime = DateTime.ParseExact(lst[i].createTime, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                        List<long> memberIds = lst[i].TempMembers;
                        staticGroup.tar = new long[lst[i].TempMembers.Count];
                        for (int j = 0; j < lst[i].TempMembers.Count; j++)
                        {
                            // Members 11 and 12 give "11,12," here and tar {11, 12}. The trailing
                            // comma is cut after the loop.
                            staticGroup.members = staticGroup.members + memberIds[j].ToString() + ",";
                            staticGroup.tar[j] = memberIds[j];

                        }
                        // Removes the trailing comma. A group with no members gets an empty string,
                        // as other conversations without members do.
                        staticGroup.members = staticGroup.members == null ? "" : staticGroup.members.Substring(0, staticGroup.members.Length - 1);
                        listStaticGroupMsg.Add(staticGroup);
                        //向C_ChatContacts表添加群聊数据
                        List<VELLENO.Model.Contract> listC_1 = ContactDAL.GetAllById(TxlConstants.ContactId, staticGroup.members);

                        // The pinyin forms are computed once per group and copied into each of its
                        // member rows.
                        getPYHelper getPH = new getPYHelper();
                        string chatNamePyFirst = getPH.GetChineseSpell(staticGroup.groupName);//群聊首姓名简拼 
                        string chatNamePyFull = getPH.Convert(staticGroup.groupName);//群聊名字简拼全拼
                        for (int j = 0; j < listC_1.Count; j++)
                        {
                            VELLENO.Model.ChatContacts c = new VELLENO.Model.ChatContacts();
                            c.BelongContact = TxlConstants.ContactId;
                            c.ConversationId = staticGroup.groupId.ToString();
                            c.ContactId = listC_1[j].ContactId.ToString();
                            c.NamePyFirst = listC_1[j].FirstNamePy;
                            c.NamePyFull = listC_1[j].FullNamePy;
                            c.ChatPyFirstName = chatNamePyFirst;
                            c.ChatPyFullName = chatNamePyFull;
                            c.Type = "2";
                            c.ChineseName = listC_1[j].Name;
                            c.ChineseGroupName = staticGroup.groupName;
                            listC.Add(c);
                        }
                    }
                    // Rows for all groups are inserted in one call after the loop.
                    ChatContactsDAL.AddChatContacts(listC);
                }

                List<StaticGroupFullMsg> groupListNow = new List<StaticGroupFullMsg>();
                List<StaticGroupFullMsg> groupListSource = new List<StaticGroupFullMsg>();

                groupListNow = MsgChatDAL.GetMembersGroupList(TxlConstants.ContactId);
                groupListSource = groupListNow;
                for (int i = 0; i < listStaticGroupMsg.Count; i++)
                {
                    for (int k = 0; k < groupListNow.Count; k++)
                    {
                        if (listStaticGroupMsg[i].groupId.ToString() == groupListNow[k].ConversationId)//匹配上 不删除
                        {
                            groupListSource.Remove(groupListNow[k]);
                        }
                    }

                }
                // With no received groups nothing is matched, so every group conversation returned
                // by GetMembersGroupList is passed to DeleteMsgChat.
                if (groupListSource.Count > 0)
                {
                    MsgChatDAL.DeleteMsgChat(groupListSource, TxlConstants.ContactId);
                }
                //更新MsgList中昵称 对应的groupId，groupName
                MsgChatDAL.UpdateTempChatName(listStaticGroupMsg, TxlConstants.ContactId);
                #region
                //将群聊数据存入群聊表

                GroupDAL.DeleteGroupSql(TxlConstants.ContactId);//清空原有的群聊数据
                // Refills after the clear above, so only received groups remain. With an empty
                // list the group table ends empty.
                GroupDAL.FullGroupSql(listStaticGroupMsg, TxlConstants.ContactId);

                //将群聊成员数据存入群聊成员表
                GroupDAL.DeleteGroupPeoSql(TxlConstants.ContactId);
                // Same clear-then-refill for members, built from each group's member data.
                GroupDAL.FullGroupPeoSql(listStaticGroupMsg, TxlConstants.ContactId);
                #endregion

                #endregion
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
