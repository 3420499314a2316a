/*
 * Declares a handler that processes each delivered MessageInfo.
 */
using IPIProtocol;
using System.Windows.Forms;

namespace VELLENO.Manager
{
    public interface DeliverHandler
    {
        //处理消息
        void doProcess(MessageInfo msg);

    }
}
