/*
 * Keeps fixed groups in StaticGroup and their members in GroupPeo, each scoped by the logged-in
 * user's BelongContact. Private helpers write on a connection handed in by Db.Tran. AddGroup
 * replaces a group row, and AddMembers inserts only members not yet stored, so repeated pushes or
 * full loads leave no duplicates. Member ids arrive as numbers or as strings with an optional 3_
 * prefix, which Ids parses. Group rows and member rows are written and deleted by separate
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IPIProtocol.msg;
using Mono.Data.Sqlite;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 固定群（表 StaticGroup）和群成员（表 GroupPeo）
    /// </summary>
    public static class GroupDAL
    {
        /// <summary>是固定群时返回群名（名称为空时返回群 id），否则 ""</summary>
        public static string GetIsStaticGroup(long belongContact, string groupId)
        {
            object[] row = Db.Query("SELECT groupName FROM StaticGroup WHERE BelongContact=@p0 AND groupId=@p1", belongContact, groupId).FirstOrDefault();
            // No row means the id is not a fixed group.
            if (row == null) return "";
            string name = row[0] is DBNull ? "" : Convert.ToString(row[0]);
            // A null or empty stored name falls back to the group id, so a fixed group never
            // yields "".
            return name != "" ? name : groupId;
        }

        /// <summary>群成员 id，逗号分隔</summary>
        public static string GetMembersById(long belongContact, string groupId)
        {
            return Db.Csv("SELECT contactId FROM GroupPeo WHERE BelongContact=@p0 AND groupId=@p1", belongContact, groupId);
        }

        public static List<string> GetContactIdList(long belongContact, string groupId)
        {
            // RemoveEmptyEntries turns a group with no members into an empty list, not a list with
            // one blank entry.
            return GetMembersById(belongContact, groupId).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>群的创建者；不在固定群表里时取会话记的管理员</summary>
        public static string GetManagerId(long belongContact, string conversationId)
        {
            // The StaticGroup creator wins; MsgChat's ManagerId is used only when the first
            // subquery gives null.
            return Db.Text("SELECT COALESCE((SELECT managerId FROM StaticGroup WHERE BelongContact=@p0 AND groupId=@p1),"
                + " (SELECT ManagerId FROM MsgChat WHERE BelongContact=@p0 AND ConversationId=@p1))", belongContact, conversationId);
        }

        /// <summary>全部固定群，带成员</summary>
        public static List<StaticGroup> GetAllGroup(long belongContact)
        {
            // members is a comma-separated list in no fixed order, and null for a group without
            // GroupPeo rows; groups come oldest first.
            return Db.Query<StaticGroup>("SELECT groupId, groupName, managerId, createTime,"
                + " (SELECT group_concat(contactId) FROM GroupPeo p WHERE p.BelongContact=g.BelongContact AND p.groupId=g.groupId) AS members"
                + " FROM StaticGroup g WHERE BelongContact=@p0 ORDER BY createTime", belongContact);
        }

        private static void AddGroup(SqliteConnection c, long belongContact, long groupId, string name, long managerId, DateTime createTime)
        {
            // Delete then insert replaces the group whole, so name, manager and creation time all
            // come from the new values.
            Db.Run(c, "DELETE FROM StaticGroup WHERE BelongContact=@p0 AND groupId=@p1", belongContact, groupId);
            Db.Run(c, "INSERT INTO StaticGroup (BelongContact, groupId, groupName, managerId, createTime) VALUES (@p0,@p1,@p2,@p3,@p4)", belongContact, groupId, name, managerId, createTime);
        }

        // 成员已在时不重复
        private static void AddMembers(SqliteConnection c, long belongContact, long groupId, IEnumerable<long> members)
        {
            // Distinct drops repeats within the call, and NOT EXISTS skips members already stored,
            // so the call can be repeated.
            foreach (long m in members.Distinct())
            {
                Db.Run(c, "INSERT INTO GroupPeo (BelongContact, groupId, contactId) SELECT @p0,@p1,@p2"
                    + " WHERE NOT EXISTS (SELECT 1 FROM GroupPeo WHERE BelongContact=@p0 AND groupId=@p1 AND contactId=@p2)", belongContact, groupId, m);
            }
        }

        private static IEnumerable<long> Ids(IEnumerable<string> ids)
        {
            foreach (string s in ids ?? new string[0])
            {
                string t = (s ?? "").Trim();
                long n;
                // A leading 3_ is stripped before parsing; null, blank or non-numeric entries are
                // skipped. Example: " 3_15", "7", "x" give 15 and 7.
                if (long.TryParse(t.StartsWith("3_") ? t.Substring(2) : t, out n)) yield return n;
            }
        }

        /// <summary>新群（推送 279）</summary>
        public static void CreateGroupSql(CreateGroupRsp item, string managerId)
        {
            long manager;
            // An unparsable managerId leaves manager at 0.
            long.TryParse(managerId, out manager);
            Db.Tran(c => AddGroup(c, item.belongContact, item.groupId, item.GroupName, manager, item.CreateTime));
        }

        public static void InsertGroupPeoMsg(CreateGroupRsp item, int[] members)
        {
            Db.Tran(c => AddMembers(c, item.belongContact, item.groupId, members.Select(m => (long)m)));
        }

        /// <summary>讨论组升级成群后的成员</summary>
        public static void InsertGroupPeoMsg(GropOnTem grop, string[] members, long belongContact)
        {
            Db.Tran(c => AddMembers(c, belongContact, grop.groupId, Ids(members)));
        }

        /// <summary>讨论组升级成群：建群（已有时改名）</summary>
        public static void UpdateGropOnTem(GropOnTem grop, long belongContact)
        {
            // The rename is tried first; only if it changes no row is the group created, stamped
            // with the current time.
            if (Db.Exec("UPDATE StaticGroup SET groupName=@p2 WHERE BelongContact=@p0 AND groupId=@p1", belongContact, grop.groupId, grop.tempGroupName) == 0)
            {
                Db.Tran(c => AddGroup(c, belongContact, grop.groupId, grop.tempGroupName, grop.managerId, DateTime.Now));
            }
        }

        public static void UpdateGroupSql(long belongContact, string groupId, string name)
        {
            Db.Exec("UPDATE StaticGroup SET groupName=@p2 WHERE BelongContact=@p0 AND groupId=@p1", belongContact, groupId, name);
        }

        public static void UpdateGroupPeoSql(long belongContact, string groupId, int[] members)
        {
            // groupId must be numeric; Convert.ToInt64 throws otherwise, before any write.
            long id = Convert.ToInt64(groupId);
            Db.Tran(c => AddMembers(c, belongContact, id, members.Select(m => (long)m)));
        }

        public static void DeleteGroupSql(long belongContact)
        {
            Db.Exec("DELETE FROM StaticGroup WHERE BelongContact=@p0", belongContact);
        }

        public static void DeleteGroupSql(long belongContact, string groupId)
        {
            Db.Exec("DELETE FROM StaticGroup WHERE BelongContact=@p0 AND groupId=@p1", belongContact, groupId);
        }

        public static void DeleteGroupPeoSql(long belongContact)
        {
            Db.Exec("DELETE FROM GroupPeo WHERE BelongContact=@p0", belongContact);
        }

        public static void DeleteGroupPeoSql(long belongContact, string groupId)
        {
            Db.Exec("DELETE FROM GroupPeo WHERE BelongContact=@p0 AND groupId=@p1", belongContact, groupId);
        }

        /// <summary>固定群全量：写群</summary>
        public static void FullGroupSql(List<StaticGroupMsg> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (StaticGroupMsg g in list)
                {
                    AddGroup(c, belongContact, g.groupId, g.groupName, g.managerId, g.createTime);
                }
            });
        }

        /// <summary>固定群全量：写成员（tar，没有时用 members）</summary>
        public static void FullGroupPeoSql(List<StaticGroupMsg> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (StaticGroupMsg g in list)
                {
                    // tar is used when it has entries; otherwise the members text is split and
                    // parsed by Ids, and null members add nothing.
                    AddMembers(c, belongContact, g.groupId, g.tar != null && g.tar.Length > 0 ? g.tar : Ids((g.members ?? "").Split(',')));
                }
            });
        }
    }
}
