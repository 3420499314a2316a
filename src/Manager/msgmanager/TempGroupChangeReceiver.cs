/*
 * Applies incoming group-change notices to the local chat store and then tells the main window
 * about each one. doDeliver first waits for the main form to report its page as loaded. Then, for
 * each list item whose conversation id has no underscore, it acknowledges the item over the
 * WebSocket manager and turns the targetId and recipientIds arrays into strings. Next it updates
 * the conversation, chat-contact and message tables through the DAL classes according to the
 * item's type, and writes a system message record with a read status. Everything runs on the
 * calling thread with one-second sleeps, and the first exception ends the whole batch.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using VELLENO.Model;
using VELLENO.Manager.websocket;
using IPIProtocol;
using VELLENO.DAL;
using VELLENO.Helper;
using IPILib.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IPIProtocol.msg;
using IPIUtility;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Subclass of BaseMsgDeliver. formM, wsm and CurrentUser are inherited members and are not
    /// declared here.
    /// </summary>
    public class TempGroupChangeReceiver : BaseMsgDeliver
    {
        /// <summary>
        /// Only forwards its arguments to the base constructor and holds no state of its own.
        /// </summary>
        public TempGroupChangeReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) :
            base(form, ws, ctm, user)
        {

        }


        /// <summary>
        /// obj is read dynamically as a JSON object with a top-level seq and a list array. Each
        /// entry needs conversationId, targetId, recipientIds, type, imGroupName, senderId,
        /// imGroupNameType and seq, or the dynamic access throws.
        /// </summary>
        public override void doDeliver(object obj, IMWaitReq msg)
        {

            // A single try wraps the whole loop, so an exception on one list item also skips every
            // item after it.
            try
            {
                // Blocks this thread, polling once a second, until formM.pageLoaded becomes nonzero.
                // If it never does, this notice is never acknowledged or applied.
                while (formM.pageLoaded == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }

                // Dynamic binding is used so the JSON fields below can be read by name; a missing
                // or wrongly shaped field only fails at runtime.
                dynamic data = obj;
                int count = data.list.Count;

                for (int i = 0; i < count; i++)
                {

                    // The Value of the JSON token is cast to string, so a numeric conversationId
                    // would fail the cast.
                    string cid = (string)data.list[i].conversationId.Value;
                    // Items skipped here get no acknowledgement sent and no local change.
                    if (!cid.Contains("_"))//过滤掉二业重合的系统消息
                    {
                        // The manager id is read before any of the updates below and is passed
                        // unchanged to formM.TempGroupChange at the end.
                        string managerId = MsgChatDAL.GetManagerId(TxlConstants.ContactId, cid);//群创始人
                        JArray ids = (JArray)data.list[i].targetId;                     //内部人员
                        JArray newId = (JArray)data.list[i].recipientIds;                //外部人员
                        // The top-level seq is the same for every item, while rsp.seqs carries the
                        // item's own seq.
                        int seq = (int)data.seq;//接口调用的唯一序号
                        ArrayList jsonTxt = new ArrayList();
                        ArrayList jsonTxtWB = new ArrayList();
                        string type = ((long)data.list[i].type).ToString();//状态值说明
                        string nameGroup = data.list[i].imGroupName;//群名称
                        int send = data.list[i].senderId;//修改者ID
                        string nameType = data.list[i].imGroupNameType;//群名称权限状态 2代表群管理员可以修改 1 代表默认状态群所有人可以修改
                        // The reply is sent before any local update, so the item is acknowledged
                        // even if a later step throws.
                        TempGroupChangeRsp rsp = new TempGroupChangeRsp();
                        rsp.seq = seq; //请求编号
                        rsp.seqs = new int[] { (int)data.list[i].seq };//请求编号
                        // This fixed command value goes out with every reply built here.
                        rsp.cmd = 0x8113;//请求命令
                        rsp.result = 1;  //失败
                        wsm.send(rsp);
                        // Waits one second after each reply, so a batch of n items takes at least
                        // n seconds.
                        System.Threading.Thread.Sleep(1000);


                        // The JSON tokens are copied into ArrayLists so they can be indexed and
                        // turned into plain strings below.
                        foreach(JToken j in ids)
                        {
                            jsonTxt.Add(j);
                        }

                        foreach(JToken n in newId)
                        {
                            jsonTxtWB.Add(n);
                        }

                        string[] idStr = new string[jsonTxt.Count];//群成员
                        string[] idStrWB = new string[jsonTxtWB.Count];//群外部成员
                        for (int j = 0; j < jsonTxt.Count; j++)
                        {
                            idStr[j] = jsonTxt[j].ToString();
                        }
                        for (int x = 0; x < jsonTxtWB.Count; x++)
                        {
                            idStrWB[x] = jsonTxtWB[x].ToString();
                        }
                        // list is a string copy of the target ids; it is used for the "is our own
                        // id among the targets" checks further down.
                        string[] list = new string[idStr.Length];
                        string s = "";

                        for (var k = 0; k < idStr.Length; k++)
                        {
                            list[k] = idStr[k].ToString();
                            // This builds a comma-joined id string, e.g. targetId [101,102] gives
                            // s = "101,102". With no targetId entries, s is empty and the
                            // Substring on the next line throws.
                            s += idStr[k].ToString() + ",";
                        }
                        s = s.Substring(0, s.Length - 1);

                        // targetNames is used only in the system message text and in the
                        // main-window call.
                        string targetNames = ContactDAL.GetDiscussionGroupNameByIds(list, CurrentUser.ContactId);// 根据ID获取群名称
                        // senderName is used only in the type 1 invitation text.
                        string senderName = ContactDAL.GetNameById(CurrentUser.ContactId, send.ToString()); // 根据用户ID获取修改者姓名

                        string recipientId = "";
                        StringBuilder memberIds = new StringBuilder();

                        // Array.Sort on strings orders them by text, not by number, so the cName
                        // built from memberIds follows that order.
                        Array.Sort(idStrWB);//外部成员排序
                        int strWB = 0;
                        foreach (string nm in idStrWB)
                        {
                            if (nm.StartsWith("3_"))
                            {
                                recipientId = nm.Replace("3_", "");
                            }
                            else
                            {
                                recipientId = nm;
                            }
                            memberIds.Append(recipientId + ",");
                            // The stripped id is written back in place, so idStrWB keeps the
                            // sorted order without the "3_" prefix and is then used for the
                            // membership check further down.
                            idStrWB[strWB] = recipientId;
                            strWB++;
                        }

                        string cName = "";//群名称
                        string spy = "";//判断ConversationMember内部成员ID修改名称获得的值
                        // GetChineseSpell and Convert produce the two spellings that are stored as
                        // the chat name's first-letter and full forms.
                        getPYHelper gp = new getPYHelper();
                        string firstCName = "";
                        string fullCName = "";

                        if (nameType == "")
                        {
                            // nameType is later parsed with Convert.ToInt32, which throws on an
                            // empty string, so the stored value must fill it in here, or type 1
                            // when none is stored.
                            nameType = MsgChatDAL.GetNameType(TxlConstants.ContactId, cid);
                            if (nameType == "")
                            {
                                nameType = "1";
                            }
                        }
                        if (type != "2")
                        {
                            // Recipient ids joined in sorted string order with "3_" removed. For
                            // example, ["3_9","3_15"] sorts to "3_15","3_9" and gives "15,9". With
                            // no recipientIds, memberIds is empty and this Substring throws.
                            cName = memberIds.ToString().Substring(0, memberIds.Length - 1);
                            // An empty spy means no name is stored for this conversation yet, and
                            // that decides which of the type 1 blocks below run.
                            spy = MsgChatDAL.GetName(TxlConstants.ContactId, cid);//判断名称是否有修改

                            // This path takes the group name from the recipient ids in cName,
                            // updates the chat-contact name spellings, then adds one chat-contact
                            // row for each contact found for the target ids in s.
                            if (type == "1" && nameType != "2" && spy != "")//筛选出修改名字或修改头像
                            {
                                // If this lookup returns an empty string, the next block also runs
                                // for type 1, because it checks spy again after this assignment.
                                spy = ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, cName);
                                List<Contract> txlMassage = ContactDAL.GetAllById(TxlConstants.ContactId, s);
                                firstCName = gp.GetChineseSpell(spy);
                                fullCName = gp.Convert(spy);

                                // UpdateChatContacts stores the new name and spellings before new
                                // rows are added with AddChatContacts.
                                ChatContactsDAL.UpdateChatContacts(cid, firstCName, fullCName, TxlConstants.ContactId, spy);
                                List<ChatContacts> chatContacts = new List<ChatContacts>();
                                for (int k = 0; k < txlMassage.Count; k++)
                                {
                                    ChatContacts cc = new ChatContacts();
                                    cc.BelongContact = TxlConstants.ContactId;
                                    cc.ConversationId = cid;
                                    cc.ContactId = txlMassage[k].ContactId.ToString();
                                    cc.NamePyFirst = txlMassage[k].FirstNamePy;//联系人姓名-拼音-首字母
                                    cc.NamePyFull = txlMassage[k].FullNamePy;//联系人姓名-拼音-全字母
                                    cc.ChatPyFirstName = firstCName;//聊天名称-拼音
                                    cc.ChatPyFullName = fullCName;//聊天名称-拼音-全字母
                                    cc.Type = "1";
                                    cc.ChineseName = txlMassage[k].Name;
                                    cc.ChineseGroupName = spy;
                                    chatContacts.Add(cc);
                                }

                                ChatContactsDAL.AddChatContacts(chatContacts);
                            }
                            // For type 1 this block and the 233 block can run in the same pass;
                            // each later block overwrites spy and adds its chat-contact rows
                            // again.
                            if (type == "1" && spy == "")//修改群名称
                            {
                                spy = ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, cName);
                                List<Contract> txlMassage = ContactDAL.GetAllById(TxlConstants.ContactId, s);
                                firstCName = gp.GetChineseSpell(spy);
                                fullCName = gp.Convert(spy);

                                ChatContactsDAL.UpdateChatContacts(cid, firstCName, fullCName, TxlConstants.ContactId, spy);

                                List<ChatContacts> chatContacts = new List<ChatContacts>();
                                for (int k = 0; k < txlMassage.Count; k++)
                                {
                                    ChatContacts cc = new ChatContacts();
                                    cc.BelongContact = TxlConstants.ContactId;
                                    cc.ConversationId = cid;
                                    cc.ContactId = txlMassage[k].ContactId.ToString();
                                    cc.NamePyFirst = txlMassage[k].FirstNamePy;//联系人姓名-拼音-首字母
                                    cc.NamePyFull = txlMassage[k].FullNamePy;//联系人姓名-拼音-全字母
                                    cc.ChatPyFirstName = firstCName;//聊天名称-拼音
                                    cc.ChatPyFullName = fullCName;//聊天名称-拼音-全字母
                                    cc.Type = "1";
                                    cc.ChineseName = txlMassage[k].Name;
                                    cc.ChineseGroupName = spy;
                                    chatContacts.Add(cc);
                                }

                                ChatContactsDAL.AddChatContacts(chatContacts);
                            }
                            // The group name sent in the notice is used here, and the notice's own
                            // nameType is stored on the chat.
                            if (type == "5")//扫描二维码加入
                            {
                                spy = nameGroup;
                                MsgChatDAL.UpdateChatNameType(cid, TxlConstants.ContactId, nameType);

                                List<Contract> txlMassage = ContactDAL.GetAllById(TxlConstants.ContactId, s);
                                firstCName = gp.GetChineseSpell(spy);
                                fullCName = gp.Convert(spy);

                                ChatContactsDAL.UpdateChatContacts(cid, firstCName, fullCName, TxlConstants.ContactId, spy);

                                List<ChatContacts> chatContacts = new List<ChatContacts>();
                                for (int k = 0; k < txlMassage.Count; k++)
                                {
                                    ChatContacts cc = new ChatContacts();
                                    cc.BelongContact = TxlConstants.ContactId;
                                    cc.ConversationId = cid;
                                    cc.ContactId = txlMassage[k].ContactId.ToString();
                                    cc.NamePyFirst = txlMassage[k].FirstNamePy;//联系人姓名-拼音-首字母
                                    cc.NamePyFull = txlMassage[k].FullNamePy;//联系人姓名-拼音-全字母
                                    cc.ChatPyFirstName = firstCName;//聊天名称-拼音
                                    cc.ChatPyFullName = fullCName;//聊天名称-拼音-全字母
                                    cc.Type = "1";
                                    cc.ChineseName = txlMassage[k].Name;
                                    cc.ChineseGroupName = spy;
                                    chatContacts.Add(cc);
                                }

                                ChatContactsDAL.AddChatContacts(chatContacts);
                            }

                            // When a group name comes with a type 1 notice, it replaces any name
                            // derived from members, and the chat's name type is forced to "2".
                            if (type == "1" && nameGroup != "")//boss创建讨论组
                            {
                                spy = nameGroup;
                                MsgChatDAL.UpdateChatNameType(cid, TxlConstants.ContactId, "2");

                                List<Contract> txlMassage = ContactDAL.GetAllById(TxlConstants.ContactId, s);
                                firstCName = gp.GetChineseSpell(spy);
                                fullCName = gp.Convert(spy);

                                ChatContactsDAL.UpdateChatContacts(cid, firstCName, fullCName, TxlConstants.ContactId, spy);

                                List<ChatContacts> chatContacts = new List<ChatContacts>();
                                for (int k = 0; k < txlMassage.Count; k++)
                                {
                                    ChatContacts cc = new ChatContacts();
                                    cc.BelongContact = TxlConstants.ContactId;
                                    cc.ConversationId = cid;
                                    cc.ContactId = txlMassage[k].ContactId.ToString();
                                    cc.NamePyFirst = txlMassage[k].FirstNamePy;//联系人姓名-拼音-首字母
                                    cc.NamePyFull = txlMassage[k].FullNamePy;//联系人姓名-拼音-全字母
                                    cc.ChatPyFirstName = firstCName;//聊天名称-拼音
                                    cc.ChatPyFullName = fullCName;//聊天名称-拼音-全字母
                                    cc.Type = "1";
                                    cc.ChineseName = txlMassage[k].Name;
                                    cc.ChineseGroupName = spy;
                                    chatContacts.Add(cc);
                                }

                                ChatContactsDAL.AddChatContacts(chatContacts);
                            }



                            // The target ids in s lose their chat-contact rows, and the name is
                            // rebuilt from the remaining recipient ids in cName.
                            if (type == "3" && nameType != "2")//非管理员修改
                            {
                                spy = ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, cName);
                                ChatContactsDAL.DeleteChatContacts(cid, s, TxlConstants.ContactId);

                                firstCName = gp.GetChineseSpell(spy);
                                fullCName = gp.Convert(spy);

                                ChatContactsDAL.UpdateChatContacts(cid, firstCName, fullCName, TxlConstants.ContactId, spy);

                            }



                            // This is a last fallback so that spy is not empty when it is used as
                            // the conversation name below.
                            if (spy == "")//群成员修改群名称
                            {
                                spy = ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, cName);
                            }




                            // Creates the conversation locally only when our own id is one of the
                            // recipient ids and the conversation is not stored yet.
                            if (Array.IndexOf(idStrWB, TxlConstants.ContactId.ToString()) >= 0)//是圈内人判断会话是否存在
                            {
                                // GetISConversation stops a duplicate conversation from being
                                // added when the same notice is handled again.
                                bool result = MsgChatDAL.GetISConversation(cid, TxlConstants.ContactId);

                                if (!result)
                                {
                                    // ManagerId is set to the sender of this notice, and NameType
                                    // is parsed from nameType, which was filled in earlier so the
                                    // parse has a value.
                                    MsgChatDAL.AddConversation(new MsgChat()
                                    {
                                        Name = spy,
                                        ConversationId = cid,//会话id 
                                        Members = cName,//成员，用逗号分割
                                        Type = 1,//会话类型，0:群会话，1：个人会话, 2公告 3系统消息
                                        ManagerId = send,
                                        NameType = Convert.ToInt32(nameType),
                                        IsStaticGroup = false,//是否是公共平台生成的固定会话
                                        MsgToken = Convert.ToInt32(TxlConstants.MsgServerToken),
                                        ConversationIdNew = "",
                                    },
                                        TxlConstants.ContactId);
                                }
                            }




                            // Runs for every type except 2 and writes the final name and member
                            // list, whatever the branches above chose.
                            MsgChatDAL.UpdateChatByConversationId(cid, CurrentUser.ContactId, spy, cName);

                        }
                        else 
                        {



                            // jd005回调接口 此处分为管理员操作和成员操作两种   
                            cName = memberIds.ToString().Substring(0, memberIds.Length - 1);//除去自己获得群名  
                            // This is the type 2 path; cName comes from the remaining recipient
                            // ids, the same way as in the branch above.
                            spy = MsgChatDAL.GetName(TxlConstants.ContactId, cid);//判断名称是否有修改
                            // If no name is stored or the name type is "2", the imGroupName from
                            // the notice is kept as nameGroup; otherwise a name is built from the
                            // remaining members.
                            if (nameType != "2" && spy != "")//判断讨论组不面固定
                            {
                                nameGroup = ContactDAL.GetNameBybelongContact(CurrentUser.ContactId, cName);//被移除时取剩余人员创建群名
                            }
                            // Being among the targets, which are the removed ids here, picks
                            // UpdateChat over UpdateChatByConversationId.
                            if (Array.IndexOf(list, TxlConstants.ContactId.ToString()) >= 0)//判断自己是否被移除
                            {
                                MsgChatDAL.UpdateChat(cid, CurrentUser.ContactId, nameGroup, cName);
                            }
                            else 
                            {
                                MsgChatDAL.UpdateChatByConversationId(cid, CurrentUser.ContactId, nameGroup, cName);
                            }
                            // Deletes the removed ids' chat-contact rows first, then stores the
                            // spellings of the chosen name.
                            ChatContactsDAL.DeleteChatContacts(cid, s, TxlConstants.ContactId);//修改讨论组通讯录
                            firstCName = gp.GetChineseSpell(nameGroup);
                            fullCName = gp.Convert(nameGroup);
                            ChatContactsDAL.UpdateChatContacts(cid, firstCName, fullCName, TxlConstants.ContactId, nameGroup);

                        }

                        //在消息表中添加节点
                        MsgRecord mr = new MsgRecord();
                        // The text is set only for types 1, 2, 3 and 5; any other type leaves it
                        // unset.
                        ChatBoxContent systemMessage = new ChatBoxContent();
                        systemMessage.SendTime = DateTime.Now;
                        // realCid keeps the real conversation id, because cid may be replaced
                        // below.
                        string realCid = cid;
                        // mr.Type is always "4" here, so the read-status block below always runs
                        // and its isReaded check always compares against WEBConversationId.
                        mr.Type = "4";
                        mr.SpeakerId = TxlConstants.ContactId.ToString();

                        if (type == "1")
                        {
                            systemMessage.Text = senderName + "邀请" + targetNames + "加入讨论组";
                            if (Array.IndexOf(list, TxlConstants.ContactId.ToString()) >= 0)
                            {
                                // Replace changes every copy of the current user's name in the
                                // sentence, the sender part included.
                                systemMessage.Text = systemMessage.Text.Replace(CurrentUser.Name, "您");
                            }
                        }
                        if (type == "2")
                        {

                            if (Array.IndexOf(list, TxlConstants.ContactId.ToString()) >= 0)
                            {
                                // When we are the one removed, the system record, its read status
                                // and the chat update below are all filed under "-1" instead of
                                // the real conversation. The real id is restored from realCid before
                                // the main window is told.
                                cid = "-1";
                                systemMessage.Text = "您被管理员移出了讨论组:" + nameGroup;
                            }
                            else
                            {
                                systemMessage.Text = targetNames + "被管理员移除了讨论组";
                            } 

                        }
                        if (type == "3")
                        {
                            systemMessage.Text = targetNames + "退出讨论组";
                        }
                        if (type == "5")
                        {
                            systemMessage.Text = targetNames + "通过扫描二维码加入讨论组";
                        }








                        // This is either the real id or "-1" when we were the one removed.
                        mr.ConversationId = cid;
                        // The whole ChatBoxContent object is stored as bytes from
                        // NetBits.ObjectToBytes; Text stays empty on the record itself.
                        byte[] chatContent = NetBits.ObjectToBytes(systemMessage);// 内容
                        mr.Content = chatContent;
                        mr.OccureTime = DateTime.Now;
                        mr.msgid = "";
                        mr.model = 0;
                        mr.Text = "";

                        // None of these three values can match here, because mr.Type was set to
                        // "4" above.
                        if (mr.Type != "5" && mr.Type != "6" && mr.Type != "7")
                        {
                            MsgReadedReq mrr = new MsgReadedReq();
                            mrr.sendId = send.ToString();
                            mrr.msgId = mr.msgid;
                            mrr.reciveTime = DateTime.Now;
                            mrr.conversationId = mr.ConversationId;

                            if (mr.Type != "1")
                            {
                                // The notice counts as read only if the web view currently has
                                // this exact conversation id open.
                                if (formM.WEBConversationId == mr.ConversationId)
                                {
                                    mrr.isReaded = 1;
                                }
                                else
                                {
                                    mrr.isReaded = 0;
                                }
                            }
                            else
                            {
                                mrr.isReaded = 0;
                            }
                            // The read status is keyed by conversation, contact and msgid, and it
                            // is updated if a row exists, otherwise added.
                            bool isHave = MsgChatDAL.IsHaveReadStatusId(mr.ConversationId, TxlConstants.ContactId, mr.msgid, TxlConstants.ContactId.ToString());
                            if (isHave)
                            {
                                MsgRecordsDAL.UpdateReadStatus(mrr, TxlConstants.ContactId);
                            }
                            else
                            {
                                MsgRecordsDAL.AddReadStatus(mrr, TxlConstants.ContactId);
                            }
                        }
                        // The record is added before UpdateChatRe, which is given the same record
                        // plus the name, text and member list.
                        MsgRecordsDAL.AddRecord(mr,TxlConstants.ContactId);
                        // nameType is parsed again here; it is non-empty because it was filled in
                        // before the type branches, but a non-numeric value would throw.
                        MsgChatDAL.UpdateChatRe(mr, Convert.ToInt32(nameType), spy, systemMessage.Text, TxlConstants.ContactId, cName);

                        // Looked up under the real conversation (realCid), since cid is still "-1"
                        // here when we were removed. A missing name type falls back to "1".
                        string storedNameType = MsgChatDAL.GetNameType(CurrentUser.ContactId, realCid);
                        // storedNameType is only passed on to the main window and does not change
                        // the local tables.
                        if (storedNameType == "")
                        {
                            storedNameType = "1";
                        }


                        //通知完成
                        if (type == "2")
                        {
                            // Restores the real id only when it was swapped for "-1", so the main
                            // window gets the actual conversation.
                            if (Array.IndexOf(list, TxlConstants.ContactId.ToString()) >= 0)
                            {
                                cid = realCid;

                            }
                        }
                        if (type == "2")
                        {
                            // Type 2 passes nameGroup as the name and s as an extra argument; the
                            // other types pass spy and an empty string.
                            formM.TempGroupChange(targetNames, cid, type, cid, s, managerId, nameGroup, s, storedNameType, systemMessage.Text);
                        }
                        else
                        {
                            formM.TempGroupChange(targetNames, cid, type, cid, s, managerId, spy, "", storedNameType, systemMessage.Text);
                        }

                      
                    }

            }
            }
            catch (Exception e)
            {

                // The full exception text is logged and the method returns normally, so the items
                // after the failing one are neither acknowledged nor applied.
                LogHelper.ErrorLog(e.ToString());

            }

        }
    }
}
