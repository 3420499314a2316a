/*
 * Handles a department-membership response by turning each received relation into a
 * DepartWithContactModel tagged with the logged-in contact, then writing the batch to the database
 * on a background thread. The owning ContactManager's DataVersion chooses the path. Zero means a
 * full load that only inserts. Any other value means an incremental update that first deletes the
 * stored memberships of the batch's contacts and then inserts. The response's data version is
 * saved only after the insert reports success, so a failed insert keeps the old version.
 */
using System.Collections.Generic;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.txl;
using System.Threading;
using VELLENO.DAL;
using System;
namespace VELLENO.Manager
{
    class DeptContactSynHandler : DeliverHandler
    {
        /// <summary>
        /// Last response seen; each call to doProcess overwrites it.
        /// </summary>
        DeptsWithConRsp deptCon;

        private ContactManager cm;

        /// <summary>
        /// Public copy of the most recent batch, replaced on every non-empty response.
        /// </summary>
        public List<DepartWithContactModel> lst_DepartCon;

        public DeptContactSynHandler(ContactManager c)
        {
            this.cm = c;
        }

        /// <summary>
        /// 部门成员上行
        /// </summary>
        /// param name="msgRsp"></param>
        public void doProcess(MessageInfo msgRsp)
        {
            try
            {
                // If the body is not a DeptsWithConRsp, deptCon is null and the next line throws.
                // The catch below only logs it, so nothing is written.
                deptCon = msgRsp.Mbody as DeptsWithConRsp;

                List<DeptConsInfo> lst_DeptConsInfo = deptCon.contactRelationList;

                // An empty or missing relation list does nothing: no delete, no insert and no
                // version change.
                if (lst_DeptConsInfo != null && lst_DeptConsInfo.Count > 0)
                {
                    #region 全量

                    List<DepartWithContactModel> lst_departCon;
                    
                    if (cm.DataVersion == 0)
                    {
                        lst_departCon = new List<DepartWithContactModel>();
                        foreach (DeptConsInfo item in lst_DeptConsInfo)
                        {
                            DepartWithContactModel dwcm = new DepartWithContactModel();
                            dwcm.BelongContact = TxlConstants.ContactId;
                            dwcm.contactId = item.contactId;
                            dwcm.deptId = item.deptId;
                            dwcm.position = item.position;
                            dwcm.sort = item.sort;
                            lst_departCon.Add(dwcm);
                        }
                        // The worker thread gets this message's list and reply, so a second
                        // message arriving before the insert finishes does not change them.
                        this.lst_DepartCon = lst_departCon;
                        DeptsWithConRsp rsp = deptCon;
                        Thread addDeptContact = new Thread(() => DeptContactFull(lst_departCon, rsp));
                        addDeptContact.IsBackground = true;
                        addDeptContact.Start();
                    }
                    #endregion
                    #region  增量
                    else
                    {
                        lst_departCon = new List<DepartWithContactModel>();
                        string contactId = "";
                        //获取要删除的 联系人id
                        string delcontactId = "";
                        foreach (DeptConsInfo item in lst_DeptConsInfo)
                        {
                            DepartWithContactModel dwcm = new DepartWithContactModel();
                            dwcm.BelongContact = TxlConstants.ContactId;
                            dwcm.contactId = item.contactId;
                            // An id is added only when it differs from the previous item's, so
                            // only consecutive items for one contact collapse. Items 5, 5, 7 build
                            // "5,7," while 5, 7, 5 build "5,7,5,".
                            if (contactId != item.contactId.ToString())
                            {
                                delcontactId += item.contactId + ",";
                                contactId = item.contactId.ToString();
                            }
                            dwcm.deptId = item.deptId;
                            dwcm.position = item.position;
                            dwcm.sort = item.sort;
                            lst_departCon.Add(dwcm);
                        }
                        // Cuts the trailing comma. The list is non-empty here, so at least one id
                        // was appended.
                        delcontactId = delcontactId.Substring(0, delcontactId.Length - 1);
                        // The delete finishes on this thread before the insert thread starts, so
                        // it cannot remove the rows being inserted.
                        DeptsWithConDAL.DeleteDepartmentConsByIds(TxlConstants.ContactId,delcontactId);
                        this.lst_DepartCon = lst_departCon;
                        DeptsWithConRsp rsp = deptCon;
                        Thread addDeptContact = new Thread(() => DeptContactFull(lst_departCon, rsp));
                        addDeptContact.IsBackground = true;
                        addDeptContact.Start();

                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread and passes type 2 with the response's dataVersion only when
        /// AddDeptContactFull returns true.
        /// </summary>
        public void DeptContactFull(List<DepartWithContactModel> lst_DepartCon, DeptsWithConRsp deptCon)
        {
            if (DeptsWithConDAL.AddDeptContactFull(lst_DepartCon))
            {
                int type = 2;
                LoginDAL.UpdateDeptContactDataVersion(deptCon.dataVersion, type,TxlConstants.ContactId);

            }
        }

    }
}
