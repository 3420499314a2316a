/*
 * Property bags for the 290 server push and its receipt. Both carry cmd and seq, and the receipt
 * has a result where the push has sourceid.
 */
namespace IPIProtocol.msg
{
    /// <summary>
    /// 290 文件已在本账号的其它终端处理 (服务器推送)
    /// </summary>
    public class FileOtherClientReq
    {
        public int cmd { get; set; }
        public int seq { get; set; }
        public long sourceid { get; set; }
    }

    /// <summary>
    /// 33058 (0x8122) 290 的回执
    /// </summary>
    public class FileOtherClientRsp
    {
        public int cmd { get; set; }
        public int seq { get; set; }
        public int result { get; set; }
    }
}
