/*
 * Handles an incoming broadcast message. It acknowledges the message at once over the websocket,
 * then waits for the main form's page to load. It then stores the message in a fixed conversation,
 * refreshes that conversation's list entry and unread status, and notifies the main form. Last, it
 * shows a modal notice on a separate thread. Any exception is logged and swallowed, so the
 * acknowledgement has already gone out even when later steps fail.
 */
using System;
using System.Globalization;
using System.Threading;
using VELLENO.DAL;
using Newtonsoft.Json;
using VELLENO.Manager.websocket;
using IPILib.Controls;
using Newtonsoft.Json.Linq;
using VELLENO.Model;
using IPIProtocol.msg;
using IPIUtility;

namespace VELLENO.Manager.msgmanager
{
    class RadiateReqReceiver:BaseMsgDeliver
    {

        public RadiateReqReceiver(MainForm form, WSManager ws,
            CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }
        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // The reply echoes the request's seq and reports result 1 before any local work,
                // so a later failure is never reported back to the sender.
                SendRadiateRsp sendRadiateRsp = new SendRadiateRsp { cmd =33036, seq = obj.seq };
                sendRadiateRsp.result = 1;
                wsm.send(sendRadiateRsp);
                

                // Blocks this thread, checking once a second, until formM.pageLoaded is nonzero; if it
                // never changes, this call never returns.
                while (formM.pageLoaded == 0)
                {
                    Thread.Sleep(1000);
                }
                // After the form reports it has loaded, the code waits one more second before it
                // touches the database.
                Thread.Sleep(1000);
                //step 1,check if the conversation has existed
                MsgChat chat = new MsgChat();
                // Every broadcast shares the fixed id "-1", so all of them land in one
                // conversation, which is created only the first time.
                chat.ConversationId = "-1";
                var exists = MsgChatDAL.IsHaveMsgChat(chat.ConversationId, TxlConstants.ContactId);
                if (!exists)
                {
                    chat.Name = "系统消息";
                    MsgChatDAL.AddConversation(chat, CurrentUser.ContactId);
                }

                //处理账户被禁用问题
                MsgChatDAL.UpdateIsDeleteCon(CurrentUser.ContactId, chat.ConversationId);

                var en = new MsgRecord();
                var content = new ChatBoxContent()
                {
                    Text = obj.content,
                    ManagerId = obj.senderId,
                    UserName = ContactDAL.GetContactById((int)obj.senderId.Value, TxlConstants.ContactId).Name
                };
                string OccureTime = obj.sendTime;
                // A sendTime that does not match yyyyMMddHHmmss exactly throws FormatException,
                // and the record is not stored.
                content.SendTime = DateTime.ParseExact(OccureTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                en.Id = null;
                en.ConversationId = "-1";
                en.Type = "5";
                en.Content = NetBits.ObjectToBytes(content);
                en.OccureTime = DateTime.ParseExact(OccureTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // OccureTime is reused here in display form, with separators, for the main form
                // call and the popup.
                OccureTime = en.OccureTime.ToString("yyyy-MM-dd HH:mm:ss");
                en.SpeakerId = content.ManagerId.ToString();
                en.Text = content.Text;
                en.AudioIsRead = "1"; //自动播放音频
                MsgRecordsDAL.AddRecord(en, CurrentUser.ContactId);
                // The pin state is read before the list entry is deleted, so re-adding it keeps
                // the conversation pinned.
                chat.IsTop = MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, en.ConversationId);
                var isDisturb = LoginDAL.GetDisturbStatus(TxlConstants.ContactId, en.ConversationId);
                MsgChatDAL.DeleteMsgChatReByConversationId(en.ConversationId, formM.CurrentUser.ContactId);
                MsgChatDAL.AddChatRe(en, chat, formM.CurrentUser.ContactId, formM.CurrentUser.Name, isDisturb);
                // 保存读状态信息
                var readReq = new MsgReadedReq() { conversationId = chat.ConversationId, isReaded = 0, reciveTime = DateTime.Now, sendId = en.SpeakerId };
                MsgRecordsDAL.AddReadStatus(readReq, TxlConstants.ContactId);
                formM.ThreadpSendRadiateSuccess(en.ConversationId, content.Text, OccureTime, "", "", "0", "0");

                //弹出窗口
                Thread th = new Thread(() =>
                {
                    var noticeForm = new NotifyForm(wsm, formM, chat.ConversationId);
                    noticeForm.busType = 12;
                    noticeForm.content = content.Text;
                    noticeForm.title = "广播消息";
                    noticeForm.noticetime = OccureTime;
                    noticeForm.UserName = content.UserName;
                    noticeForm.ShowDialog();
                });
                th.Start();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("广播消息异常：" + ex);
            }
        }
    }
}
