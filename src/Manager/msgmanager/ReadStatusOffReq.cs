/*
 * Handles an offline read-status notification whose entries sit in the dynamic msgReadedList. It
 * first sends one acknowledgement carrying the first entry's seq, then walks every entry and, for
 * each of type 0, sends a read-status request back to that entry's sender. Any exception ends the
 * work and is only logged.
 */
using VELLENO.DAL;
using IPIProtocol.msg;
using System;

namespace VELLENO.Manager.msgmanager
{
    class ReadStatusOffReq : BaseMsgDeliver
    {
        public ReadStatusOffReq(MainForm form, websocket.WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract user) : base(form, ws, ctm, user) { }

        public override void doDeliver(Object obj,websocket.IMWaitReq msg)
        {
            try {
                MsgReadRsp rsp = new MsgReadRsp();
                rsp.cmd = 33084;
                rsp.result = 1;
                // An empty list throws here, so no acknowledgement is sent.
                rsp.seq = ((dynamic)obj).msgReadedList[0].seq;
                wsm.sendReadStatusRsp(rsp);

                int count = ((dynamic)obj).msgReadedList.Count;
                for (int i = 0; i < count; i++)
                {

                    int type = (int)((dynamic)obj).msgReadedList[i].type;
                    string id = ((dynamic)obj).msgReadedList[i].msgId;
                    // Entries of any other type get no request.
                    if (type == 0)
                    {
                        MsgReadedReq req = new MsgReadedReq();
                        // The read flag comes from the local message records for the current
                        // contact and this message id.
                        req.isReaded = Convert.ToInt32(MsgRecordsDAL.SearchIsRead(TxlConstants.ContactId, id));
                        req.cmd = 315;
                        req.seq = Convert.ToInt32(Global.MakeSequence());
                        req.token = Convert.ToInt32(TxlConstants.MsgServerToken);
                        req.sendId = TxlConstants.ContactId.ToString();
                        req.msgId = id;
                        req.type = 1;
                        req.reciveTime = DateTime.Now;
                        // Always 0, since only type 0 reaches here.
                        req.grouptype = type;
                        req.conversationId =((dynamic)obj).msgReadedList[i].conversationId;
                        // The entry's sender becomes the sole recipient of this request.
                        string receiver = (string)((dynamic)obj).msgReadedList[i].sendId;

                        req.recipientIds = new string[1];
                        req.recipientIds[0] = receiver;
                        wsm.sendReadStatus(req);
                    }
                   
                }
            } catch (Exception e) {
                // A failure partway leaves earlier requests sent and skips the rest.
                LogHelper.ErrorLog("阅读状态离线：" + e);
            }


        }
    }
}
