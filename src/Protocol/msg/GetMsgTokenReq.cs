namespace IPIProtocol.msg
{
    /// <summary>
    /// 605 获取单点登录token (JSON): {cmd, seq, mobile, entId}; 响应 33373 {cmd, seq, token}
    /// </summary>
    public class GetMsgTokenReq : ImSyncReq
    {
        public int cmd;

        public int seq;

        public string mobile;

        public long entId;

        // 私有字段不会被序列化进请求
        private GetMsgTokenRsp response;

        public GetMsgTokenRsp getResponse()
        {
            return response;
        }

        public void setResponse(GetMsgTokenRsp rsp)
        {
            response = rsp;
        }
    }

    /// <summary>
    /// 33373 token响应, token须为JSON字符串
    /// </summary>
    public class GetMsgTokenRsp
    {
        public int cmd;

        public int seq;

        public string token;
    }
}
