/*
 * Plain row linking one contact to one department, with the position and sort order that apply
 * there.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 部门与联系人的关系（一人可在多个部门）
    /// </summary>
    public class DepartWithContactModel
    {
        public long BelongContact { get; set; }
        public long contactId { get; set; }
        public long deptId { get; set; }
        public string position { get; set; }
        public int sort { get; set; }
    }
}
