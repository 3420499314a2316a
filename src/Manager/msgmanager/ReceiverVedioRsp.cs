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
            while (formM.JZover == 0)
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
                IPILib.Controls.ChatBoxContent content1 = new ChatBoxContent();
                if (recipientId > senderId)
                {
                    content1.ConversationId = senderId + "_" + recipientId;
                }
                else
                {
                    content1.ConversationId = recipientId + "_" + senderId;
                }
                if (content.ToLower().Contains("yes"))
                {
                    content1.Type = "7";
                }
                else
                {
                    content1.Type = "6";
                }
                content1.Text = "";
                content1.ManagerId = senderId;
                content1.UserName = VELLENO.DAL.ContactDAL.GetContactById(senderId, CurrentUser.ContactId).Name;
                content1.SendTime = DateTime.Now;
                content1.msgid = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                formM.PushContactMessage(senderId.ToString(), 2, null, content1, recipientIds, CurrentUser.ContactId, "0");
            }
        }

    }
}
