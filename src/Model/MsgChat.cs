namespace VELLENO.Model
{
    /// <summary>
    /// 会话（单聊 / 讨论组 / 固定群）
    /// </summary>
    public class MsgChat
    {
        public string ConversationId { get; set; }
        /// <summary>服务器分配的新会话 id（讨论组创建后）</summary>
        public string ConversationIdNew { get; set; }
        public string Name { get; set; }
        /// <summary>成员 id，逗号分隔</summary>
        public string Members { get; set; }
        /// <summary>0 单聊（id 含 "_"），1 讨论组</summary>
        public int Type { get; set; }
        public long ManagerId { get; set; }
        /// <summary>1 默认名称，2 管理员改过的名称</summary>
        public int NameType { get; set; }
        public bool IsStaticGroup { get; set; }
        public int MsgToken { get; set; }
        /// <summary>置顶 0/1</summary>
        public int IsTop { get; set; }
    }
}
