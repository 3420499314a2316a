namespace IPIProtocol.MessageProtocol
{
    /// <summary>
    /// 264 文本消息 (JSON). conversationId: 单聊 "小ID_大ID", 群为其它ID; recipientIds 为 "3_"+联系人ID(含自己).
    /// 响应 33032 {cmd, seq, result}; 服务器向其他人推送 265 {cmd, seq, content, conversationId, senderId, managerId,
    /// recipientIds, msgId, model}
    /// </summary>
    public class ImMessageReq
    {
        public int cmd;

        public int seq;

        public string content;

        public int managerId;

        public string conversationId;

        public string conversationIdNew;

        public string[] recipientIds;

        public int token;

        public string msgid;

        /// <summary>1 阅后即焚</summary>
        public int model;
    }
}
