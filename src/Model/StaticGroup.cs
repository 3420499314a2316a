/*
 * Page-facing group row. createTime is text here, unlike the DateTime in StaticGroupMsg.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 固定群列表行，序列化给页面
    /// </summary>
    public class StaticGroup
    {
        public long groupId { get; set; }
        public string groupName { get; set; }
        public long managerId { get; set; }
        public string createTime { get; set; }
        public string members { get; set; }
    }
}
