/*
 * Stores address book departments per logged-in user in table Department and answers subtree
 * questions about them. Full writes replace rows by delete-then-insert in one transaction, and
 * partial updates change existing rows in place. The unassigned department -1 is an ordinary row
 * handled through the same methods. Subtree ids are gathered in SQL by a recursive query over
 * ParentId.
 */
using System.Collections.Generic;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 通讯录部门（表 Department；Id -1 是"未分配"）
    /// </summary>
    public static class DepartmentDAL
    {
        public static List<Department> GetAllDepartments(long belongContact)
        {
            return Db.Query<Department>("SELECT Id, ParentId, DeptName, DeptAllName, Sort, Version FROM Department WHERE BelongContact=@p0 ORDER BY Sort, Id", belongContact);
        }

        /// <summary>该部门及其全部下级部门的 id，逗号分隔</summary>
        public static string GetAllDepartmentsId(long belongContact, string deptId)
        {
            long id;
            // A blank or non-numeric id returns "" without querying.
            if (!long.TryParse((deptId ?? "").Trim(), out id)) return "";
            // The seed is the given id even if no such department is stored, and UNION drops
            // repeats, so a ParentId loop ends. Example: 2 and 3 under 1 and 7 under 3 give the
            // ids 1, 2, 3 and 7 for id 1.
            return Db.Csv("WITH RECURSIVE t(Id) AS (SELECT @p1 UNION SELECT d.Id FROM Department d JOIN t ON d.ParentId=t.Id WHERE d.BelongContact=@p0)"
                + " SELECT Id FROM t", belongContact, id);
        }

        public static void DeleteDepartments(long belongContact)
        {
            Db.Exec("DELETE FROM Department WHERE BelongContact=@p0", belongContact);
        }

        public static void DeleteDepartments(long[] deptIds, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            Db.Exec("DELETE FROM Department WHERE BelongContact=@p0 AND Id IN (" + Db.In(args, deptIds) + ")", args.ToArray());
        }

        /// <summary>true = 本地已有该部门（应更新），false = 新部门（应插入）</summary>
        public static bool IsAddorUpdate(int deptId, long belongContact)
        {
            return Db.Exists("SELECT 1 FROM Department WHERE BelongContact=@p0 AND Id=@p1", belongContact, deptId);
        }

        public static void UpdateDepartments(List<Department> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (Department d in list)
                {
                    // Only stored ids change; a department missing locally is skipped.
                    Db.Run(c, "UPDATE Department SET ParentId=@p2, DeptName=@p3, DeptAllName=@p4, Sort=@p5, Version=@p6 WHERE BelongContact=@p0 AND Id=@p1",
                        belongContact, d.Id, d.ParentId, d.DeptName, d.DeptAllName, d.Sort, d.Version);
                }
            });
        }

        public static void AddDepartment(List<Department> list, long belongContact)
        {
            DepartmentFull(list, belongContact);
        }

        /// <summary>一个事务里写入（同 id 的旧行先删掉）；成功返回 true</summary>
        public static bool DepartmentFull(List<Department> list, long belongContact)
        {
            return Db.Tran(c =>
            {
                foreach (Department d in list)
                {
                    // Deleting first lets one call both add new departments and replace existing
                    // ones.
                    Db.Run(c, "DELETE FROM Department WHERE BelongContact=@p0 AND Id=@p1", belongContact, d.Id);
                    Db.Run(c, "INSERT INTO Department (BelongContact, Id, ParentId, DeptName, DeptAllName, Sort, Version) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                        belongContact, d.Id, d.ParentId, d.DeptName, d.DeptAllName, d.Sort, d.Version);
                }
            });
        }

        /// <summary>是否已有该部门（用于 -1 "未分配"）</summary>
        public static bool IsHaveWFP(int deptId, long belongContact)
        {
            return IsAddorUpdate(deptId, belongContact);
        }

        public static bool InsertWFP(Department dept, long belongContact)
        {
            // An existing row with the same Id is replaced, not duplicated.
            return DepartmentFull(new List<Department> { dept }, belongContact);
        }
    }
}
