/*
 * Applies a change that ties a group id, manager id and temp group id together across the local
 * stores, in two forms. GropOnTemReq takes every field from the incoming payload and replies to
 * the server. GropOnTemRspA takes only groupId from the payload and the rest from msg.grop, and it
 * sends no reply but pushes a notice message to the group members. Both wait for the page to load,
 * run the same DAL updates, insert member rows from a comma list read back, and then queue a form
 * callback on the UI thread. Any exception is logged and swallowed, so updates that already ran
 * stay in place.
 */
using IPIProtocol.msg;
using System;
using VELLENO.DAL;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using System.Threading;
using IPILib.Controls;
using System.Text;

namespace VELLENO.Manager.msgmanager
{
    class GropOnTemReq : BaseMsgDeliver
    {
        public GropOnTemReq(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        { }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                // Nothing below runs until formM.pageLoaded turns nonzero; this thread polls it once a
                // second.
                while(formM.pageLoaded == 0)
                {
                    Thread.Sleep(1000);
                }

                GropOnTem grop = new GropOnTem();
                grop.seq = obj.seq;
                grop.groupId = obj.groupId;
                grop.managerId = obj.managerId;
                grop.tempGroupId = obj.tempGroupId;
                grop.tempGroupName = obj.tempGroupName;

                //更新最近联系人与消息记录等
                MsgChatDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                MsgChatDAL.UpdateReGropOnTem(grop, TxlConstants.ContactId);
                ChatContactsDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                GroupDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                MsgRecordsDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                // The member list is read only after the five updates above. If it comes back
                // null, Split throws, the catch logs it, and those updates stay in place.
                string members = MsgChatDAL.SelectChatReMembers(grop, TxlConstants.ContactId);

                //插入群成员与提示消息
                string[] memberIds = members.Split(',');
                GroupDAL.InsertGroupPeoMsg(grop, memberIds, TxlConstants.ContactId);
                // BeginInvoke queues the callback on the form's thread and returns at once, so the
                // reply below can be sent before the UI has updated.
                formM.BeginInvoke(new EventHandler((o, p) =>
                {
                    formM.callbackGoupOnTem(grop.groupId.ToString(), grop.managerId.ToString(), grop.tempGroupId);
                }));

                // The reply is sent only if nothing above threw, and it always reports result 1.
                GropOnTemRsp rsp = new GropOnTemRsp();
                rsp.groupId = obj.groupId;
                rsp.cmd = 33089;
                rsp.result = 1;
                wsm.send(rsp);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }

    class GropOnTemRspA : BaseMsgDeliver
    {
        public GropOnTemRspA(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        { }


        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                while (formM.pageLoaded == 0)
                {
                    Thread.Sleep(1000);
                }

                GropOnTem grop = new GropOnTem();
                grop.groupId = obj.groupId;
                // Only groupId comes from obj, and seq is not set here. The other fields come from
                // the pending request in msg, so msg.grop must be filled in or this line throws
                // into the catch.
                grop.managerId = msg.grop.managerId;
                grop.tempGroupId = msg.grop.tempGroupId;
                grop.tempGroupName = msg.grop.tempGroupName;

                //更新最近联系人与消息记录等
                MsgChatDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                MsgChatDAL.UpdateReGropOnTem(grop, TxlConstants.ContactId);
                ChatContactsDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                GroupDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                MsgRecordsDAL.UpdateGropOnTem(grop, TxlConstants.ContactId);
                string members = MsgChatDAL.SelectChatReMembers(grop, TxlConstants.ContactId);

                //插入群成员与提示消息
                string[] memberIds = members.Split(',');
                GroupDAL.InsertGroupPeoMsg(grop, memberIds, TxlConstants.ContactId);
                formM.BeginInvoke(new EventHandler((o, p) =>
                {
                    formM.callbackGoupOnTem(grop.groupId.ToString(), grop.managerId.ToString(), grop.tempGroupId);
                }));

                ChatBoxContent message = new ChatBoxContent();
                message.Text = "您已将讨论组升级成群";
                message.SendTime = System.DateTime.Now;
                // Convert.ToInt64 throws on a managerId that is not numeric. The UI callback
                // queued above has still been posted by then.
                message.ManagerId = Convert.ToInt64(grop.managerId);
                message.ConversationId = grop.groupId.ToString();
                message.Type = "4";
                message.msgid = "";
                message.model = 0;
                message.IsStaticGroup = "1";
                // The body bytes depend on Encoding.Default, the process's default encoding.
                byte[] body = Encoding.Default.GetBytes(message.Text);

                // Recipients are read from the group membership written by InsertGroupPeoMsg
                // above, keyed by groupId.
                string groupMembers = GroupDAL.GetMembersById(TxlConstants.ContactId, message.ConversationId);
                string[] recipients = groupMembers.Split(',');
                formM.PushContactMessage(message.ManagerId.ToString(), 1, body, message, recipients, CurrentUser.ContactId, "1");
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
