/*
 * Accepts temporary group change replies but takes no action: doDeliver ignores both the reply
 * object and the pending request.
 */
using VELLENO.DAL;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib.Controls;
using IPIProtocol;
using IPIProtocol.msg;
using IPIUtility;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace VELLENO.Manager.msgmanager
{
    public class TempGroupChangeRspReceiver : BaseMsgDeliver
    {
        public TempGroupChangeRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
   

        }

        public override void doDeliver(object obj, IMWaitReq msg)
        {
        }
    }
}
