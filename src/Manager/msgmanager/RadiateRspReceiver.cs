/*
 * Handles the reply to a broadcast this client sent. It reads the integer result from the payload
 * and passes it as text to the main form. Any failure is silently ignored, including a missing or
 * non-integer result.
 */
using VELLENO.Model;
using IPIProtocol.msg;
using VELLENO.Manager.websocket;
using VELLENO.DAL;
using Newtonsoft.Json;

namespace VELLENO.Manager.msgmanager
{
    class RadiateRspReceiver : BaseMsgDeliver
    {
        public RadiateRspReceiver(MainForm form, WSManager ws
            , CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {

        }
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                int result = obj.result;
                formM.WEBRadiateSuccess(result.ToString());  
            }
            catch
            {

            }
        }
    }
}
