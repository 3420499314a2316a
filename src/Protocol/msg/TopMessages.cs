namespace IPIProtocol.msg
{
    /// <summary>
    /// 324 置顶/免打扰 (JSON). topType 2 表示免打扰变更(reminedStatus 1 开, 0 关), 其它值为置顶状态.
    /// 响应 33092; 本账号其它终端收到 325 {cmd, seq, conversationId, topType, reminedStatus}
    /// </summary>
    public class sendTopReq
    {
        public int cmd;

        public int seq;

        public string conversationId;

        public int topType;

        public int reminedStatus;
    }

    /// <summary>
    /// 33093 置顶推送(325)的回执 (JSON)
    /// </summary>
    public class sendTopRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 33094 全量置顶推送(326)的回执 (JSON)
    /// </summary>
    public class synIsTopRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 326 中的一个会话: conSort &gt; 0 置顶, reminedStatus 1 免打扰
    /// </summary>
    public class conversationTopList
    {
        public string conversationId;

        public int conSort;

        public int reminedStatus;
    }
}
