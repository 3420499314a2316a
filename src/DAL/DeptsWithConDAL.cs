/*
 * Maps contacts to departments in table DeptsWithCon, one row per contact and department with
 * position and sort. Rows are removed per user or per contact, and bulk loads only insert, so a
 * load without a prior delete adds duplicate rows.
 */
using System.Collections.Generic;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 部门与联系人的关系（表 DeptsWithCon）
    /// </summary>
    public static class DeptsWithConDAL
    {
        public static List<DepartWithContactModel> GetAllDepartCons(long belongContact)
        {
            // Ordered by department, then by sort inside it.
            return Db.Query<DepartWithContactModel>("SELECT * FROM DeptsWithCon WHERE BelongContact=@p0 ORDER BY deptId, sort", belongContact);
        }

        /// <summary>删掉这些联系人（逗号分隔的 id）的全部部门关系</summary>
        public static void DeleteDepartmentConsByIds(long belongContact, string contactIds)
        {
            List<object> args = new List<object> { belongContact };
            Db.Exec("DELETE FROM DeptsWithCon WHERE BelongContact=@p0 AND contactId IN (" + Db.In(args, contactIds) + ")", args.ToArray());
        }

        public static void DeleteDepartmentCons(long belongContact)
        {
            Db.Exec("DELETE FROM DeptsWithCon WHERE BelongContact=@p0", belongContact);
        }

        /// <summary>一个事务里写入，各行按自己的 BelongContact；成功返回 true</summary>
        public static bool AddDeptContactFull(List<DepartWithContactModel> list)
        {
            // There is no delete before each insert, and BelongContact comes from each row, so one
            // list may hold rows of several users.
            return Db.Tran(c =>
            {
                foreach (DepartWithContactModel m in list)
                {
                    Db.Run(c, "INSERT INTO DeptsWithCon (BelongContact, contactId, deptId, position, sort) VALUES (@p0,@p1,@p2,@p3,@p4)",
                        m.BelongContact, m.contactId, m.deptId, m.position, m.sort);
                }
            });
        }
    }
}
