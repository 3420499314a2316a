/*
 * Turns a service-invitation reply whose content contains "start" into a chat entry between the
 * sender and the recipient, and pushes that entry to the main form. Before doing anything, it
 * blocks the calling thread until the form reports its page as loaded, then waits one more second.
 * Content without "start" produces no entry.
 */
using System;
using System.Linq;
using VELLENO.Manager.websocket;
using IPIProtocol.msg;
using IPILib.Controls;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 服务邀请
    /// </summary>
    public class ReceiverVedioRsp : BaseMsgDeliver
    {
        public ReceiverVedioRsp(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract user)
            : base(form, ws, ctm, user)
        {
        }

       
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            // The loop checks pageLoaded once a second with no limit, and it ends only when the
            // value is nonzero.
            while (formM.pageLoaded == 0)
            {
                System.Threading.Thread.Sleep(1000);
            }
            System.Threading.Thread.Sleep(1000);
            string content = obj.content;
            if (content.Contains("start"))
            {
                int recipientId = (int)obj.recipientId;
                int senderId = (int)obj.senderId;
                string[] recipientIds = new string[2];
                recipientIds[0] = recipientId.ToString();
                recipientIds[1] = senderId.ToString();
                IPILib.Controls.ChatBoxContent chatContent = new ChatBoxContent();
                // The smaller id always comes first, so both parties build the same conversation
                // id. For example, with sender 42 and recipient 7, 7 > 42 is false and the id is
                // "7_42".
                if (recipientId > senderId)
                {
                    chatContent.ConversationId = senderId + "_" + recipientId;
                }
                else
                {
                    chatContent.ConversationId = recipientId + "_" + senderId;
                }
                // "yes" is matched case-insensitively, while "start" above is matched with case.
                if (content.ToLower().Contains("yes"))
                {
                    chatContent.Type = "7";
                }
                else
                {
                    chatContent.Type = "6";
                }
                chatContent.Text = "";
                chatContent.ManagerId = senderId;
                chatContent.UserName = VELLENO.DAL.ContactDAL.GetContactById(senderId, CurrentUser.ContactId).Name;
                chatContent.SendTime = DateTime.Now;
                // The message id is the local time to the millisecond as 17 digits, so two entries
                // created in the same millisecond share an id.
                chatContent.msgid = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // recipientIds holds both parties, the recipient first and then the sender.
                formM.PushContactMessage(senderId.ToString(), 2, null, chatContent, recipientIds, CurrentUser.ContactId, "0");
            }
        }

    }
}
