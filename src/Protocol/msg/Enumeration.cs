/*
 * File-related IM command ids; for example, the reply to FileTransmissionReqCmdID 291 is 33059.
 */
namespace IPIProtocol.msg
{
    public static class Enumeration
    {
        /// <summary>
        /// 文件相关的IM命令字, 响应 = 请求 + 32768
        /// </summary>
        public enum MessageID
        {
            FileOtherClientCmdID = 290,
            FileTransmissionReqCmdID = 291,
            FileServerTransmissionReqCmdID = 292,
            FileTransmissionTempReqCmdID = 293,
        }
    }
}
