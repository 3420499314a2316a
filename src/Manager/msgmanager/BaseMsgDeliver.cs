/*
 * Has the same shape as BaseDataDeliver, except that doDeliver takes an object and an IMWaitReq.
 * The constructor stores the four shared references for subclasses.
 */
using VELLENO.Manager.websocket;
using VELLENO.Model;

namespace VELLENO.Manager.msgmanager
{
	public abstract class BaseMsgDeliver
	{
		protected MainForm formM;

		protected WSManager wsm;

		protected CommonTxlManager txlmanager;

		protected Contract CurrentUser;

		public abstract void doDeliver(object obj, IMWaitReq msg);

		public BaseMsgDeliver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
		{
			this.formM = form;
			this.wsm = ws;
			this.txlmanager = ctm;
			this.CurrentUser = user;
		}
	}
}
