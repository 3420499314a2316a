/*
 * Acknowledges an incoming state-change notice over the websocket by echoing its seq, then stores
 * the contact's latest status in the shared Global.ContactStatus map; any failure is only logged.
 */
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol;
using System;

namespace VELLENO.Manager.msgmanager
{
    public class StateChangeNoticeReceiver : BaseMsgDeliver
    {
        public StateChangeNoticeReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // The acknowledgement is built and sent before the status fields are read, so a
                // notice with a bad contactId, status or type is still acknowledged.
                ReceiveRsp rsp = new ReceiveRsp
                {
                    cmd = 33028,
                    result = 1,
                    seq = (int)obj.seq.Value,
                };
                wsm.send(rsp);
                int contactId =  (int)obj.contactId.Value;
                int status = (int)obj.status.Value;
                int type = (int)obj.type.Value;
                // Keys combine id and type, e.g. contactId 12 with type 3 gives "12_3"; a repeat
                // notice overwrites the earlier status.
                if(Global.ContactStatus.ContainsKey(contactId + "_" + type))
                {
                    Global.ContactStatus[contactId + "_" + type] = status;
                }
                else
                {
                    Global.ContactStatus.Add(contactId + "_" + type, status);
                }
            }
            catch (Exception ex)
            {
                //记录异常日志
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
