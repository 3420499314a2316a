namespace IPIProtocol.msg
{
    /// <summary>
    /// 292 文件已上传到文件服务器: 发送方发给IM服务器, 由服务器转给 recipientId, 接收方据此下载
    /// </summary>
    public class FileServerTransmissionReq
    {
        public int cmd { get; set; }
        public uint seq { get; set; }
        public uint token { get; set; }
        public int recipientId { get; set; }
        public long sourceid { get; set; }
    }

    /// <summary>
    /// 33060 292 的响应: result 1 成功, 其它失败
    /// </summary>
    public class FileServerTransmissionRsp
    {
        public int cmd { get; set; }
        public uint seq { get; set; }
        public int result { get; set; }
        public long filesourceid { get; set; }
    }
}
