/*
 * Acknowledges a contact-directory update notice, then refreshes the affected category in the
 * background. It replies at once with command 0x8105, result 1 and the notice's seq, then starts a
 * background thread that runs the form's UpdateCategory with the notice's utype; errors are
 * logged.
 */
using System;
using System.Threading;
using System.Web;
using System.Security.Cryptography;
using log4net;
using IPILib.Controls;
using IPIProtocol.msg;
using IPIUtility;
using IPILib;
using VELLENO.Model;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using System.Net.WebSockets;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using IPIProtocol;
using Newtonsoft.Json;

namespace VELLENO.Manager.msgmanager
{
    public class ContactUpdateNoticeReceiver : BaseMsgDeliver
    {
        public ContactUpdateNoticeReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            /*通讯录更新通知响应回执*/
            try
            {
                IPIProtocol.ReceiveRsp rspObj = new ReceiveRsp();
                rspObj.cmd = 0x8105;
                rspObj.result = 1;
                // A missing seq throws before anything is sent; a missing utype throws after the
                // acknowledgement, so no refresh starts.
                rspObj.seq = (int)obj.seq.Value;
                wsm.send(rspObj);
                int categoryId = (int)obj.utype.Value;
                Thread thread = new Thread(new ParameterizedThreadStart(formM.UpdateCategory));
                // A background thread does not keep the process alive at exit, and exceptions
                // inside UpdateCategory occur on that thread, outside this try.
                thread.IsBackground = true;
                thread.Start(categoryId);

            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
