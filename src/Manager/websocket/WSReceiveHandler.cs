/*
 * Declares callbacks for websocket open and close events plus delivery of raw bytes or objects.
 */
using System;

namespace VELLENO.Manager.websocket
{
    public interface WSReceiveHandler
    {
        void wsClosed(object sender, EventArgs e);
        void wsOpened(object sender, EventArgs e);
        void doDeliver(byte[] data);
        void doMsgDeliver(object obj);
    }
}
