/*
 * Processes a batch of offline message recalls. For each recalled entry it rewrites the stored
 * message to a recall notice and picks the conversation's preview text. It then acknowledges the
 * recalled seqs over the websocket and updates the chat list. Last, it hands one JSON notification
 * per recall to the main form on its UI thread.
 */
using System;
using System.Collections.Generic;
using VELLENO.Manager.websocket;
using VELLENO.Model;


using VELLENO.DAL;
using IPIProtocol.msg;
using IPIProtocol;
using ESBasic;
using IPILib.Controls;
using IPIUtility;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace VELLENO.Manager.msgmanager
{
    public class OfflineRecallMsgReqReceiver : BaseMsgDeliver
    {
        public OfflineRecallMsgReqReceiver(MainForm form, WSManager ws,  CommonTxlManager ctm, VELLENO.Model.Contract user)
            : base (form, ws, ctm,  user)
        {
        }

       

        /// <summary>
        /// Nothing is sent, not even an acknowledgement, when obj is null or its msgBackList is
        /// empty.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
          
            if (obj != null && obj.msgBackList.Count > 0)
            {
                OfflineRecallRsp rsp = new OfflineRecallRsp();
                List<MsgBackOffline> backs = new List<MsgBackOffline>();

                for (int i = 0; i < obj.msgBackList.Count; i++)
                {
              
                    MsgBackOffline back = new MsgBackOffline();
                    back.msgId = obj.msgBackList[i].msgId;
                    back.senderId = obj.msgBackList[i].senderId;
                    // The notice is the sender's contact name followed by a fixed recall phrase,
                    // and it becomes the new text of the message.
                    back.content = ContactDAL.GetNameById(TxlConstants.ContactId, back.senderId.ToString()) + "撤回了一条消息";
                    back.seq = obj.msgBackList[i].seq;
                    back.conversationId = obj.msgBackList[i].conversationId;
                    List<MsgRecord> list = MsgRecordsDAL.SelectRecallContent(back.msgId, TxlConstants.ContactId);
                    // 本地没有这条消息（已删除，或只在别的终端收过）时没有记录可改，照样回执、刷新会话
                    if (list.Count > 0)
                    {
                        // Only the first matching record is used: its serialized ChatBoxContent is
                        // deserialized, its Text replaced, and it is reserialized so that the text
                        // and binary columns both carry the notice.
                        ChatBoxContent box = (ChatBoxContent)NetBits.BytesToObject(list[0].Content);
                        box.Text = back.content;
                        back.Bcontent = IPIUtility.NetBits.ObjectToBytes(box); //内容从文字到content
                        MsgRecordsDAL.UpdateRecordbyMsgId(back.msgId, TxlConstants.ContactId, back.content,back.Bcontent); //修改撤回之后的文字
                    }

                    // This query runs after the record update, so the preview it returns can
                    // already include the rewritten text.
                    List<MsgRecord> bodyList = MsgRecordsDAL.GetBeforeMsgByConId(back.conversationId, TxlConstants.ContactId);
                    // When the conversation has no record, the notice itself serves as the
                    // preview.
                    back.Text = bodyList.Count > 0 ? bodyList[0].Text : back.content;
                    backs.Add(back);
                }

                // Seqs keep the input order, one per recall, forming the acknowledgement list.
                rsp.seqs = new int[backs.Count];
                for (int j = 0; j < backs.Count; j++)
                {
                    rsp.seqs[j] = backs[j].seq;
                }

              
                rsp.cmd = 33099;
                // The response echoes the request's seq so the server can match it.
                rsp.seq = obj.seq;
                rsp.result = 1;

               
                this.wsm.send(rsp);
                MsgChatDAL.UpdateChatReBeforeMsg(backs, TxlConstants.ContactId);

                foreach (var back in backs)
                {
                    string Json = "{id:'" + EscapeJs(back.msgId) + "',speakerid:'" + EscapeJs(back.senderId) + "',text:'" + EscapeJs(back.Text)
                    + "',types:'" + 4 + "',ConversationId:'" + EscapeJs(back.conversationId) + "',content:'" + EscapeJs(back.content)
                    + "'}";
                    // BeginInvoke queues the callback on the form's thread without blocking. Json
                    // is declared inside the loop, so each delegate captures its own string.
                    formM.BeginInvoke(new EventHandler(delegate { formM.callbackRecall(Json); }));
                }
               
            }
           
          
        }

        private static string EscapeJs(object value)
        {
            if (value == null) return string.Empty;
            string s = value.ToString();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&'
                    || c < 0x20 || c == '\u2028' || c == '\u2029')
                {
                    // A char is one UTF-16 unit, so four lowercase hex digits always suffice.
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

    }
}
