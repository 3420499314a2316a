/*
 * Handles a file transmission response: any result other than 1 rewrites the current user's stored
 * chat record for that file source id with status 6, then tells the main form the file failed.
 */
using System;
using VELLENO.DAL;
using VELLENO.Model;
using VELLENO.Manager.websocket;
using IPIUtility;
using VELLENO.Manager.msgmanager;
using IPILib.Controls;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 文件上传传输响应接收处理
    /// </summary>
    class FileServerTransmissionRspReceiver : BaseMsgDeliver
    {
        public FileServerTransmissionRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {

        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                if (obj != null)
                {
                    int dResult = obj.result;
                    LogHelper.InfoLog("收到文件信息响应，sourceid：" + obj.filesourceid + "，结果：" + dResult);
                    if (dResult != 1)
                    {
                        ChatBoxContent o = new ChatBoxContent();
                        // Uses the first matching record; an empty result throws into the catch
                        // below, so neither the update nor the form call happens.
                        MsgRecord record = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(Convert.ToInt64(obj.filesourceid), CurrentUser.ContactId)[0];

                        o = (ChatBoxContent)NetBits.BytesToObject(record.Content);
                        // The same 6 goes to the form below, keeping the stored record and the UI
                        // in step.
                        o.status = 6;

                        byte[] content = NetBits.ObjectToBytes(o);

                        MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(obj.filesourceid), CurrentUser.ContactId, content);

                        formM.ThreadpWEBFileFail("6", "0", Convert.ToInt64(msg.filesourceid), "");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are only logged, so the caller never sees a failure.
                LogHelper.ErrorLog( ex.ToString());
            }
        }
    }
}
