/*
 * Downloads a file relayed by the server, using the stored path found by the message's source id,
 * and logs any failure rather than rethrowing it.
 */
using VELLENO.Manager.websocket;
using log4net;
using System;

namespace VELLENO.Manager.msgmanager
{
    class FileServerTransmissionReceiver : BaseMsgDeliver
    {
        public FileServerTransmissionReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract user) : base(form, ws, ctm, user)
        { }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // A null payload is ignored with no download and no log entry.
                if (obj != null)
                {
                    //从服务器接收服务器中转文件和通知
                    long sourceId = obj.sourceid;
                    int recipientId = obj.recipientId;

                    // The record lookup is keyed by the current contact id together with the
                    // source id.
                    string filePath = VELLENO.DAL.MsgRecordsDAL.SelectConBySourceid(TxlConstants.ContactId,sourceId);
                    formM.frManager.downloadFromFileServer(sourceId, filePath);
                }
            }
            catch (Exception ex)
            {
                // Errors, including a payload missing an expected member, are only logged.
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
