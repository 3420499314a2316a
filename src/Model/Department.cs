/*
 * Department record made from synced data. createFrom copies the fields and makes sure the full
 * name is filled in.
 */
using IPIProtocol.txl;

namespace VELLENO.Model
{
    /// <summary>
    /// 部门
    /// </summary>
    public class Department
    {
        public long Id { get; set; }
        /// <summary>上级部门，顶级为 0</summary>
        public long ParentId { get; set; }
        public string DeptName { get; set; }
        /// <summary>部门全称（含上级路径）</summary>
        public string DeptAllName { get; set; }
        public int Sort { get; set; }
        public long Version { get; set; }

        /// <summary>由同步下来的部门生成；dept 为 null 时返回 null</summary>
        public static Department createFrom(DeptBase dept)
        {
            // A null source gives null, so callers must check before using the result.
            if (dept == null)
            {
                return null;
            }
            Department d = new Department();
            d.Id = dept.DeptId;
            d.ParentId = dept.ParentId;
            d.DeptName = dept.DeptName;
            // Falls back to the short name when the full name is null or empty. For example,
            // DeptName "Sales" with an empty DeptAllName gives DeptAllName "Sales". DeptAllName is
            // then empty only when DeptName is too.
            d.DeptAllName = string.IsNullOrEmpty(dept.DeptAllName) ? dept.DeptName : dept.DeptAllName;
            d.Sort = dept.Sort;
            d.Version = dept.Version;
            return d;
        }
    }
}
