/*
 * Plain row for one message's read status. Ids, the read flag and the receive time are all kept as
 * strings.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 消息已读状态
    /// </summary>
    public class ReadStatusModel
    {
        public string conversationId { get; set; }
        public string msgId { get; set; }
        public string sendId { get; set; }
        /// <summary>接收者 id，逗号分隔</summary>
        public string recipientIds { get; set; }
        public string isReaded { get; set; }
        public string reciveTime { get; set; }
    }
}
