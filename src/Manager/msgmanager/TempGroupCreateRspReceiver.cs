/*
 * Receives the reply to a group-creation request and ignores it. The constructor only passes its
 * dependencies to the base class, and doDeliver has an empty body.
 */
using AxWMPLib;
using DevCapture;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.msg;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefSharp;
using VELLENO.Manager;

namespace VELLENO.Manager.msgmanager
{
    public class TempGroupCreateRspReceiver : BaseMsgDeliver
    {
        public TempGroupCreateRspReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        {
        }
    
        /// <summary>
        /// Messages routed here are accepted and dropped with no effect.
        /// </summary>
        public override void doDeliver(object obj, IMWaitReq msg)
        {
            
        }
    }
}
