/*
 * Handles the server's reply to the current user's own recall. The message and conversation ids
 * come from the original request held in msg.recallreq, not from the reply body. The stored record
 * is changed to read "you recalled a message" and the conversation summary is refreshed. Unlike
 * the notice handler, it sends nothing back and does not call the form, and errors are only
 * logged.
 */
using System.Collections.Generic;
using VELLENO.Manager.websocket;
using IPIProtocol.msg;
using IPILib.Controls;
using log4net.Core;
using IPIUtility;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 撤回消息回应接收器
    /// </summary>
    public class RecallMsgRspReceiver : BaseMsgDeliver
    {
        public RecallMsgRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract  user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try{
                string recallnew = "你撤回了一条消息";
                //实时修改本地数据库撤回记录展示文本
                List<VELLENO.Model .MsgRecord> records = VELLENO.DAL.MsgRecordsDAL.SelectRecallContent(msg.recallreq.msgId, TxlConstants.ContactId);
                // Only the first matching record is changed, and its Text and serialized blob are
                // updated together.
                ChatBoxContent content = (ChatBoxContent)NetBits.BytesToObject(records[0].Content);
                content.Text = recallnew;
                byte[] data = NetBits.ObjectToBytes(content);
                VELLENO.DAL.MsgRecordsDAL.UpdateRecordbyMsgId(msg.recallreq.msgId, TxlConstants.ContactId, recallnew, data);
                //实时修改chat记录展示文本
                List<VELLENO.Model.MsgRecord> before = VELLENO.DAL.MsgRecordsDAL.GetBeforeMsgByConId(msg.recallreq.conversationId, TxlConstants.ContactId);
                string speakerId="";
                string types="4";
                // Both the text and the speaker come from the first record returned for the
                // conversation, with type "4", the same value the notice handler passes.
                string text=before[0].Text;
                
                    speakerId=before[0].SpeakerId;
        
                VELLENO.DAL.MsgChatDAL.UpdateChatReBeforeMsg(msg.recallreq.conversationId, TxlConstants.ContactId, speakerId, text, types);
            }
            catch (System.Exception ex)
            {
                LogHelper.ErrorLog("撤回回应处理失败", ex);
            }
        }
    }
}
