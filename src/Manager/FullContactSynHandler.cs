/*
 * Handles a full contact response by converting each ContractBase into a Contract and saving the
 * whole set on a background thread. ContactFull takes its list from the static lstContracts_C and
 * its version from the contractAll field, not from parameters, so doProcess sets both before
 * starting the thread. The stored version changes only when the bulk insert succeeds.
 */
using System.Collections.Generic;
using VELLENO.DAL;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.txl;
using log4net;
using System.Threading;
using System;


namespace VELLENO.Manager
{
    class FullContactSynHandler : DeliverHandler
    {
        GroupBaseInfoALLRsp contractAll;

        VELLENO.Model.Contract CurrentUser;//登录的账户for的

        private ContactManager cm;

        public static List<VELLENO.Model.Contract> lstContracts_C { get; set; }
        public FullContactSynHandler(ContactManager c)
        {
            this.cm = c;
        }
        public void doProcess(MessageInfo msgRsp)
        {
            try
            {
                contractAll = msgRsp.Mbody as GroupBaseInfoALLRsp;

                List<ContractBase> lst = contractAll.ContractList;
                List<VELLENO.Model.Contract> lstContracts = new List<VELLENO.Model.Contract>();
                // An empty or missing list starts no thread and leaves the stored list and version
                // untouched.
                if (lst != null && lst.Count > 0)
                {
                    foreach (ContractBase item in lst)
                    {
                        lstContracts.Add(VELLENO.Model.Contract.CreateContract(item));
                    }
                    lstContracts_C = lstContracts;
                    Thread addContact = new Thread(ContactFull);
                    addContact.IsBackground = true;
                    addContact.Start();

                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }

        public void ContactFull()
        {
            bool flag = false;
            // flag stays false for a null or empty list, so the version update below is skipped.
            if (lstContracts_C != null && lstContracts_C.Count > 0)
            {
                flag = ContactDAL.AddContactFull(TxlConstants.ContactId, lstContracts_C);
            }
            if (flag)
            {
                int type = 2;
                LoginDAL.UpdateContactDataVersion(contractAll.DataVersion, type,TxlConstants.ContactId);

            }
        }
    }

}
