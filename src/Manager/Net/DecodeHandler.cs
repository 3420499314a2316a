/*
 * Declares a handler that receives raw byte data for decoding.
 */
namespace VELLENO.Manager.Net
{
    internal interface DecodeHandler
    {
        void doDeliver(byte[] data);
    }
}
