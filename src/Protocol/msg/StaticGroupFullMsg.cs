/*
 * Carries one group conversation record as plain settable properties; no code here keeps count,
 * members and listAllId consistent with one another, so callers must fill them in agreement.
 */
using System.Collections.Generic;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 群会话信息（固定群/讨论组同步时比对本地会话用）
    /// </summary>
    public class StaticGroupFullMsg
    {
        /// <summary>会话ID（群ID，或单聊"小ID_大ID"）</summary>
        public string ConversationId { get; set; }
        public string groupName { get; set; }
        public int count { get; set; }
        /// <summary>成员ID，逗号分隔</summary>
        public string members { get; set; }
        public List<StaticGroupFullId> listAllId { get; set; }
        /// <summary>yyyyMMddHHmmss</summary>
        public string createTime { get; set; }
        public long managerId { get; set; }
    }
}
