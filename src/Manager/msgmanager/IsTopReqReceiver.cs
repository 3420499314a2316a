/*
 * Handles a server request that either pins a conversation or sets its do-not-disturb status.
 * IsTopReqReceiver first acknowledges, then maps some server conversation ids to local negative
 * ids. For topType 2 it updates the form and then stores the disturb status; for any other value
 * it stores the top flag and then notifies the form. IsTopRspReceiver does nothing with its
 * message.
 */
using IPIProtocol.msg;
using VELLENO.DAL;
using VELLENO.Manager.websocket;
using VELLENO.Model;

namespace VELLENO.Manager.msgmanager
{
    public class IsTopReqReceiver : BaseMsgDeliver
    {
        public IsTopReqReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        { }

        /// <summary>
        /// 处理置顶与免打扰请求
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="msg"></param>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            //回复服务器
            sendTopRsp sendtop = new sendTopRsp();
            // The acknowledgment goes out before any local work. There is no try/catch here, so a
            // later exception reaches the caller after result 1 was already sent.
            sendtop.cmd = 33093;
            sendtop.seq = obj.seq;
            sendtop.result = 1;
            wsm.send(sendtop);

            string conversationId = obj.conversationId;
            // For example, "2" and "3" both become "-4", and "13" becomes "-1". Any other id, such
            // as "12", passes through unchanged.
            if (conversationId == "1") { conversationId = "-3"; }
            else if (conversationId == "2" || conversationId == "3") { conversationId = "-4"; }
            else if (conversationId == "4") { conversationId = "-5"; }
            else if (conversationId == "5") { conversationId = "-6"; }
            else if (conversationId == "6" || conversationId == "7") { conversationId = "-7"; }
            else if (conversationId == "8") { conversationId = "-8"; }
            else if (conversationId == "9") { conversationId = "-9"; }
            else if (conversationId == "10") { conversationId = "-10"; }
            else if (conversationId == "11") { conversationId = "-11"; }
            else if (conversationId == "13") { conversationId = "-1"; }
            else if (conversationId == "14") { conversationId = "-14"; }
            // Any topType other than 2 is stored as the top flag in string form.
            int topType = obj.topType;
            if (topType != 2)
            {
                MsgChatDAL.UpdateChatReTop(conversationId, TxlConstants.ContactId, topType.ToString());
                // The argument is a hand-built object literal in single quotes, and the values are
                // inserted without escaping.
                string arg = "{conversationId:'" + conversationId + "',IsTop:'" + topType.ToString() + "'}";
                formM.sendIsTopSucc(arg);
            }
            else
            {
                // The form is told before the database is updated, so the UI reflects the new
                // status even if the update fails.
                int reminedStatus = obj.reminedStatus;
                //免打扰
                string arg = "{type:'" + reminedStatus + "',ConversationId:'" + conversationId + "'}";
                formM.CallbackOpenDis(arg);
                LoginDAL.UpdateAPPBaseDisturb(TxlConstants.ContactId, reminedStatus.ToString(), conversationId);
            }
        }
    }

    public class IsTopRspReceiver : BaseMsgDeliver
    {
        public IsTopRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        { }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            
        }
    }
}
