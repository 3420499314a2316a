/*
 * Stores one search row per member of each conversation in table ChatContacts, scoped by the
 * logged-in user, and reads them back for name search. Writers replace rows one by one inside a
 * single transaction. Bulk deletes clear whole conversation types before a full resync, and
 * renames or a discussion group's promotion rewrite rows in place. Readers join these rows with
 * MsgChat and Contact, and comma-separated id lists become query parameters.
 */
using System.Collections.Generic;
using IPIProtocol.msg;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 拼音搜索行（表 ChatContacts：会话的每个成员一行；Type "0" 单聊 "1" 讨论组 "2" 固定群）
    /// </summary>
    public static class ChatContactsDAL
    {
        /// <summary>写入搜索行；同一会话同一成员的旧行先删掉</summary>
        public static void AddChatContacts(List<ChatContacts> list)
        {
            // Each row is deleted before its insert, so the same member sent twice in one list
            // leaves only the last copy.
            Db.Tran(c =>
            {
                foreach (ChatContacts t in list)
                {
                    Db.Run(c, "DELETE FROM ChatContacts WHERE BelongContact=@p0 AND ConversationId=@p1 AND ContactId=@p2", t.BelongContact, t.ConversationId, t.ContactId);
                    Db.Run(c, "INSERT INTO ChatContacts (BelongContact, ConversationId, ContactId, NamePyFirst, NamePyFull, ChatPyFirstName, ChatPyFullName, Type, ChineseName, ChineseGroupName) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                        t.BelongContact, t.ConversationId, t.ContactId, t.NamePyFirst, t.NamePyFull, t.ChatPyFirstName, t.ChatPyFullName, t.Type, t.ChineseName, t.ChineseGroupName);
                }
            });
        }

        /// <summary>删全部讨论组的搜索行（讨论组全量后重建）</summary>
        public static void DeleteChatContacts(long belongContact)
        {
            // Only Type '1' rows go; single-chat and fixed-group rows of the same user stay.
            Db.Exec("DELETE FROM ChatContacts WHERE BelongContact=@p0 AND Type='1'", belongContact);
        }

        /// <summary>删一个会话的全部搜索行</summary>
        public static void DeleteChatContacts(long belongContact, string conversationId)
        {
            Db.Exec("DELETE FROM ChatContacts WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }

        /// <summary>删一个会话里这些成员（逗号分隔的 id）的搜索行</summary>
        public static void DeleteChatContacts(string conversationId, string contactIds, long belongContact)
        {
            List<object> args = new List<object> { belongContact, conversationId };
            // args already holds @p0 and @p1, so the member ids Db.In adds follow them; ToArray
            // must run after Db.In.
            Db.Exec("DELETE FROM ChatContacts WHERE BelongContact=@p0 AND ConversationId=@p1 AND ContactId IN (" + Db.In(args, contactIds) + ")", args.ToArray());
        }

        /// <summary>删全部固定群的搜索行（固定群全量前）</summary>
        public static void DeleteChatContactsTemp(long belongContact)
        {
            Db.Exec("DELETE FROM ChatContacts WHERE BelongContact=@p0 AND Type='2'", belongContact);
        }

        /// <summary>会话改名：改该会话各行的会话名和拼音</summary>
        public static void UpdateChatContacts(string conversationId, string chatPyFirst, string chatPyFull, long belongContact, string groupName)
        {
            // Placeholders follow argument order, not SQL order: @p2 and @p3 are the pinyin pair
            // and @p4 the Chinese name. Every member row of the conversation gets the same values.
            Db.Exec("UPDATE ChatContacts SET ChatPyFirstName=@p2, ChatPyFullName=@p3, ChineseGroupName=@p4 WHERE BelongContact=@p0 AND ConversationId=@p1",
                belongContact, conversationId, chatPyFirst, chatPyFull, groupName);
        }

        /// <summary>讨论组升级成群：搜索行移到群 id，成为固定群的行</summary>
        public static void UpdateGropOnTem(GropOnTem grop, long belongContact)
        {
            // groupId becomes text because ConversationId is stored as text; @p1 is the new id and
            // @p2 the old one. Rows of any type under the old id move and become Type '2'.
            Db.Exec("UPDATE ChatContacts SET ConversationId=@p1, Type='2' WHERE BelongContact=@p0 AND ConversationId=@p2", belongContact, grop.groupId.ToString(), grop.tempGroupId);
        }

        /// <summary>名字（汉字、简拼、全拼、手机号）匹配 py 的联系人（不含自己）</summary>
        public static List<ConModel> SearchConversationId(string py, long belongContact)
        {
            // The Chinese name may match anywhere, but initials, full pinyin and phone must start
            // with py, and the row whose ContactId equals belongContact is left out. A null py
            // becomes "", which matches every named contact. Example: py "zs" hits FirstNamePy
            // "zsan" but not "azs".
            return Db.Query<ConModel>("SELECT ContactId AS ConID, Name, CASE WHEN Photo IS NULL THEN '0' ELSE '1' END AS PhotoIsDown, IsExistsPhoto, Sort, '0' AS Type"
                + " FROM Contact WHERE BelongContact=@p0 AND ContactId<>@p0 AND (Name LIKE '%' || @p1 || '%' OR FirstNamePy LIKE @p1 || '%' OR FullNamePy LIKE @p1 || '%' OR Phone LIKE @p1 || '%')"
                + " ORDER BY Sort, ContactId", belongContact, py ?? "");
        }

        /// <summary>这些群会话（逗号分隔的 id）各一行：名称、名称类型、管理员、是否固定群、置顶</summary>
        public static List<ConModel> SearchGroTemConversationId(string conversationIds, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            // GROUP BY folds member rows into one per conversation; the MsgChat name wins over the
            // largest stored ChineseGroupName. Any Type '2' row or the MsgChat flag makes it a
            // fixed group. Without a MsgChat row, NameType, ManagerId and IsTop fall back to 1, 0
            // and 0.
            return Db.Query<ConModel>("SELECT s.ConversationId, COALESCE(m.Name, MAX(s.ChineseGroupName)) AS Name, IFNULL(m.NameType,1) AS NameType, IFNULL(m.ManagerId,0) AS ManagerId,"
                + " CASE WHEN MAX(s.Type)='2' OR m.IsStaticGroup=1 THEN 'true' ELSE 'false' END AS IsStaticGroup, IFNULL(m.IsTop,0) AS IsTop"
                + " FROM ChatContacts s LEFT JOIN MsgChat m ON m.BelongContact=s.BelongContact AND m.ConversationId=s.ConversationId"
                + " WHERE s.BelongContact=@p0 AND s.ConversationId IN (" + In(args, conversationIds) + ") GROUP BY s.ConversationId", args.ToArray());
        }

        /// <summary>这些群会话的成员行（ConversationId、ConID = 成员 id）</summary>
        public static List<ConModel> SearchGroTemPeoID(string conversationIds, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            return Db.Query<ConModel>("SELECT ConversationId, ContactId AS ConID, ChineseName AS Name FROM ChatContacts WHERE BelongContact=@p0 AND ConversationId IN ("
                + In(args, conversationIds) + ")", args.ToArray());
        }

        // 会话 id 是文本，原样作参数
        private static string In(List<object> args, string ids)
        {
            // Ids stay trimmed strings and blank entries are skipped; each takes the next @pN
            // after what args holds. Example: args [belongContact] and "a, ,b" give args
            // [belongContact,"a","b"] and "@p1,@p2". With no ids it returns NULL, and IN (NULL)
            // matches no row.
            List<string> names = new List<string>();
            foreach (string id in (ids ?? "").Split(','))
            {
                if (id.Trim() == "") continue;
                args.Add(id.Trim());
                names.Add("@p" + (args.Count - 1));
            }
            return names.Count == 0 ? "NULL" : string.Join(",", names);
        }
    }
}
