/*
 * Subclasses the base message deliverer, passing all four constructor dependencies to it
 * unchanged.
 */
using VELLENO.Manager.websocket;
using VELLENO.Model;
using CefSharp;
using IPIUtility;
using System.Web;
namespace VELLENO.Manager.msgmanager
{
    public class MsgTokenRspReceiver : BaseMsgDeliver
    {
        public MsgTokenRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws,ctm,user)
        {
        }

        /// <summary>
        /// Does not call the base version, so delivering a message here has no effect.
        /// </summary>
        public override void doDeliver(object obj, IMWaitReq msg)
        {
        }
    }
}
