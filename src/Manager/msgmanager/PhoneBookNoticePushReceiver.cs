/*
 * Acknowledges a pushed task notice: it sends a receipt that echoes the push's seq with result 1
 * through wsm, and then logs the notice text.
 */
using System;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 1276 任务下发推送：回执 34044 {cmd, seq, result}，并把通知内容记入日志
    /// </summary>
    public class PhoneBookNoticePushReceiver : BaseMsgDeliver
    {
        public PhoneBookNoticePushReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                ReceiveRsp rsp = new ReceiveRsp();
                // The reply command is the push command plus 0x8000: 1276 + 32768 = 34044.
                rsp.cmd = 1276 + 0x8000;
                // If obj has no seq or the seq won't convert to int, the dynamic binder throws, so
                // no receipt goes out and the catch logs the failure.
                rsp.seq = (int)obj.seq;
                rsp.result = 1;
                wsm.send(rsp);
                LogHelper.InfoLog("收到任务下发通知：" + ((object)obj).ToString());
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("任务下发通知处理失败", ex);
            }
        }
    }
}
