/*
 * Declares a handler for per-client file data with command codes and client close notices.
 */
namespace VELLENO.Manager.FileTransfer
{
    internal interface FileDecodeHandler
    {
        void doDeliver(byte[] data, uint cmd, string clientID);
        void closednotify(string clientID);
    }
}
