/*
 * Handles an incoming batch of static-group notices from raw bytes. It parses the batch and at
 * once sends back a SendStaticGroupMsgRsp. That reply echoes the group id and every entry's seq
 * with result 1. Only then does it wait for the form to load, wait 2 more seconds, and push
 * notices of type 4 into the chat view. The acknowledgement goes out before anything is shown, so
 * a later failure is only logged.
 */
using System;
using VELLENO.Manager.websocket;
using IPIProtocol.msg;
using IPIProtocol;
using VELLENO.Model;
using System.Threading;
using VELLENO.DAL;
using System.Windows.Forms;
using ESBasic;
using VELLENO.Manager;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VELLENO.Helper;
using System.Linq;
using IPILib.Controls;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 发送消息
    /// </summary>
    public class SendStaticGroupXTReqMsg : BaseDataDeliver
    {
        public SendStaticGroupXTReqMsg(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(byte[] data)
        {
            try
            {
                StaticGroupXTReqMsg msg = new StaticGroupXTReqMsg();
                msg.readBody(data);

                SendStaticGroupMsgRsp m = new SendStaticGroupMsgRsp();
                m.cmd = 33049;
                // Any NUL characters in the parsed group id are stripped before it goes into the
                // acknowledgement.
                m.groupId = msg.groupId.ToString().Replace("\0", "");
                // seqs has imCount slots filled from list by index; a list shorter than imCount
                // throws before anything is sent, and that batch is never acknowledged.
                m.seqs = new int[msg.imCount];
                for (int i = 0; i < msg.imCount; i++)
                {
                    m.seqs[i] = (int)msg.list[i].seq;
                }
                // The acknowledgement always reports success, whatever happens when the notices
                // are displayed.
                m.result = 1;
                wsm.send(m);

                while (formM.pageLoaded == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                // After pageLoaded becomes non-zero, a further 2 seconds pass before anything is
                // shown.
                System.Threading.Thread.Sleep(2000);
                if (msg.imCount > 0 && msg.list != null)
                {
                    foreach (StaticGroupXT notice in msg.list)
                    {

                        // Only type 4 entries are displayed; other types are acknowledged above
                        // and then skipped.
                        if (notice.type == 4)
                        {
                            ChatBoxContent item = new ChatBoxContent();
                            item.Text = Encoding.Default.GetString(notice.content);
                            item.SendTime = DateTime.Now;
                            item.ManagerId = Convert.ToInt64(notice.senderId);
                            item.ConversationId = msg.groupId.ToString();
                            item.Type = "4";
                            // An empty msgid and model 0 keep these notices out of the send-status
                            // handling used for the user's own messages.
                            item.msgid = "";
                            item.model = 0;
                            item.IsStaticGroup = "True";
                            // When the text contains this phrase, LSgroup is left empty instead of
                            // being looked up for the group.
                            if (!item.Text.Contains("解散了"))
                            {
                                item.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, item.ConversationId);
                            }
                            else
                            {
                                item.LSgroup = "";
                            }
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, item.ConversationId);
                            string[] rs = members.Split(',');
                            // The member list is split from the same comma-separated string used
                            // by the send-reply handler.
                            formM.PushContactMessage(item.ManagerId.ToString(), 1, notice.content, item, rs, CurrentUser.ContactId, "1");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Parsing or display errors are only logged; the acknowledgement may already have
                // gone out.
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
