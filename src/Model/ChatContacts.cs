/*
 * Plain data row for searching conversations and their members by pinyin. It holds the initials
 * and the full pinyin of both the member's name and the conversation name, so one search can match
 * either one. It has no behavior.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 会话搜索行（按拼音检索会话/成员）
    /// </summary>
    public class ChatContacts
    {
        /// <summary>
        /// Id of the logged-in user who owns this row, in the same sense as
        /// LoginInfo.BelongContact.
        /// </summary>
        public long BelongContact { get; set; }
        public string ConversationId { get; set; }
        public string ContactId { get; set; }
        /// <summary>成员姓名简拼</summary>
        public string NamePyFirst { get; set; }
        /// <summary>成员姓名全拼</summary>
        public string NamePyFull { get; set; }
        /// <summary>会话名简拼</summary>
        public string ChatPyFirstName { get; set; }
        /// <summary>会话名全拼</summary>
        public string ChatPyFullName { get; set; }
        /// <summary>"0" 单聊 "1" 讨论组 "2" 固定群</summary>
        public string Type { get; set; }
        public string ChineseName { get; set; }
        public string ChineseGroupName { get; set; }
    }
}
