/*
 * Flat row sent to the page for both the conversation list and search results. It mixes
 * conversation fields, member ids, photo flags and the logged-in user's own id and name. Every
 * field is a public get/set property, so a JSON serializer writes each one out by name.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 会话列表/搜索结果行，序列化给页面
    /// </summary>
    public class ConModel
    {
        /// <summary>联系人 id（单聊对方）</summary>
        public string ConID { get; set; }
        public string ConversationId { get; set; }
        public string Name { get; set; }
        public string PhotoIsDown { get; set; }
        public bool IsExistsPhoto { get; set; }
        public string Content { get; set; }
        /// <summary>时间文本，按字典序排序</summary>
        public string OccureTime { get; set; }
        public string Type { get; set; }
        public string SpeakerId { get; set; }
        public int Sort { get; set; }
        /// <summary>成员 id，逗号分隔</summary>
        public string ContactId { get; set; }
        public int NameType { get; set; }
        public long ManagerId { get; set; }
        public string IsStaticGroup { get; set; }
        public int model { get; set; }
        public string Title { get; set; }
        public int IsTop { get; set; }
        /// <summary>
        /// Numeric id of the logged-in user, while ConID and ContactId carry ids as strings.
        /// </summary>
        public long MyContactId { get; set; }
        public string MyName { get; set; }
    }
}
