/*
 * A BaseMsgDeliver subclass built with the same form, socket, contact manager and user as the
 * other handlers; its doDeliver returns without using the reply or the request.
 */
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol.msg;
using VELLENO.Manager;
using VELLENO.DAL;
using VELLENO.Helper;
using IPILib.Controls;

namespace VELLENO.Manager.msgmanager
{
    public class StaticGroupChangeReceiver : BaseMsgDeliver
    {
        
        public StaticGroupChangeReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
            
        }

        public override void doDeliver(object obj, IMWaitReq msg)
        {
            
        }
    }
}
