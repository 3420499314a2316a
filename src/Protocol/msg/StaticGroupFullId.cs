namespace IPIProtocol.msg
{
    /// <summary>
    /// 328 全量讨论组推送中一个组的一名成员 (StaticGroupFullMsg.listAllId 的元素)
    /// </summary>
    public class StaticGroupFullId
    {
        /// <summary>成员联系人ID</summary>
        public long memberList;
    }
}
