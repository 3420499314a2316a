/*
 * Reads and writes address book contacts in table Contact, each row scoped by the BelongContact of
 * the logged-in user, plus their department links in DeptsWithCon. List queries share one column
 * list and ordering that leave out the photo blob, while a single lookup loads the full row. Bulk
 * writes run in one transaction, either replacing rows by delete-then-insert or updating columns
 * in place. Comma-separated id lists become parameters after belongContact, which is always @p0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IPIProtocol.txl;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 通讯录联系人（表 Contact，按 BelongContact 区分登录用户）
    /// </summary>
    public static class ContactDAL
    {
        // 列表查询不带头像 blob
        private const string Cols = "ContactId, Name, Phone, Tel, Email, Sex, Position, DeptId, Sort, FirstNamePy, FullNamePy, IsExistsPhoto, viewLev, openLev, KHstatus, ExtInfo, Version";
        /// <summary>
        /// ContactId breaks ties, so contacts with equal Sort still come back in a fixed order.
        /// </summary>
        private const string Order = " ORDER BY Sort, ContactId";

        public static List<Contract> GetAllContracts(long belongContact)
        {
            return Db.Query<Contract>("SELECT " + Cols + " FROM Contact WHERE BelongContact=@p0" + Order, belongContact);
        }

        /// <summary>部门下的联系人；-1（未分配）= 没有部门关系的联系人</summary>
        public static List<Contract> GetContractsByDepId1(int deptId, long belongContact)
        {
            // The single id goes through the list variant, so -1 takes the unassigned branch there
            // as well.
            return GetAllContractsByDepId1(deptId.ToString(), belongContact);
        }

        /// <summary>几个部门（逗号分隔的 id）下的联系人，不重复</summary>
        public static List<Contract> GetAllContractsByDepId1(string deptIds, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            string sql = "SELECT " + Cols + " FROM Contact c WHERE BelongContact=@p0 AND (ContactId IN (SELECT contactId FROM DeptsWithCon WHERE BelongContact=@p0 AND deptId IN (" + Db.In(args, deptIds) + "))";
            // Commas on both sides match only a whole -1 entry. Example: "3,-1" becomes ",3,-1,"
            // and matches, while "-12" does not.
            if (("," + deptIds + ",").Contains(",-1,"))
            {
                // Contacts with no DeptsWithCon row at all are ORed with the IN test inside the
                // parenthesis closed below, so BelongContact still limits them.
                sql += " OR NOT EXISTS (SELECT 1 FROM DeptsWithCon d WHERE d.BelongContact=@p0 AND d.contactId=c.ContactId)";
            }
            return Db.Query<Contract>(sql + ")" + Order, args.ToArray());
        }

        /// <summary>id 在列表里（逗号分隔，可带 "3_" 前缀）的联系人</summary>
        public static List<Contract> GetAllById(long belongContact, string ids)
        {
            List<object> args = new List<object> { belongContact };
            return Db.Query<Contract>("SELECT " + Cols + " FROM Contact WHERE BelongContact=@p0 AND ContactId IN (" + Db.In(args, ids) + ")" + Order, args.ToArray());
        }

        /// <summary>一个联系人（含头像）；本地没有时返回只有 id 的联系人，名字用 id 代替</summary>
        public static Contract GetContactById(long id, long belongContact)
        {
            List<Contract> list = Db.Query<Contract>("SELECT * FROM Contact WHERE BelongContact=@p0 AND ContactId=@p1", belongContact, id);
            // A missing contact still yields an object, with the id also used as its name.
            return list.Count > 0 ? list[0] : new Contract { ContactId = id, Name = id.ToString() };
        }

        public static string GetNameById(long belongContact, string contactId)
        {
            List<object> args = new List<object> { belongContact };
            return Db.Text("SELECT Name FROM Contact WHERE BelongContact=@p0 AND ContactId IN (" + Db.In(args, contactId) + ")", args.ToArray());
        }

        /// <summary>按给定顺序把这些人的名字用"、"连起来（讨论组默认名）</summary>
        public static string GetDiscussionGroupNameByIds(string[] ids, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            string inList = Db.In(args, ids);
            Dictionary<string, string> names = new Dictionary<string, string>();
            // Names are keyed by id text because the query returns rows in no given order.
            foreach (object[] row in Db.Query("SELECT ContactId, Name FROM Contact WHERE BelongContact=@p0 AND ContactId IN (" + inList + ")", args.ToArray()))
            {
                names[Convert.ToString(row[0])] = Convert.ToString(row[1]);
            }
            List<string> result = new List<string>();
            // Walks the ids in the order they were added to args after belongContact, drops
            // repeats, and skips ids with no local contact. Example: ids 5,9,2,5 with names A for
            // 5 and B for 2 and no contact 9 give "A、B".
            foreach (string id in args.Skip(1).Select(a => a.ToString()).Distinct())
            {
                string name;
                if (names.TryGetValue(id, out name)) result.Add(name);
            }
            return string.Join("、", result);
        }

        /// <summary>逗号分隔的成员 id → 默认讨论组名</summary>
        public static string GetNameBybelongContact(long belongContact, string ids)
        {
            // A null list is treated as empty.
            return GetDiscussionGroupNameByIds((ids ?? "").Split(','), belongContact);
        }

        /// <summary>会话里已读了 msgid 这条消息的人的名字，逗号分隔</summary>
        public static string GetContractIdByConversationId(string conversationId, long belongContact, string msgid)
        {
            // Here sendId identifies the reader; only rows with isReaded '1' count, and readers
            // with no Contact row are left out.
            return Db.Csv("SELECT c.Name FROM ReadStatus r JOIN Contact c ON c.BelongContact=r.BelongContact AND c.ContactId=r.sendId"
                + " WHERE r.BelongContact=@p0 AND r.conversationId=@p1 AND r.msgId=@p2 AND r.isReaded='1'", belongContact, conversationId, msgid);
        }

        public static bool IsExistsContact(int contactId, long belongContact)
        {
            return Db.Exists("SELECT 1 FROM Contact WHERE BelongContact=@p0 AND ContactId=@p1", belongContact, contactId);
        }

        /// <summary>按 ContactId 更新（头像不动）</summary>
        public static void UpdateContact(List<Contract> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (Contract t in list)
                {
                    // Photo and ExtInfo stay as stored; ids not already present are not inserted.
                    Db.Run(c, "UPDATE Contact SET Name=@p2, Phone=@p3, Tel=@p4, Email=@p5, Sex=@p6, Position=@p7, DeptId=@p8, Sort=@p9, FirstNamePy=@p10, FullNamePy=@p11, IsExistsPhoto=@p12, viewLev=@p13, openLev=@p14, KHstatus=@p15, Version=@p16 WHERE BelongContact=@p0 AND ContactId=@p1",
                        belongContact, t.ContactId, t.Name, t.Phone, t.Tel, t.Email, t.Sex, t.Position, t.DeptId, t.Sort, t.FirstNamePy, t.FullNamePy, t.IsExistsPhoto, t.viewLev, t.openLev, t.KHstatus, t.Version);
                }
            });
        }

        public static void AddContact(List<Contract> list, long belongContact)
        {
            AddContactFull(belongContact, list);
        }

        /// <summary>一个事务里写入（同 id 的旧行先删掉）；成功返回 true</summary>
        public static bool AddContactFull(long belongContact, List<Contract> list)
        {
            return Db.Tran(c =>
            {
                foreach (Contract t in list)
                {
                    // Deleting first makes this a full replace, so every column, Photo and ExtInfo
                    // included, is taken from t.
                    Db.Run(c, "DELETE FROM Contact WHERE BelongContact=@p0 AND ContactId=@p1", belongContact, t.ContactId);
                    Db.Run(c, "INSERT INTO Contact (BelongContact, ContactId, Name, Phone, Tel, Email, Sex, Position, DeptId, Sort, FirstNamePy, FullNamePy, IsExistsPhoto, Photo, viewLev, openLev, KHstatus, ExtInfo, Version) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18)",
                        belongContact, t.ContactId, t.Name, t.Phone, t.Tel, t.Email, t.Sex, t.Position, t.DeptId, t.Sort, t.FirstNamePy, t.FullNamePy, t.IsExistsPhoto, t.Photo, t.viewLev, t.openLev, t.KHstatus, t.ExtInfo, t.Version);
                }
            });
        }

        public static void DeleteContact(long belongContact)
        {
            Db.Exec("DELETE FROM Contact WHERE BelongContact=@p0", belongContact);
        }

        /// <summary>删除这些联系人和他们的部门关系</summary>
        public static void DeleteContactAll(List<DeleteContactInfo> list, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            // One id list and one args array serve both deletes, so a contact's department links
            // go with it.
            string ids = Db.In(args, list.Select(d => d.ContactId));
            Db.Exec("DELETE FROM Contact WHERE BelongContact=@p0 AND ContactId IN (" + ids + ")", args.ToArray());
            Db.Exec("DELETE FROM DeptsWithCon WHERE BelongContact=@p0 AND contactId IN (" + ids + ")", args.ToArray());
        }

        /// <summary>写一个联系人的扩展属性（职位、邮箱、电话、扩展 JSON；没给的不动）</summary>
        public static void UpdateContact1(EntContactExtModel model, long belongContact)
        {
            // COALESCE keeps the stored value for any null argument; an empty string is not null
            // and does overwrite.
            Db.Exec("UPDATE Contact SET Position=COALESCE(@p2, Position), Email=COALESCE(@p3, Email), Tel=COALESCE(@p4, Tel), ExtInfo=COALESCE(@p5, ExtInfo) WHERE BelongContact=@p0 AND ContactId=@p1",
                belongContact, model.ContactId, model.Position, model.Email, model.Tel, model.ExtInfo);
        }

        /// <summary>存头像（空数据表示没有头像）</summary>
        public static void UpdatePhoto(long contactId, byte[] photo, long belongContact)
        {
            // Photo is @p0 here, unlike the other queries. IsExistsPhoto follows the data: a null
            // or zero-length photo stores false.
            Db.Exec("UPDATE Contact SET Photo=@p0, IsExistsPhoto=@p1 WHERE BelongContact=@p2 AND ContactId=@p3",
                photo, photo != null && photo.Length > 0, belongContact, contactId);
        }
    }
}
