/*
 * Handles a server notice that another participant recalled a message. It first acknowledges the
 * notice. It then rewrites the stored copy of that message to read "<sender name> recalled a
 * message" and refreshes the conversation's summary line. Finally it passes a JSON description of
 * the change to the main form on its UI thread. Any exception is logged and swallowed, so the
 * acknowledgement may already have been sent when a later step fails.
 */
using System;
using System.Collections.Generic;
using VELLENO.Manager.websocket;
using IPIProtocol.msg;
using IPILib.Controls;
using log4net.Core;
using IPIUtility;
using Newtonsoft.Json;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 撤回消息请求接收器
    /// </summary>
    public class RecallMsgReqReceiver : BaseMsgDeliver
    {
        public RecallMsgReqReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model .Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            
            try
            {
                // The reply echoes the notice's seq with result 1 so the server can pair it with
                // the notice, and it is sent before any local work.
                RecallRsp recallReq = new RecallRsp();
                recallReq.cmd = 33098;
                recallReq.seq = obj.seq;
                recallReq.result = 1;
                wsm.send(recallReq);
               

                long recallSenderId = obj.senderId;
                string recallOwner = recallSenderId.ToString();
                // The display text is the sender's contact name, looked up under the current
                // user's contact id, followed by the recall notice text.
                string recallnew = DAL.ContactDAL.GetNameById(TxlConstants.ContactId, recallOwner) + "撤回了一条消息";
                string recallMsgId = obj.msgId;
                string recallconversationId = obj.conversationId.ToString();



                List<VELLENO.Model.MsgRecord> records = VELLENO.DAL.MsgRecordsDAL.SelectRecallContent(recallMsgId, TxlConstants.ContactId);
                // 本地没有这条消息时没有记录可改，照样刷新会话和界面
                if (records.Count > 0)
                {
                    // The stored content is a serialized ChatBoxContent. Only its Text is
                    // replaced, and it is reserialized so the blob and the text column stay in
                    // agreement; only the first matching record is read.
                    ChatBoxContent content = (ChatBoxContent)NetBits.BytesToObject(records[0].Content);
                    content.Text = recallnew;
                    byte[] data = NetBits.ObjectToBytes(content);
                    VELLENO.DAL.MsgRecordsDAL.UpdateRecordbyMsgId(recallMsgId, TxlConstants.ContactId, recallnew, data);
                }


                List<VELLENO.Model.MsgRecord> before = VELLENO.DAL.MsgRecordsDAL.GetBeforeMsgByConId(recallconversationId, TxlConstants.ContactId);
                string speakerId = recallOwner;
                string types = "4";
                // The summary uses the text of the first record returned for the conversation, or
                // the recall text when none is returned; the speaker is the recall sender either
                // way.
                string text = before.Count > 0 ? before[0].Text : recallnew;

                VELLENO.DAL.MsgChatDAL.UpdateChatReBeforeMsg(recallconversationId, TxlConstants.ContactId, speakerId, text, types);
                // EscapeHtml makes the serializer escape HTML characters such as < and & inside
                // the string values.
                string Json = JsonConvert.SerializeObject(new
                {
                    id = recallMsgId,
                    speakerid = speakerId,
                    text = text,
                    types = types,
                    ConversationId = recallconversationId,
                    content = recallnew
                }, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                // BeginInvoke queues the callback on the form's UI thread and returns at once, so
                // doDeliver does not wait for the UI update.
                formM.BeginInvoke(new EventHandler(delegate
                {
                    formM.callbackRecall(Json);
                }));

            }
            catch (Exception c)
            {
                LogHelper.ErrorLog("撤回消息处理失败", c);
            }

        }

    }
}
