namespace IPIProtocol.msg
{
    /// <summary>
    /// 329 撤回消息 (JSON); 响应 33097 {cmd, seq, result}.
    /// members 在线时收到 330 {cmd, seq, senderId, msgId, conversationId}, 离线的上线后收到 331
    /// </summary>
    public class RecallReq
    {
        public int cmd;

        public int seq;

        public string conversationId;

        public string msgId;

        public long[] members;
    }

    /// <summary>
    /// 33098 撤回推送(330)的回执 (JSON)
    /// </summary>
    public class RecallRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 33099 离线撤回推送(331)的回执 (JSON), seqs 为 msgBackList 各项的seq
    /// </summary>
    public class OfflineRecallRsp
    {
        public int cmd;

        public int seq;

        public int[] seqs;

        public int result;
    }

    /// <summary>
    /// 331 msgBackList 中的一项, 及本地处理结果(content 提示文字, Bcontent 新内容, Text 会话最后一条)
    /// </summary>
    public class MsgBackOffline
    {
        public int seq;

        public string msgId;

        public long senderId;

        public string conversationId;

        public string content;

        public byte[] Bcontent;

        public string Text;
    }
}
