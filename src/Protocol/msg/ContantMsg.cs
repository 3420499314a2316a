/*
 * A plain property bag that matches the file fields of FileInfoRequest (name, time, length, source
 * id and block length) plus contant; it has no behaviour of its own.
 */
namespace IPIProtocol.msg
{
    /// <summary>
    /// 临时文件 311 媒体消息的内容(JSON): 接收方据此登记下载
    /// </summary>
    public class ContantMsg
    {
        public string contant { get; set; }
        public string fileName { get; set; }
        /// <summary>yyyyMMddHHmmss</summary>
        public string sendTime { get; set; }
        public long fileLength { get; set; }
        public long sourceid { get; set; }
        public int blockLength { get; set; }
    }
}
