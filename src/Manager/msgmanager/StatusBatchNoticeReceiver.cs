/*
 * Copies each entry of a received batch of contact statuses into the shared Global.ContactStatus
 * dictionary, replacing any stored value for the same contact and type.
 */
using System;
using VELLENO.Manager.websocket;
using VELLENO.Model;

namespace VELLENO.Manager.msgmanager
{
    public class StatusBatchNoticeReceiver : BaseMsgDeliver
    {
        public StatusBatchNoticeReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        {
        }

        public override void doDeliver(dynamic obj, IMWaitReq msg)
        {
            try
            {
                string key = "";
                // A later entry with the same contact and type overwrites an earlier one, so the
                // last one in the batch wins.
                for (int i = 0; i < obj.contactStatusList.Count; i++)
                {
                    int contactId = obj.contactStatusList[i].contactId;
                    int type = obj.contactStatusList[i].type;
                    int status = obj.contactStatusList[i].status;

                    // For example, contactId 42 with type 1 gives the key "42_1".
                    key = contactId + "_" + type;
                    if (Global.ContactStatus.ContainsKey(key))
                    {
                        Global.ContactStatus[key] = status;
                    }
                    else
                    {
                        Global.ContactStatus.Add(key, status);
                    }
                }
            }
            catch (Exception exp)
            {
                // Any failure, such as a missing field, is only logged, and entries stored before
                // it stay updated.
                LogHelper.ErrorLog(exp.ToString());
            }
        }
    }
}
