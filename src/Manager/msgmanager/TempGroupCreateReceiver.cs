/*
 * Handles a pushed group message: it acknowledges the push over the websocket, then updates the
 * local store depending on whether the group is recorded as static. For a dynamic group it creates
 * the group and its member rows and reports the outcome to the main form. For a static group it
 * rebuilds or removes the local conversation, group, member and chat-contact rows, depending on
 * whether the current contact is still listed as a member. Errors are logged and not rethrown.
 */
using AxWMPLib;
using DevCapture;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.msg;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefSharp;
using System.Linq;
using VELLENO.Manager;

namespace VELLENO.Manager.msgmanager
{
    public class TempGroupCreateReceiver : BaseMsgDeliver
    {
        public TempGroupCreateReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        {
        }
    
        /// <summary>
        /// Fields are read from a dynamic object, so a missing or mistyped field throws at runtime
        /// and lands in the outer catch, which only logs it; if that happens before wsm.send, no
        /// acknowledgement goes out.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                int seq = (int)obj.seq;
                long groupId = (long)obj.groupId;//群ID
                string groupName = (string)obj.groupName.Value;//群名
                int managerId = (int)obj.managerId;//管理员ID
                DateTime now = DateTime.Now;
                int[] members = (int[])obj.members.ToObject<int[]>();//成员列表
                // The acknowledgement echoes the incoming seq and groupId with result 1. It is
                // sent before any local write, so the server sees success even if the database
                // work below later fails.
                GroupSyncPushRsp gspr = new GroupSyncPushRsp();
                gspr.cmd  = 33047;
                gspr.seq = seq;
                gspr.result = 1;
                gspr.groupId = groupId;
                wsm.send(gspr);
                string isStatic = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, groupId.ToString());
                // An empty string from the static-group lookup means a dynamic group; any other
                // value takes the static branch.
                if (isStatic == "")
                {
                    //动态群  
                    try
                    {
                        CreateGroupRsp item = new CreateGroupRsp();
                        item.CreateTime = now;
                        item.groupId = groupId;
                        item.belongContact = TxlConstants.ContactId;
                        item.GroupName = groupName;
                        // The group row is written before its member rows. If either call throws,
                        // the catch reports failure, but rows already written stay in place.
                        GroupDAL.CreateGroupSql(item, managerId.ToString());
                        GroupDAL.InsertGroupPeoMsg(item, members);
                        formM.GroupCreateRsp(1, item.groupId.ToString(), item.GroupName, managerId.ToString());
                    }
                    catch
                    {
                        // Failure is reported with result 0 and empty identifiers. The exception
                        // is swallowed here, so groupStatus is still set afterwards.
                        formM.GroupCreateRsp(0, "", "", "");
                    }
                }
                else
                {
                    //固定群
                    if (members.Length > 0)
                    {
                        // The list is joined only when it is non-empty, because trimming the
                        // trailing comma with Substring(0, Length - 1) would throw on an empty
                        // string. For members [5, 12] this yields "5,12".
                        string memberStr = "";
                        for (int i = 0; i < members.Length; i++)
                        {
                            memberStr += members[i] + ",";
                        }
                        memberStr = memberStr.Substring(0, memberStr.Length - 1);
                        // Wrapping both sides in commas matches whole ids only. With "5,12" and
                        // current contact 2, ",5,12," does not contain ",2,", while contact 12
                        // matches ",12,".
                        if (("," + memberStr + ",").Contains("," + TxlConstants.ContactId.ToString() + ","))
                        {
                            // A conversation record is added only if none exists. Both updates
                            // then run either way, so an existing chat picks up the new name and
                            // member string.
                            bool hasChat = MsgChatDAL.IsHaveMsgChat(groupId.ToString(), TxlConstants.ContactId);
                            if (!hasChat)
                            {
                                MsgChatDAL.AddChatName(groupId.ToString(), TxlConstants.ContactId, groupName, "0", memberStr, now, managerId, "1");
                            }
                            MsgChatDAL.UpdateTempChatName(groupId.ToString(), TxlConstants.ContactId, groupName, memberStr);
                            MsgChatDAL.UpdateChatReS(groupId.ToString(), TxlConstants.ContactId, groupName, memberStr);
                            GroupDAL.UpdateGroupSql(TxlConstants.ContactId, groupId.ToString(), groupName);
                            // Member rows are deleted before they are rewritten from the pushed
                            // list, so members dropped from the group do not remain.
                            GroupDAL.DeleteGroupPeoSql(TxlConstants.ContactId, groupId.ToString());//删除该群关系
                            GroupDAL.UpdateGroupPeoSql(TxlConstants.ContactId, groupId.ToString(), members);
                            ChatContactsDAL.DeleteChatContacts(TxlConstants.ContactId, groupId.ToString());
                            //群成员
                            string ids = "";
                            getPYHelper pyHelper = new getPYHelper();
                            string PyFirst = "";
                            string PyFull = "";
                            foreach(int item in members)
                            {
                                ids += item.ToString() + ",";                                                        
                            }
                            ids = ids.Substring(0, ids.Length - 1);
                            //查出群成员姓名用于生成拼音信息
                            List<Contract> contracts = ContactDAL.GetAllById(TxlConstants.ContactId, ids);
                            // The pinyin of the group name is computed once and copied into every
                            // row. Each row's name pinyin comes from that member's stored contact
                            // record, and members that GetAllById does not return get no row.
                            PyFirst = pyHelper.GetChineseSpell(groupName);
                            PyFull = pyHelper.Convert(groupName);
                            List<ChatContacts> names = new List<ChatContacts>();
                            for (int i = 0; i < contracts.Count; i++)
                            {
                                ChatContacts item = new ChatContacts();
                                item.BelongContact = TxlConstants.ContactId;
                                item.ConversationId = groupId.ToString();
                                item.ContactId = contracts[i].ContactId.ToString();
                                item.NamePyFirst = contracts[i].FirstNamePy;
                                item.NamePyFull = contracts[i].FullNamePy;
                                item.ChatPyFirstName = PyFirst;
                                item.ChatPyFullName = PyFull;
                                item.Type = "2";
                                item.ChineseName = contracts[i].Name;
                                item.ChineseGroupName = groupName;
                                names.Add(item);
                            }
                            ChatContactsDAL.AddChatContacts(names);
                        }
                        else
                        {
                            //当前用户不在该群
                            MsgChatDAL.DeleteMsgChatByConversationId(groupId.ToString(),TxlConstants.ContactId);
                            // The current contact is not in the group, so its conversation, group,
                            // member rows and chat contacts are removed locally.
                            GroupDAL.DeleteGroupSql(TxlConstants.ContactId, groupId.ToString());
                            GroupDAL.DeleteGroupPeoSql(TxlConstants.ContactId, groupId.ToString());
                            ChatContactsDAL.DeleteChatContacts(TxlConstants.ContactId, groupId.ToString());
                            MsgChatDAL.DeleteMsgChatReByConversationId(groupId.ToString(),formM.CurrentUser.ContactId);
                        }
                    }
                    else
                    {
                        // An empty member list gets the same cleanup as the not-a-member case.
                        MsgChatDAL.DeleteMsgChatByConversationId(groupId.ToString(),TxlConstants.ContactId);
                        GroupDAL.DeleteGroupSql(TxlConstants.ContactId, groupId.ToString());
                        GroupDAL.DeleteGroupPeoSql(TxlConstants.ContactId, groupId.ToString());
                        ChatContactsDAL.DeleteChatContacts(TxlConstants.ContactId, groupId.ToString());
                        MsgChatDAL.DeleteMsgChatReByConversationId(groupId.ToString(),formM.CurrentUser.ContactId);
                    }
                    // The form is notified for every static-group push, whether the group was
                    // rebuilt or removed.
                    formM.ChangeStaticGroupMsg(groupId.ToString(), groupName, managerId.ToString());
                }
                // This is reached only when nothing above threw into the outer catch.
                formM.groupStatus = 1;
            }
            catch(Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }

    }
}
