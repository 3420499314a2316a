namespace IPIProtocol.msg
{
    /// <summary>
    /// 263 广播 (JSON). recipientIds 为不带前缀的联系人ID, 每批最多1000个; null 表示全企业.
    /// 响应 33031 {cmd, seq, result}; 接收方收到 268 {cmd, seq, content, senderId, sendTime(yyyyMMddHHmmss)}
    /// </summary>
    public class SendRadiateReqcs
    {
        public int cmd;

        public int seq;

        public string[] recipientIds;

        public string content;

        public int type;

        public int token;

        public long senderId;
    }

    /// <summary>
    /// 33036 广播推送(268)的回执 (JSON)
    /// </summary>
    public class SendRadiateRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }
}
