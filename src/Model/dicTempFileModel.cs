using IPIProtocol;
using IPIProtocol.msg;

namespace VELLENO.Model
{
    /// <summary>
    /// 已上传到文件服务器、等待发出的临时文件消息（311），按 sourceid 缓存
    /// </summary>
    public class dicTempFileModel
    {
        /// <summary>311 消息体（writeBody 的结果）</summary>
        public byte[] data { get; set; }
        /// <summary>接收者</summary>
        public string[] Qcontacts { get; set; }
        public MediaImClientReq req { get; set; }
    }
}
