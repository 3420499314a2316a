/*
 * Handles a file notice identified by sourceid: it acknowledges with command 0x8122, result 1 and
 * the notice's seq, then marks the matching stored file message with status 14. The record's
 * content is deserialized, its status changed, serialized back and saved, after which the form is
 * asked to show the file with status "14". Any exception stops the remaining steps and is only
 * logged.
 */
using System;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Web;
using AxWMPLib;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib;
using IPILib.Controls;
using IPIProtocol;
using IPIProtocol.msg;
using IPIUtility;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using System.IO.Compression;
using System.Data.OleDb;

namespace VELLENO.Manager.msgmanager
{
    class FileOptedOtherClient:BaseMsgDeliver
    {
        public FileOptedOtherClient(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
           : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic objCon, IMWaitReq msg)
        {
            try
            {
                /*文件传输结束通知回执*/
                long sourceId = objCon.sourceid;
                // Both values are converted implicitly from the dynamic notice; a missing or
                // non-numeric field throws before the acknowledgement is sent.
                int seq = objCon.seq;
                //发送回执给服务器
                IPIProtocol.msg.FileOtherClientRsp rspOther = new IPIProtocol.msg.FileOtherClientRsp();
                rspOther.cmd = 0x8122;
                rspOther.seq = seq;
                rspOther.result = 1;
                wsm.send(rspOther);

                //修改发送文件的消息内容为取消发送
                ChatBoxContent st =new ChatBoxContent();
                // Only the first record returned is changed; an empty result throws here after the
                // acknowledgement has already gone out, so the server is acked but nothing changes
                // locally.
                MsgRecord ms = MsgRecordsDAL.SelectFilePath(sourceId, CurrentUser.ContactId)[0];
                st = (ChatBoxContent)NetBits.BytesToObject(ms.Content);
                st.status = 14;
                byte[] bts = NetBits.ObjectToBytes(st);
                MsgRecordsDAL.UpdateRecordContent(sourceId, CurrentUser.ContactId, bts);
                //更改聊天界面收到的文件的消息内容为发送失败
                formM.ThreadpWEBFileFail("14", "0", sourceId, "");
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }


    }
}
