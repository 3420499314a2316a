/*
 * Handles a synced list of pinned conversations. It first acknowledges the request over the
 * websocket, then builds one local entry per listed conversation and sorts each into a pinned list
 * (positive conSort) and an open-burn list (reminedStatus 1). It writes both lists to the local
 * database, then passes each non-empty list as JSON to the main form on its own thread. Any
 * exception is logged and swallowed, so a failure after the reply has already been sent is not
 * reported back.
 */
using System;
using System.Collections.Generic;
using System.Web;

using VELLENO.Model;
using VELLENO.Manager.websocket;
using VELLENO.DAL;
using IPIProtocol;
using IPIProtocol.msg;
using ESBasic;
using Newtonsoft.Json;

namespace VELLENO.Manager.msgmanager
{
    public class synIsTopReqReceiver : BaseMsgDeliver
    {
        public synIsTopReqReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, VELLENO.Model.Contract user)
            : base(form, ws, ctm, user)
        {
        }
        /// <summary>
        /// obj is dynamic, so a missing or mistyped field only fails at run time, inside the try
        /// block.
        /// </summary>
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                //置顶消息回执
                synIsTopRsp tp = new synIsTopRsp() { cmd = 33094, seq = (int)obj.seq };
                // The reply carries the request's seq and is sent before any processing, so the
                // sender always sees result 1, even if later steps fail.
                tp.result = 1;
                wsm.send(tp);
                List<conversationTopList> ctlist = new List<conversationTopList>();//置顶会话列表
                List<conversationTopList> ctlistShowOpenDis = new List<conversationTopList>();//开启阅后即焚会话列表
                // The entry's index n is used to read every field, so conversationTopList must be
                // present; a null list throws into the catch.
                for (int n = 0; n < obj.conversationTopList.Count; n++)
                {
                    conversationTopList ctl = new conversationTopList();
                    ctl.conversationId = obj.conversationTopList[n].conversationId;
                    // Fixed string ids are rewritten to negative local ids, and several can share
                    // one: "2" and "3" both become "-4". Ids that match no branch, such as "12" or
                    // an ordinary conversation id, are kept unchanged.
                    if (ctl.conversationId == "1")
                    {
                        //聊天界面："系统通知"
                        ctl.conversationId = "-3";
                    }
                    else if (ctl.conversationId == "2" || ctl.conversationId == "3")
                    {
                        //二级界面："平台助手"
                        ctl.conversationId = "-4";
                    }
                    else if (ctl.conversationId == "4")
                    {
                        //订单助手
                        ctl.conversationId = "-5";
                    }
                    else if (ctl.conversationId == "5")
                    {
                        //物流助手
                        ctl.conversationId = "-6";
                    }
                    else if (ctl.conversationId == "6" || ctl.conversationId == "7")
                    {
                        //客服助手
                        ctl.conversationId = "-7";
                    }
                    else if (ctl.conversationId == "8")
                    {
                        //财务小助手
                        ctl.conversationId = "-8";
                    }
                    else if (ctl.conversationId == "9")
                    {
                        //服务信号小助手
                        ctl.conversationId = "-9";
                    }
                    else if (ctl.conversationId == "10")
                    {
                        //服务信号小助手
                        ctl.conversationId = "-10";
                    }
                    else if (ctl.conversationId == "11")
                    {
                        //服务信号小助手-差邮
                        ctl.conversationId = "-11";
                    }
                    else if (ctl.conversationId == "13")
                    {
                        //黄页通知
                        ctl.conversationId = "-1";
                    }
                    else if (ctl.conversationId == "14")
                    {
                        //微村资讯
                        ctl.conversationId = "-14";
                    }
                    ctl.conSort = obj.conversationTopList[n].conSort;
                    ctl.reminedStatus = obj.conversationTopList[n].reminedStatus;
                    // The two checks are independent, so one entry can land in both lists or in
                    // neither (for example conSort 0 and reminedStatus 0).
                    if (ctl.conSort > 0)
                    {
                        ctlist.Add(ctl);
                    }
                    if (ctl.reminedStatus == 1)
                    {
                        ctlistShowOpenDis.Add(ctl);
                    }
                }
                //先更新本地数据库，然后刷新界面
                MsgChatDAL.UpdateChatReTop(ctlist, TxlConstants.ContactId);
                // Both updates run even when a list is empty, so the database sees every sync.
                MsgChatDAL.UpdateChatReDis(ctlistShowOpenDis, TxlConstants.ContactId);
                // The form is only called when there is something to show.
                if (ctlist.Count > 0)
                {
                    var jsonStr = JsonConvert.SerializeObject(ctlist);
                    // BeginInvoke queues the call and returns at once. Each block captures its own
                    // jsonStr, so the two callbacks receive different payloads.
                    this.formM.BeginInvoke(new EventHandler(delegate
                    {
                        this.formM.callbackTop(jsonStr);
                    }));
                }
                if (ctlistShowOpenDis.Count > 0)
                {
                    var jsonStr = JsonConvert.SerializeObject(ctlistShowOpenDis);
                    this.formM.BeginInvoke(new EventHandler(delegate
                    {
                        this.formM.CallbackOpenDisTB(jsonStr);
                    }));
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("置顶同步处理失败", ex);
            }
        }
    }
}
