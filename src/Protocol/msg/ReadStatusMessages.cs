using System;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 315 阅读状态 (JSON). type 0: 询问对方是否已读; type 1: 回复/回执(isReaded 1 已读, 0 未读).
    /// 服务器转发给 recipientIds
    /// </summary>
    public class MsgReadedReq
    {
        public int cmd;

        public int seq;

        public int token;

        public string[] recipientIds;

        public string sendId;

        public string msgId;

        public int isReaded;

        public int type;

        public DateTime reciveTime;

        public int grouptype;

        public string conversationId;
    }

    /// <summary>
    /// 33083 / 33084 阅读状态推送的回执 (JSON)
    /// </summary>
    public class MsgReadRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 298 查询联系人在线状态 (JSON); 响应 33066 {cmd, seq, contactStatusList:[{contactId, type, status}]}
    /// </summary>
    public class LineStatusReq
    {
        public int cmd;

        public int seq;
    }
}
