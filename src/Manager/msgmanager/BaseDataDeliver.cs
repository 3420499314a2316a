/*
 * Base for handlers that take raw bytes through doDeliver. It keeps the MainForm, WSManager,
 * CommonTxlManager and Contract passed to its constructor in protected fields for subclasses.
 */
using VELLENO.Manager.websocket;
using VELLENO.Model;
using VELLENO.Manager.msgmanager;

namespace VELLENO.Manager.msgmanager
{
    public abstract class BaseDataDeliver
    {

        protected MainForm formM;
        protected WSManager wsm;
        protected CommonTxlManager txlmanager;
        protected Contract CurrentUser;

        public abstract void doDeliver(byte[] data);

        public BaseDataDeliver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
        {
            this.formM = form;
            this.wsm = ws;
            this.txlmanager = ctm;
            CurrentUser = user;
        }
    }
}
