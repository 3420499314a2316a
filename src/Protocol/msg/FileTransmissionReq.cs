using System.Collections;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 291 文件传输(对端)/ 293 临时文件(经文件服务器), WebSocket JSON, 键名即成员名.
    /// opttype: 0 发出邀请, 1 接收(serverInfo = "ip:port"), 2 拒绝, 3 取消
    /// </summary>
    public class FileTransmissionReq
    {
        public int cmd { get; set; }
        public int seq { get; set; }
        public string[] recipientIds { get; set; }
        public long senderId { get; set; }
        /// <summary>yyyyMMddHHmmss</summary>
        public string sendTime { get; set; }
        public long blockLength { get; set; }
        public string conversationId { get; set; }
        public long fileLength { get; set; }
        /// <summary>291: 文件名; 293: 发送方本地完整路径</summary>
        public string fileName { get; set; }
        /// <summary>293: 文件名</summary>
        public string FileName { get; set; }
        public int opttype { get; set; }
        public string serverInfo { get; set; }
        /// <summary>文件唯一标识, 由IM服务器分配, 邀请时为0</summary>
        public long sourceid { get; set; }
        public int token { get; set; }
        public string msgId { get; set; }
        /// <summary>293: 消息类型("7" 小视频, "12", "10" 文件…)</summary>
        public string filetype { get; set; }
        /// <summary>293: 缩略图等附加内容(base64)</summary>
        public string contant { get; set; }
        public string second { get; set; }
        /// <summary>FileTransPointer 列表</summary>
        public ArrayList fileTransPointers { get; set; }
    }

    /// <summary>
    /// 文件块传输位置
    /// </summary>
    public class FileTransPointer
    {
        public int blockId { get; set; }
        public long downLoadPointer { get; set; }
        public long uploadPointer { get; set; }
    }
}
