/*
 * Handles the server's response to a file transmission request and branches on its result code. A
 * result of 1 links the returned sourceid to the pending message id in the record store and in the
 * form's file dictionary, then marks the item as uploading. Results 2 and 3 rewrite the stored
 * chat content with status 14 or 15. Any other result resets the stored status to 0. Each branch
 * updates the database record before notifying the form through ThreadpWEBFileFail, and any
 * exception is logged rather than rethrown.
 */
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib.Controls;
using IPIUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using VELLENO.DAL;


namespace VELLENO.Manager.msgmanager
{
    class FileTransmissionRspReceiver : BaseMsgDeliver
    {
        public FileTransmissionRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                if (obj != null)
                {
                    // result and sourceid are read from the dynamic payload, so a missing or
                    // non-convertible field throws at runtime and is logged by the catch below.
                    int result = obj.result;
                    long sourceid = obj.sourceid;
                    LogHelper.InfoLog("收到文件信息响应，sourceid：" + obj.sourceid + "，结果：" + result + "msgid" + msg.msgid);
                    if (result == 1)
                    {
                        // An empty msgid skips both the record update and the uploading
                        // notification.
                        if (msg.msgid != "")
                        {
                            MsgRecordsDAL.UpdateRecord(sourceid, TxlConstants.ContactId, msg.msgid);
                            // The sourceid key is added only once, so a repeated response for the
                            // same sourceid adds no duplicate. The new entry reuses the value
                            // already stored under msgid, so both keys point to it.
                            if (sourceid != 0 && !formM.dicFileMsg.ContainsKey(sourceid + ""))
                            {
                                formM.ThreadpWEBFileID(sourceid, msg.msgid);
                                formM.dicFileMsg.Add(sourceid + "", formM.dicFileMsg[msg.msgid]);
                            }
                            //更改图片或文件的状态 1 代表上传中 
                            formM.ThreadpWEBFileFail("1", "0", sourceid, msg.msgid);
                        }
                        //单个上传文件
                        if (msg.filereq.opttype == 3)
                        {
                        }
                    }
                    else if (result == 2)
                    {
                        ChatBoxContent ct = new ChatBoxContent();
                        // Only the first row from SelectFilePath is used; an empty result throws
                        // here and the catch logs it.
                        MsgRecord msgrecords = MsgRecordsDAL.SelectFilePath(sourceid, CurrentUser.ContactId)[0];
                        ct = (ChatBoxContent)NetBits.BytesToObject(msgrecords.Content);
                        // The status is changed on the deserialized content and then serialized
                        // back, so the stored bytes carry the new state.
                        ct.status = 14;
                        byte[] bs = NetBits.ObjectToBytes(ct);
                        MsgRecordsDAL.UpdateRecordContent(sourceid, CurrentUser.ContactId, bs);
                        formM.ThreadpWEBFileFail("14", "0", sourceid, "");
                    }
                    else if (result == 3)
                    {
                        //获取更改文件状态
                        ChatBoxContent ct = new ChatBoxContent();
                        MsgRecord msgrecords = MsgRecordsDAL.SelectFilePath(sourceid, CurrentUser.ContactId)[0];
                        ct = (ChatBoxContent)NetBits.BytesToObject(msgrecords.Content);
                        ct.status = 15;
                        byte[] bs = NetBits.ObjectToBytes(ct);
                        MsgRecordsDAL.UpdateRecordContent(sourceid, CurrentUser.ContactId, bs);
                        formM.ThreadpWEBFileFail("15", "0", sourceid, "");
                    }
                    else
                    {
                        ChatBoxContent ct = new ChatBoxContent();
                        MsgRecord msgrecords = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(obj.sourceid), CurrentUser.ContactId)[0];
                        ct = (ChatBoxContent)NetBits.BytesToObject(msgrecords.Content);
                        ct.status = 0;
                        byte[] bs = NetBits.ObjectToBytes(ct);
                        MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(obj.sourceid), CurrentUser.ContactId, bs);

                        // Unlike the other failure branches, the form is notified with sourceid 0
                        // and the msgid rather than the sourceid.
                        formM.ThreadpWEBFileFail("0", "0", 0, msg.msgid);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
