/*
 * Handles a message pushed by the server. It acknowledges the message over the websocket, waits
 * until the main form reports its page as loaded, and builds a ChatBoxContent record from the
 * dynamic payload. That record goes to the form for display. The sender's name, and for
 * conversation ids without an underscore the recipients' names, come from ContactDAL lookups. Any
 * exception is only logged.
 */
using VELLENO.Manager;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib;
using IPILib.Controls;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IPIUtility;
using IPIProtocol;
using VELLENO.DAL;

namespace VELLENO.Manager.msgmanager
{
    public class ServerSendMsgReceiver : BaseMsgDeliver
    {
        public ServerSendMsgReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                // The acknowledgement with command 33033 echoes the incoming seq with result 1. It
                // is sent before the payload is read, so a later failure still leaves the message
                // acknowledged.
                MsgSendRsp sc = new MsgSendRsp { cmd = 33033 };
                sc.seq = (int)obj.seq;
                sc.result = 1;
                wsm.send(sc);
                // Blocks this thread with no timeout, polling once a second until pageLoaded
                // becomes nonzero.
                while (formM.pageLoaded == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                byte[] contentBytes = System.Text.Encoding.UTF8.GetBytes(obj.content.Value);
                ChatBoxContent model = new ChatBoxContent();
                model.ConversationId = obj.conversationId.Value;
                model.Text = obj.content.Value;
                model.ManagerId = (int)obj.senderId.Value;
                model.glyID = obj.managerId.ToString();
                model.SendTime = DateTime.Now;
                string[] recipientIds = obj.recipientIds.ToObject<string[]>();
                model.UserName = ContactDAL.GetContactById((int)obj.senderId.Value, TxlConstants.ContactId).Name;
                // Ids without "_" get a label of member names. The recipient ids are joined with
                // commas and "3_" is removed, so ["3_12","3_40"] becomes "12,40". The names of the
                // matching contacts are then joined the same way.
                if (!model.ConversationId.Contains("_"))
                {
                    string memberIds = "";
                    for (int i = 0; i < recipientIds.Length; i++)
                    {
                        memberIds += recipientIds[i] + ",";
                    }
                    memberIds = memberIds.Substring(0, memberIds.Length - 1);
                    memberIds = memberIds.Replace("3_", "");
                    List<Contract> lstLast = ContactDAL.GetAllById(TxlConstants.ContactId, memberIds);
                    string names = "";
                    for (int i = 0; i < lstLast.Count; i++)
                    {
                        names += lstLast[i].Name + ",";
                    }
                    if (names.Length > 0)
                    {
                        names = names.Substring(0, names.Length - 1);
                    }
                    model.LSgroup = names;
                }
                model.Type = "0";
                model.msgid = obj.msgId;
                model.model = (int)obj.model;
                // A message for the conversation currently open in the form is marked read ("1").
                if (formM.WEBConversationId == model.ConversationId)
                {
                    model.AudioIsRead = "1";
                }
                else
                {
                    model.AudioIsRead = "0";
                }
                // The fallback id is the contact id, "_", seq and the current millisecond: contact
                // 5, seq 9 and millisecond 123 give "5_9123".
                if (model.msgid == "" || model.msgid == null)
                {
                    model.msgid = TxlConstants.ContactId + "_" + sc.seq + System.DateTime.Now.Millisecond;
                }
                formM.PushContactMessage(System.Convert.ToString(obj.senderId.Value), 1, contentBytes, model, recipientIds, TxlConstants.ContactId, "0");
                // Only messages whose model is 1 trigger flashTime.
                if (model.model == 1)
                {
                    formM.flashTime(model.msgid, "0");
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }
}
