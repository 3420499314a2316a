/*
 * Handles a server push announcing that discussion groups were renamed, taking the entries of
 * obj.list one at a time in order. For each entry it sends an acknowledgement over the websocket.
 * It then renames the local conversation if one exists, or creates it along with its member rows.
 * Next it stores a system message saying who renamed it, replaces the recent-chat row and tells
 * the main form to refresh. Any exception stops the remaining entries and is only logged.
 */
using DevCapture;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib.Controls;
using IPIProtocol.msg;
using IPIUtility;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Relies on BaseMsgDeliver for the formM and wsm fields used below.
    /// </summary>
    public class ChangeGroServerMsgReqReceiver : BaseMsgDeliver
    {
        public ChangeGroServerMsgReqReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        /// <summary>
        /// obj is dynamic JSON with a top-level seq and a list whose entries carry seq,
        /// conversationId, imGroupName, recipientIds and senderId; a missing member throws at run
        /// time.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // Blocks this worker thread, polling once a second, until formM.pageLoaded is nonzero,
                // then waits one more second. If it stays 0 the loop never ends.
                while (formM.pageLoaded == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                System.Threading.Thread.Sleep(1000);
                int count = obj.list.Count;
                for (int i = 0; i < count; i++)
                {
                    // The acknowledgement echoes the outer seq and this entry's seq with result 1,
                    // and it is sent before any local write, so a later failure still leaves the
                    // entry acknowledged.
                    GroMsgChangeRsp ret = new GroMsgChangeRsp();
                    ret.seqs = new int[] { (int)obj.list[i].seq };
                    ret.seq = (int)obj.seq;
                    ret.cmd = 33062;
                    ret.result = 1;
                    wsm.send(ret);

                    string groId = (string)obj.list[i].conversationId.Value;
                    string groName = (string)obj.list[i].imGroupName.Value;
                    // Builds a comma-joined member list, e.g. ["3_10","3_11"] becomes "3_10,3_11,"
                    // then "3_10,3_11" then "10,11"; Replace strips every "3_" occurrence, not
                    // only prefixes.
                    JArray resultArray = (JArray)obj.list[i].recipientIds;
                    ArrayList liste = new ArrayList();
                    foreach (JToken r in resultArray) liste.Add(r);
                    string[] results = new string[liste.Count];
                    for (int j = 0; j < liste.Count; j++)
                    {
                        results[j] = liste[j].ToString();
                    }
                    string memberIds = "";
                    for (int a = 0; a < results.Length; a++)
                    {
                        memberIds += results[a] + ",";
                    }
                    // An empty recipientIds array leaves memberIds as "", so Substring(0, -1)
                    // throws and the catch ends processing.
                    memberIds = memberIds.Substring(0, memberIds.Length - 1).Replace("3_", "");

                    // Stored with the chat name and later converted to an int for model.NameType.
                    string nameType = "2";


                    string senderId = obj.list[i].senderId.ToString();
                    DateTime nowTime = DateTime.Now;
                    string msgToken = TxlConstants.MsgServerToken.ToString();

                    // Chooses between renaming the existing conversation and inserting a new one
                    // with member rows.
                    bool isConversation = MsgChatDAL.GetISConversation(groId, TxlConstants.ContactId);
                    getPYHelper pyHelper = new getPYHelper();
                    string groPyFirst = pyHelper.GetChineseSpell(groName);
                    string groPyFull = pyHelper.Convert(groName);

                    if (isConversation)
                    {
                        MsgChatDAL.UpdateChatName(groId, TxlConstants.ContactId, groName, nameType);
                        ChatContactsDAL.UpdateChatContacts(groId, groPyFirst, groPyFull, TxlConstants.ContactId, groName);
                    }
                    else
                    {
                        // Convert.ToInt32 throws if senderId is not numeric.
                        MsgChatDAL.AddChatName(groId, TxlConstants.ContactId, groName, nameType, memberIds, msgToken, nowTime, Convert.ToInt32(senderId));
                        // Member rows are built only for contacts the local store returns for
                        // memberIds, so ids it does not know get no row.
                        List<Contract> contacts = ContactDAL.GetAllById(TxlConstants.ContactId, memberIds);
                        List<ChatContacts> chatContactsList = new List<ChatContacts>();
                        for (int r = 0; r < contacts.Count; r++)
                        {
                            ChatContacts chatContacts = new ChatContacts();
                            chatContacts.BelongContact = TxlConstants.ContactId;
                            chatContacts.ConversationId = groId;
                            chatContacts.ContactId = contacts[r].ContactId.ToString();
                            chatContacts.NamePyFirst = contacts[r].FirstNamePy;
                            chatContacts.NamePyFull = contacts[r].FullNamePy;
                            chatContacts.ChatPyFirstName = groPyFirst;
                            chatContacts.ChatPyFullName = groPyFull;
                            chatContacts.Type = "2";
                            chatContacts.ChineseName = contacts[r].Name;
                            chatContacts.ChineseGroupName = groName;
                            chatContactsList.Add(chatContacts);
                        }
                        ChatContactsDAL.AddChatContacts(chatContactsList);
                    }
                    // Read after the update or insert above, so it reflects the rows just written;
                    // it is only passed to the form at the end.
                    string ManagerId = MsgChatDAL.GetManagerId(TxlConstants.ContactId, groId);

                    ChatBoxContent contents = new ChatBoxContent();
                    MsgRecord mrd = new MsgRecord();

                    contents.SendTime = DateTime.Now;
                    mrd.ConversationId = groId;
                    mrd.SpeakerId = senderId;
                    string names = ContactDAL.GetNameById(TxlConstants.ContactId, senderId);
                    contents.Text = names + "修改讨论组名为" + groName;
                    // The content is serialized to bytes here and deserialized again below to read
                    // Text and Title back for the model.
                    mrd.Content = IPIUtility.NetBits.ObjectToBytes(contents);
                    mrd.OccureTime = DateTime.Now;
                    mrd.Type = "4";
                    mrd.msgid = "";
                    mrd.model = 0;
                    mrd.Text = "";
                    MsgRecordsDAL.AddRecord(mrd, TxlConstants.ContactId);



                    ConModel model = new ConModel();
                    model.Name = groName;
                    model.ConversationId = mrd.ConversationId;
                    // Applying {0:u} to an already formatted string leaves it unchanged, so the
                    // value keeps the yyyy-MM-dd HH:mm:ss.fff pattern.
                    model.OccureTime = string.Format("{0:u}", mrd.OccureTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    model.Content = ((IPILib.Controls.ChatBoxContent)IPIUtility.NetBits.BytesToObject(mrd.Content)).Text;
                    model.Type = mrd.Type;
                    model.NameType = Convert.ToInt32(nameType);
                    // Set from the sender, not from the ManagerId read earlier.
                    model.ManagerId = Convert.ToInt64(senderId);
                    model.IsStaticGroup = "false";
                    model.model = mrd.model;
                    model.Title = ((IPILib.Controls.ChatBoxContent)IPIUtility.NetBits.BytesToObject(mrd.Content)).Title;
                    model.SpeakerId = mrd.SpeakerId;
                    model.IsTop = Convert.ToInt32(MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, mrd.ConversationId));
                    model.MyContactId = formM.CurrentUser.ContactId;
                    model.MyName = formM.CurrentUser.Name;
                    model.ContactId = memberIds;

                    string disturbStatus = LoginDAL.GetDisturbStatus(TxlConstants.ContactId, mrd.ConversationId);

                    // Deleting before adding replaces the recent-chat row for this conversation
                    // rather than adding a second one.
                    MsgChatDAL.DeleteMsgChatReByConversationId(mrd.ConversationId, formM.CurrentUser.ContactId);
                    MsgChatDAL.AddChatReS(model, formM.CurrentUser.ContactId, formM.CurrentUser.Name, disturbStatus);


                    // Runs last, after all database writes for the entry, so the form sees the
                    // stored state.
                    formM.ThreadpUpdateGroSuccess(groName, groId, senderId, memberIds, ManagerId);
                }
            }
            catch (Exception ex)
            {
                // Entries already handled keep their database changes and acknowledgements; the
                // remaining entries are skipped.
                LogHelper.ErrorLog("讨论组信息变更：" + ex);
            }

        }
    }
}
