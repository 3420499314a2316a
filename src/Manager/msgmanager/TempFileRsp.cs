/*
 * Handles the server's reply to a temporary-file send. When the reply reports result 1 and a
 * pending request is given, it rebinds the local message record and file-message entry from the
 * client msgid to the server's sourceid and starts a file-server transfer. If that start fails, it
 * marks the stored chat content with status 3. Otherwise it builds a command 311 request with a
 * JSON file description, serialises it, and stores it in the form's temp-file table under sourceid
 * before calling startTransDate for that id. A static lock shared by every instance makes replies
 * update the form's dictionaries one at a time.
 */
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib.Controls;
using IPIProtocol;
using IPIProtocol.msg;
using IPIUtility;
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace VELLENO.Manager.msgmanager
{
    public class TempFileRsp : BaseMsgDeliver
    {
        private static readonly object handleLock = new object();
        public TempFileRsp(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
   

        }

        public override void doDeliver(object obj, IMWaitReq msg)
        
        {
            System.Threading.Thread.Sleep(500);
            lock (handleLock)
            {
                // Any other result, or a null pending request, leaves the handler doing nothing.
                if (((dynamic)obj).result == 1 && msg != null)
                {
                    long sourceid = Convert.ToInt64(((dynamic)obj).sourceid);
                    MsgRecordsDAL.UpdateRecord(sourceid, TxlConstants.ContactId, msg.msgid
                        );
                    // The entry is read by the old msgid key, so it must already be present; it
                    // becomes reachable under the new sourceid as well.
                    formM.dicFileMsg.Add(sourceid.ToString(),formM.dicFileMsg[msg.msgid]);
                    
                    // Status "2" is reported for the new sourceid alongside the old msgid.
                    formM.ThreadpWEBFileFail("2", "0", sourceid,msg.msgid);
                    var isStart = formM.fsManager.startTempsend(TxlConstants.FileServerIP, Convert.ToInt32(TxlConstants.FileServerPort), msg.filereq.fileName, 1,sourceid, msg.filereq.conversationId,formM);
                    if (isStart == false)
                    {
                        ChatBoxContent content = new ChatBoxContent();
                        // Only the first matching record for this sourceid and contact is updated:
                        // its content bytes are deserialised, given status 3 and written back
                        // before status "3" is reported.
                        var record = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(sourceid, CurrentUser.ContactId)[0];
                        content = (ChatBoxContent)NetBits.BytesToObject(record.Content);
                        content.status = 3;
                        byte[] data = NetBits.ObjectToBytes(content);
                        VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(sourceid, CurrentUser.ContactId, data);
                        formM.ThreadpWEBFileFail("3", "0", ((dynamic)obj).sourceid, "");
                        return;
                    }
                    MediaImClientReq req = new MediaImClientReq();
                    req.cmd = 311u;
                    ContantMsg contentMsg = new ContantMsg();
                    contentMsg.contant = msg.filereq.contant;
                    contentMsg.fileName = msg.filename;
                    contentMsg.sendTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    contentMsg.fileLength = msg.filereq.fileLength;
                    contentMsg.sourceid = sourceid;
                    contentMsg.blockLength = (int)msg.filereq.blockLength;
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    string jsonStr = js.Serialize(contentMsg);
                    // Encoding.Default uses the system code page, and count below is this byte
                    // length, not the JSON character length.
                    req.content = Encoding.Default.GetBytes(jsonStr);
                    req.seq = Convert.ToUInt32(Global.MakeSequence());
                    string[] Qcontacts = msg.Qcontacts;
                    // idCount is taken from this array's length, so it equals the recipient count,
                    // or 0 when Qcontacts is null.
                    string[] changeQ = new string[Qcontacts == null ? 0 : Qcontacts.Length];
                    if (Qcontacts != null && Qcontacts.Length > 0)
                    {
                        for (int i = 0; i < Qcontacts.Length; i++)
                        {
                            // Each recipient id gets a "3_" prefix, for example "105" becomes
                            // "3_105".
                            changeQ[i] = "3" + "_" + Qcontacts[i];
                        }
                    }
                    long fixid;
                    if (MsgSessionHelper.IsExistConversation(msg.filereq.conversationId,out fixid,Qcontacts,CurrentUser))
                    {
                        req.managerId = Convert.ToUInt32(CurrentUser.ContactId);
                    }
                    else
                    {
                        req.managerId = Convert.ToUInt32(CurrentUser.ContactId);
                    }
                    req.conversationId = msg.filereq.conversationId;
                    req.imgType = "";
                    req.idCount = changeQ.Length;
                    req.second = 0;
                    // Only file type "7" carries a seconds value; every other type sends 0.
                    if (msg.filereq.filetype == "7")
                    {
                        req.second = Convert.ToUInt32(msg.filereq.second);
                    }
                    req.type = Convert.ToUInt32(msg.filereq.filetype);
                    req.count = req.content.Length;
                    req.recipientIds = Qcontacts;
                    req.token = Convert.ToUInt32(TxlConstants.MsgServerToken);
                    req.msgid = msg.msgid;
                    req.model = 0;
                    byte[] reqBytes = req.writeBody();
                    var mod = new dicTempFileModel();
                    mod.data = reqBytes;
                    mod.Qcontacts = Qcontacts;
                    mod.req = req;
                    // A repeated reply for the same sourceid replaces the stored request instead
                    // of adding a second entry.
                    if (!formM.dicTempFile.ContainsKey(sourceid))
                    {
                        formM.dicTempFile.Add(sourceid, mod);
                    }
                    else
                    {
                        formM.dicTempFile[sourceid] = mod;
                    }
                  
                    formM.fsManager.startTransDate(sourceid);
                }
            }
        }
    }
}
