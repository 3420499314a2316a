/*
 * Applies the server's reply to a temporary discussion-group membership change to the local store
 * and to the main form. doDeliver first waits until the form reports its page as loaded. It then
 * acts only on a successful reply to a request whose conversation id has no underscore. In that
 * case it rebuilds the member list from the request's recipients and adjusts the group name,
 * pinyin and per-member chat-contact rows by change type ("1" adds targets, "2" removes them, "3"
 * is a leave). It then stores a type "4" notice record and passes the outcome to
 * MainForm.TempGroupChangeRsp, and any exception along the way is only logged.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using VELLENO.Manager.msgmanager;
using VELLENO.Model;
using VELLENO.Manager.websocket;
using VELLENO.Helper;
using IPIProtocol;

using IPIUtility;
using IPILib.Controls;
using IPILib;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Handles the reply to a temporary-group change: msg carries the original request and obj the
    /// server's reply.
    /// </summary>
    public class TempGroupChangRspReceiver : BaseMsgDeliver
    {
        /// <summary>
        /// Adds no state of its own; all four arguments go to BaseMsgDeliver.
        /// </summary>
        public TempGroupChangRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        { }


        /// <summary>
        /// obj is the dynamic reply, whose result field must convert to int; msg is the pending
        /// request it answers, and only index 0 of its tempGroupChangeReq list is read, so an empty
        /// list throws into the catch.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // Blocks this thread, polling once a second, until pageLoaded is non-zero. There is no
                // timeout.
                while (formM.pageLoaded == 0)
                {
                   Thread.Sleep(1000);
                }
                Thread.Sleep(1000);//这边等待一秒，可以避免成员删除语音未能获取的情况。
                // With no matching request the method logs and stops before touching the store.
                if (msg == null)
                {
                    LogHelper.ErrorLog("群组变更发送响应消息没有找到指定的请求....");
                    return;
                }
                // Only conversation ids without an underscore are processed; any other id falls
                // through, and the method returns without logging anything.
                if (!msg.tempGroupChangeReq.list[0].conversationId.Contains("_"))
                {
                    ChatBoxContent content = new ChatBoxContent();
                    content.SendTime = DateTime.Now;
                    string ADType = msg.ADtype;
                    TempGroupChangeItem tempGroup = msg.tempGroupChangeReq.list[0];
                    // A result of 1 is the only value that leads to any update; a missing or
                    // non-numeric result throws into the catch.
                    int result = (int)obj.result.Value;
                    string targetIds = "";
                    if (result == 1 && tempGroup != null)
                    {
                        // Example: targetId [5, 9] gives newIds ["5","9"] and targetIds "5,9" once
                        // the trailing comma is cut. An empty targetId array leaves targetIds
                        // empty, and the Substring then throws.
                        int[] ArrayIds = tempGroup.targetId;
                        string[] newIds = new string[ArrayIds.Length];
                        for (int i = 0; i < ArrayIds.Length; i++)
                        {
                            newIds[i] = ArrayIds[i].ToString();
                            targetIds += ArrayIds[i].ToString() + ",";
                        }
                        targetIds = targetIds.Substring(0, targetIds.Length - 1);
                        // targetNames holds the names of the targeted contacts and is used only in
                        // the notice text; groupName below is the group's own name.
                        string targetNames = VELLENO.DAL.ContactDAL.GetDiscussionGroupNameByIds(newIds, CurrentUser.ContactId);

                        //3_1去3_，取出1
                        string contactId = "";
                        // Collects the stripped ids of the members that remain, comma-separated;
                        // recipientIds is sorted in place first, so this list comes out in sorted
                        // order and the request's own array is reordered as well.
                        StringBuilder memberIds = new StringBuilder();
                        //查询Ids
                        Array.Sort(tempGroup.recipientIds);
                        // One slot fewer than recipientIds, because a removal drops at least one
                        // id. If no target is present, the last write falls outside the array. An
                        // empty recipientIds gives a negative size. Both throw into the catch
                        // below.
                        string[] newRecipient = new string[tempGroup.recipientIds.Length - 1];

                        // j counts the ids that are kept, and in a removal it is also the next
                        // free slot in newRecipient.
                        int j = 0;//有效Ids

                        foreach (string id in tempGroup.recipientIds)
                        {
                            // Replace removes every "3_" in the id, not only a leading one; "3_12"
                            // becomes "12", while an id without the prefix is used as is.
                            if (id.StartsWith("3_"))
                            {
                                contactId = id.Replace("3_", "");
                            }
                            else
                            {
                                contactId = id;
                            }

                            //成员被移除  把被移除的人去掉
                            if (ADType == "2")
                            {
                                // Every target is excluded, compared after the "3_" prefix is
                                // stripped.
                                if (Array.IndexOf(newIds, contactId) >= 0)
                                {
                                    //被移除的人从ID行列中去掉继续循环
                                    continue;
                                }
                                else
                                {
                                    // newRecipient keeps the original id with its prefix, while
                                    // memberIds receives the stripped form.
                                    newRecipient[j] = id;
                                }

                            }

                            // For any ADType other than "2", every recipient reaches this line.
                            memberIds.Append(contactId + ",");
                            j++;
                        }
                        // Example: recipients ["3_4","7"] with target 7 and ADType "2" leave
                        // newRecipient ["3_4"] and name "4", and that array replaces the request's
                        // recipientIds. If the first slot is still null, the sorted original is
                        // kept.
                        if (ADType == "2" && newRecipient[0] != null)
                        {
                            tempGroup.recipientIds = newRecipient;
                        }
                        // An empty memberIds makes this Substring(0, -1) throw into the catch.
                        string name = memberIds.ToString().Substring(0, memberIds.Length - 1); //最新成员
                        // Both values are read before any update below. Where oldNameType is "2", the
                        // invite and removal branches leave the name and pinyin unchanged.
                        string groupName = VELLENO.DAL.MsgChatDAL.GetName(TxlConstants.ContactId, tempGroup.conversationId);//会话群名称
                        string oldNameType = VELLENO.DAL.MsgChatDAL.GetNameType(TxlConstants.ContactId, tempGroup.conversationId);//群名称类型
                        getPYHelper py = new getPYHelper();
                        string namepy = "";
                        string namepyFull = "";

                        // A member left. The leaver's rows are deleted, and the name and pinyin
                        // are rebuilt from the remaining members. This branch and the next share
                        // one body and together cover an empty name or an oldNameType other than
                        // "2".
                        if (ADType == "3" && groupName == "")
                        {
                            groupName = VELLENO.DAL.ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, name);
                            // The leaver's rows are deleted before the update, so only the
                            // remaining members' rows receive the new name and pinyin.
                            VELLENO.DAL.ChatContactsDAL.DeleteChatContacts(tempGroup.conversationId, targetIds, TxlConstants.ContactId);
                            namepy = py.GetChineseSpell(groupName);
                            namepyFull = py.Convert(groupName);
                            VELLENO.DAL.ChatContactsDAL.UpdateChatContacts(tempGroup.conversationId, namepy, namepyFull, TxlConstants.ContactId, groupName);
                        }
                        if (ADType == "3" && oldNameType != "2" &&  groupName != "")
                        {
                            groupName = VELLENO.DAL.ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, name);
                            VELLENO.DAL.ChatContactsDAL.DeleteChatContacts(tempGroup.conversationId, targetIds, TxlConstants.ContactId);
                            namepy = py.GetChineseSpell(groupName);
                            namepyFull = py.Convert(groupName);
                            VELLENO.DAL.ChatContactsDAL.UpdateChatContacts(tempGroup.conversationId, namepy, namepyFull, TxlConstants.ContactId, groupName);
                        }




                        // Add branch for a name whose type is not "2": the name and pinyin are
                        // rebuilt from the new member list and the existing rows are updated. One
                        // ChatContacts row of Type "1" is then added for each invited contact that
                        // GetAllById returns. The next branch has the same body for an empty name.
                        if (ADType == "1" && oldNameType != "2" && groupName != "")
                        {
                            groupName = VELLENO.DAL.ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, name);
                            List<Contract> contractlist = VELLENO.DAL.ContactDAL.GetAllById(TxlConstants.ContactId, targetIds);
                             namepy = py.GetChineseSpell(groupName);
                             namepyFull = py.Convert(groupName);
                             VELLENO.DAL.ChatContactsDAL.UpdateChatContacts(tempGroup.conversationId, namepy, namepyFull, TxlConstants.ContactId, groupName);
                             List<ChatContacts> list = new List<ChatContacts>();
                             for (int i = 0; i < contractlist.Count; i++)
                             {
                                 ChatContacts chatContacts = new ChatContacts();
                                 chatContacts.BelongContact = TxlConstants.ContactId;
                                 chatContacts.ConversationId = tempGroup.conversationId;
                                 chatContacts.ContactId = contractlist[i].ContactId.ToString();
                                 chatContacts.NamePyFirst = contractlist[i].FirstNamePy;
                                 chatContacts.NamePyFull = contractlist[i].FullNamePy;
                                 chatContacts.ChatPyFirstName = namepy;
                                 chatContacts.ChatPyFullName = namepyFull;
                                 chatContacts.Type = "1";
                                 chatContacts.ChineseName = contractlist[i].Name;
                                 chatContacts.ChineseGroupName = groupName;
                                 list.Add(chatContacts);
                             }

                             // The list is empty when GetAllById finds none of targetIds.
                             VELLENO.DAL.ChatContactsDAL.AddChatContacts(list);
                        }


                        if (ADType == "1" && groupName == "")
                        {
                            groupName = VELLENO.DAL.ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, name);
                            List<Contract> contractlist = VELLENO.DAL.ContactDAL.GetAllById(TxlConstants.ContactId, targetIds);
                            namepy = py.GetChineseSpell(groupName);
                            namepyFull = py.Convert(groupName);
                            VELLENO.DAL.ChatContactsDAL.UpdateChatContacts(tempGroup.conversationId, namepy, namepyFull, TxlConstants.ContactId, groupName);
                            List<ChatContacts> list = new List<ChatContacts>();
                            for (int i = 0; i < contractlist.Count; i++)
                            {
                                ChatContacts chatContacts = new ChatContacts();
                                chatContacts.BelongContact = TxlConstants.ContactId;
                                chatContacts.ConversationId = tempGroup.conversationId;
                                chatContacts.ContactId = contractlist[i].ContactId.ToString();
                                chatContacts.NamePyFirst = contractlist[i].FirstNamePy;
                                chatContacts.NamePyFull = contractlist[i].FullNamePy;
                                chatContacts.ChatPyFirstName = namepy;
                                chatContacts.ChatPyFullName = namepyFull;
                                chatContacts.Type = "1";
                                chatContacts.ChineseName = contractlist[i].Name;
                                chatContacts.ChineseGroupName = groupName;
                                list.Add(chatContacts);
                            }

                            VELLENO.DAL.ChatContactsDAL.AddChatContacts(list);
                        }


                        // Removal branch: the removed targets' rows are deleted before the
                        // remaining rows are renamed. Unlike the leave and add pairs it does not
                        // test groupName, so an empty name with oldNameType "2" is filled only by
                        // the fallback below.
                        if (ADType == "2" && oldNameType != "2")
                        {
                            groupName = VELLENO.DAL.ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, name);
                            VELLENO.DAL.ChatContactsDAL.DeleteChatContacts(tempGroup.conversationId, targetIds, TxlConstants.ContactId);
                            namepy = py.GetChineseSpell(groupName);
                            namepyFull = py.Convert(groupName);
                            VELLENO.DAL.ChatContactsDAL.UpdateChatContacts(tempGroup.conversationId, namepy, namepyFull, TxlConstants.ContactId, groupName);
                        }

                        // Fallback for any change type. It is reached with an empty name when no
                        // branch above ran, such as a removal from a group whose name type is "2",
                        // or when a branch produced an empty name.
                        if (groupName == "")
                        {
                            groupName = VELLENO.DAL.ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, name);
                        }


                        bool isExist;
                        // Compares whole ids in the comma list, so an id of 7 does not match
                        // "17,20".
                        if (("," + name + ",").Contains("," + TxlConstants.ContactId + ","))
                        {
                            // The conversation is added locally only when the current user is
                            // still a member and no row exists yet. The new row records the
                            // current user as manager and name type 1. A non-numeric
                            // MsgServerToken makes Convert.ToInt32 throw into the catch.
                            isExist = VELLENO.DAL.MsgChatDAL.GetISConversation(tempGroup.conversationId, TxlConstants.ContactId);
                            if (!isExist)
                            {
                                VELLENO.Model.MsgChat model = new VELLENO.Model.MsgChat();
                                model.Name = groupName;
                                model.ConversationId = tempGroup.conversationId;
                                model.Members = name;
                                model.Type = 1;
                                model.ManagerId = TxlConstants.ContactId;
                                model.NameType = 1;
                                model.IsStaticGroup = false;
                                model.MsgToken = Convert.ToInt32(TxlConstants.MsgServerToken);
                                model.ConversationIdNew = "";
                                VELLENO.DAL.MsgChatDAL.AddConversation(model, TxlConstants.ContactId);
                            }
                        }
                       // This update runs whether or not the current user is still a member,
                       // storing the new name and the member list.
                       VELLENO.DAL.MsgChatDAL.UpdateChatByConversationId(tempGroup.conversationId, CurrentUser.ContactId, groupName, name);
                        //群主
                        string managerid = VELLENO.DAL.MsgChatDAL.GetManagerId(TxlConstants.ContactId, tempGroup.conversationId);
                        // Re-read after the update. This value can differ from oldNameType read
                        // earlier.
                        string storedNameType = VELLENO.DAL.MsgChatDAL.GetNameType(TxlConstants.ContactId, tempGroup.conversationId);  //取群名称类型
                        // The notice is recorded as type "4" with the current user as speaker. Its
                        // text is chosen by ADType, and for any other ADType content.Text stays
                        // unset.
                        VELLENO.Model.MsgRecord record = new VELLENO.Model.MsgRecord();
                        record.ConversationId = tempGroup.conversationId;
                        record.SpeakerId = TxlConstants.ContactId.ToString();
                        if (ADType == "1")
                        {
                            content.Text = "您邀请" + targetNames + "加入讨论组";
                        }
                        if (ADType == "2")
                        {
                            content.Text = targetNames + "被管理员移除了讨论组";
                        }
                        if (ADType == "3")
                        {
                            content.Text = targetNames + "退出讨论组";
                        }
                        // The serialized content carries the SendTime set at the start and the
                        // text chosen above.
                        record.Content = NetBits.ObjectToBytes(content);
                        record.OccureTime = DateTime.Now;
                        record.Type = "4";
                        //加上赋空值
                        record.msgid = "";//期望与服务器端保持统一
                        record.model = 0;//消息发送方式
                        record.Text = "";//文本消息
                        // The record is stored before UpdateChatRe, which takes it as the
                        // conversation's latest message.
                        VELLENO.DAL.MsgRecordsDAL.AddRecord(record, TxlConstants.ContactId);

                        // Convert.ToInt32 on "" throws a FormatException, so an empty name type
                        // falls back to "1", the same value AddConversation stores for a new
                        // conversation.
                        if (storedNameType == "")
                        {
                            storedNameType = "1";
                        }
                        VELLENO.DAL.MsgChatDAL.UpdateChatRe(record, Convert.ToInt32(storedNameType), groupName, content.Text, TxlConstants.ContactId, name);  //因修改会话与记录表关系，故更新会话表最新消息记录
                      
                        // The conversation id is passed twice. targetNames is the targets' names
                        // and groupName is the group name.
                        formM.TempGroupChangeRsp(targetNames, tempGroup.conversationId, ADType, tempGroup.conversationId, targetIds, managerid, groupName, storedNameType, content.Text);
                    }
                }
            }
            catch (Exception e)
            {

                // Every failure ends here, including the array-size and Substring cases above. The
                // error is only logged, and no step that already ran is rolled back.
                LogHelper.ErrorLog(e.ToString());
            }
        }
    }
}
