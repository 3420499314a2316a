/*
 * Plain data row for the recent-conversation list. It puts the conversation's own fields next to
 * those of its latest message: text, content, speaker, time and message id. System is imported
 * only for DateTime.
 */
using System;

namespace VELLENO.Model
{
    /// <summary>
    /// 最近会话列表的一行（带最后一条消息）
    /// </summary>
    public class ChatModelRe
    {
        public string ConversationId { get; set; }
        public string Name { get; set; }
        public string Members { get; set; }
        public int NameType { get; set; }
        public int IsTop { get; set; }
        public string Disturb { get; set; }
        public int IsDeleteCon { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
        public string Content { get; set; }
        public string SpeakerId { get; set; }
        /// <summary>
        /// A real DateTime here, while ConModel carries the time as text.
        /// </summary>
        public DateTime OccureTime { get; set; }
        public string msgid { get; set; }
    }
}
