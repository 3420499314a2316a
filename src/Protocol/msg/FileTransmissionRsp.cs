using System.Collections;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 291/293 的响应(33059 / 33061). 客户端收到 291 通知时回 result 0;
    /// 服务器答复发起方时 result 1 成功(sourceid 为分配的文件标识), 2 已在其它终端处理, 3 失败
    /// </summary>
    public class FileTransmissionRsp
    {
        public int cmd { get; set; }
        public int seq { get; set; }
        public int opttype { get; set; }
        public long sourceid { get; set; }
        public int result { get; set; }
        public ArrayList fileTransPointers { get; set; }
    }
}
