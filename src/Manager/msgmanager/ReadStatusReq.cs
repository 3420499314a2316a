/*
 * Handles an incoming read-status message, supplied as a dynamic object, by branching on its type
 * field. For group messages (type 0), it acknowledges with a 33083 response and looks up whether
 * the current contact has read the message. It then sends a 315 read-status request back to the
 * message's sender. For direct messages (type 1), it sends the same acknowledgement, then updates
 * or inserts the stored read status for the current contact. When that status is read, it passes
 * the sender id to the main form.
 */
using VELLENO.DAL;
using IPIProtocol.msg;
using System;
using VELLENO.Model;
using VELLENO.Manager.websocket;
using IPIUtility;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 阅读状态
    /// </summary>
    class ReadStatusReq : BaseMsgDeliver
    {
        public ReadStatusReq(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        { }

        public override void doDeliver(Object obj, IMWaitReq msg)
        {
            try
            {
                // The explicit cast throws if type is missing or not numeric, and the catch below
                // handles it; any type other than 0 or 1 falls through without a reply.
                int type = (int)((dynamic)obj).type;
                string msgId = ((dynamic)obj).msgId;

                if (type == 0)  //群消息阅读状态
                {
                    MsgReadRsp rsp = new MsgReadRsp();
                    rsp.cmd = 33083;
                    rsp.result = 1;
                    // The acknowledgement echoes the incoming seq; the outgoing request below gets
                    // a fresh sequence instead.
                    rsp.seq = ((dynamic)obj).seq;
                    wsm.sendReadStatusRsp(rsp);

                    MsgReadedReq readedReq = new MsgReadedReq();
                    readedReq.isReaded = Convert.ToInt32(MsgRecordsDAL.SearchIsRead(TxlConstants.ContactId, msgId));// 1 已读，0 未读
                    readedReq.cmd = 315;
                    readedReq.seq = Convert.ToInt32(Global.MakeSequence());
                    readedReq.token = Convert.ToInt32(TxlConstants.MsgServerToken);
                    readedReq.sendId = TxlConstants.ContactId.ToString();
                    readedReq.msgId = msgId;
                    readedReq.type = 1;
                    readedReq.reciveTime = DateTime.Now;
                    readedReq.grouptype = type;
                    readedReq.conversationId = ((dynamic)obj).conversationId;
                    string recipientId = (string)((dynamic)obj).sendId;
                    // The status goes only to the original sender, as a one-element recipient
                    // array.
                    readedReq.recipientIds = new string[] { recipientId };

                    wsm.sendReadStatus(readedReq);
                }
                if (type == 1)  //单聊消息阅读状态
                {
                    MsgReadRsp rsp = new MsgReadRsp();
                    rsp.cmd = 33083;
                    rsp.result = 1;
                    rsp.seq = ((dynamic)obj).seq;
                    wsm.sendReadStatusRsp(rsp);

                    MsgReadedReq readedStatus = new MsgReadedReq();
                    readedStatus.isReaded = ((dynamic)obj).isReaded;
                    readedStatus.sendId = ((dynamic)obj).sendId;
                    readedStatus.msgId = ((dynamic)obj).msgId;
                    readedStatus.conversationId = ((dynamic)obj).conversationId;
                    readedStatus.reciveTime = DateTime.Now;

                    // The existence check keyed by conversation, current contact, message and
                    // sender decides update versus insert, so a repeated notification updates the
                    // existing record rather than adding another.
                    if (MsgChatDAL.IsHaveReadStatusId(readedStatus.conversationId, TxlConstants.ContactId, readedStatus.msgId, readedStatus.sendId))
                    {
                        MsgRecordsDAL.UpdateReadStatus(readedStatus, TxlConstants.ContactId);
                    }
                    else
                    {
                        MsgRecordsDAL.AddReadStatus(readedStatus, TxlConstants.ContactId);
                    }
                    // Only isReaded equal to 1 reaches the form; 0 is just stored.
                    if (readedStatus.isReaded == 1)
                    {
                        formM.ThreadpLineStatus(readedStatus.sendId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failure before the acknowledgement
                // leaves the request unanswered.
                LogHelper.ErrorLog("阅读状态：" + ex);
            }
        }
    }
}
