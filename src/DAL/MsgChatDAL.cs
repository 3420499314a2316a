/*
 * Reads and writes each account's conversations in MsgChat and its recent-list rows in ChatRe,
 * which hold one row per conversation with its last message. It also writes pin and do-not-disturb
 * flags to ConversationSet and reads the read-status rows. Every statement is scoped by
 * BelongContact as @p0, and most are built by putting a column list or verb before the Chat or Re
 * fragment and adding one condition after it. MsgChat rows are inserted only when absent. ChatRe
 * rows are replaced by delete-then-insert in PutChatRe, and any name, members or flags the caller
 * leaves out are filled from MsgChat. The server can send a pin for a conversation that has no
 * MsgChat row yet; that pin waits in ConversationSet, and the SyncedTop subquery applies it when
 * the row is inserted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IPIProtocol.msg;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 会话（表 MsgChat）、最近会话列表（表 ChatRe，每个会话一行带最后一条消息）、已读状态查询和提醒设置
    /// </summary>
    public static class MsgChatDAL
    {
        private const string Chat = " FROM MsgChat WHERE BelongContact=@p0 AND ";
        private const string Re = " FROM ChatRe WHERE BelongContact=@p0 AND ";
        // 新建会话的置顶：服务器同步（326/325）时本地还没有这个会话，置顶记在 ConversationSet 里
        private const string SyncedTop = "COALESCE((SELECT IsTop FROM ConversationSet WHERE BelongContact=@p0 AND ConversationId=@p1),";
        // 讨论组：id 不含 "_"（单聊）、不以 "-" 开头（系统会话），也不是固定群
        private const string TempGroup = "instr(ConversationId,'_')=0 AND ConversationId NOT LIKE '-%' AND IFNULL(IsStaticGroup,0)=0";

        #region 会话 MsgChat
        /// <summary>
        /// Returns null when the conversation has no row; callers replace that with a default
        /// MsgChat, so its fields read as null or zero.
        /// </summary>
        private static MsgChat GetChat(long belongContact, string conversationId)
        {
            return Db.Query<MsgChat>("SELECT *" + Chat + "ConversationId=@p1", belongContact, conversationId).FirstOrDefault();
        }

        public static bool IsHaveMsgChat(string conversationId, long belongContact)
        {
            return Db.Exists("SELECT 1" + Chat + "ConversationId=@p1", belongContact, conversationId);
        }

        /// <summary>
        /// Same existence check as IsHaveMsgChat under a second name.
        /// </summary>
        public static bool GetISConversation(string conversationId, long belongContact)
        {
            return IsHaveMsgChat(conversationId, belongContact);
        }

        /// <summary>新建会话；已有同 id 的会话时不动</summary>
        /// <summary>新建会话；没有成员的（如广播的系统会话 "-1"）成员记为空串，联系人增量同步按成员匹配时不出错</summary>
        public static void AddConversation(MsgChat chat, long belongContact)
        {
            // The SELECT … WHERE NOT EXISTS form inserts only when no row exists, so a repeated
            // call leaves the first row unchanged. SyncedTop opens a COALESCE that this line
            // closes with @p10: a ConversationSet IsTop wins, and chat.IsTop is used only when
            // there is none. For example, a server pin stored there gives IsTop 1 even when
            // chat.IsTop is 0. IsDeleteCon starts at 0 and CreateTime is the local clock.
            Db.Exec("INSERT INTO MsgChat (BelongContact, ConversationId, ConversationIdNew, Name, Members, Type, ManagerId, NameType, IsStaticGroup, MsgToken, IsTop, IsDeleteCon, CreateTime)"
                + " SELECT @p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9," + SyncedTop + "@p10),0,@p11 WHERE NOT EXISTS (SELECT 1" + Chat + "ConversationId=@p1)",
                belongContact, chat.ConversationId, chat.ConversationIdNew, chat.Name, chat.Members ?? "", chat.Type, chat.ManagerId, chat.NameType, chat.IsStaticGroup, chat.MsgToken, chat.IsTop, DateTime.Now);
        }

        /// <summary>新建讨论组会话（群信息变更时本地还没有该会话）</summary>
        public static void AddChatName(string conversationId, long belongContact, string name, string nameType, string members, string msgToken, DateTime time, long managerId)
        {
            // A msgToken that is null or not numeric leaves token at 0 instead of throwing.
            int token;
            int.TryParse(msgToken, out token);
            AddChatName(conversationId, belongContact, name, nameType, members, time, managerId, false, token);
        }

        /// <summary>新建会话；isStaticGroup "1" 为固定群</summary>
        public static void AddChatName(string conversationId, long belongContact, string name, string nameType, string members, DateTime time, int managerId, string isStaticGroup)
        {
            // Only the exact string "1" marks a fixed group; null or any other value creates a
            // discussion-group row, and the int managerId widens to long.
            AddChatName(conversationId, belongContact, name, nameType, members, time, managerId, isStaticGroup == "1", 0);
        }

        /// <summary>
        /// Shared insert-if-absent behind both public overloads. Type is always 1,
        /// ConversationIdNew is an empty string, and the pin falls back to 0 when ConversationSet
        /// has none. A nameType that does not parse as an int is stored as NameType 0.
        /// </summary>
        private static void AddChatName(string conversationId, long belongContact, string name, string nameType, string members, DateTime time, long managerId, bool isStatic, int token)
        {
            int type;
            int.TryParse(nameType, out type);
            Db.Exec("INSERT INTO MsgChat (BelongContact, ConversationId, ConversationIdNew, Name, Members, Type, ManagerId, NameType, IsStaticGroup, MsgToken, IsTop, IsDeleteCon, CreateTime)"
                + " SELECT @p0,@p1,'',@p2,@p3,1,@p4,@p5,@p6,@p7," + SyncedTop + "0),0,@p8 WHERE NOT EXISTS (SELECT 1" + Chat + "ConversationId=@p1)",
                belongContact, conversationId, name, members, managerId, type, isStatic, token, time);
        }

        /// <summary>讨论组会话（AddTempChatName 建的），成员来自服务器全量</summary>
        public static void AddTempChatName(List<StaticGroupFullMsg> list, long belongContact, string userName)
        {
            foreach (StaticGroupFullMsg g in list)
            {
                // A group without a name is named from its member list through ContactDAL. Because
                // the insert skips ids already stored, existing groups keep their old name and
                // members here.
                string name = string.IsNullOrEmpty(g.groupName) ? ContactDAL.GetNameBybelongContact(belongContact, g.members) : g.groupName;
                AddChatName(g.ConversationId, belongContact, name, "1", g.members, DateTime.Now, g.managerId, false, 0);
            }
        }

        /// <summary>全部会话（含成员和名称）</summary>
        public static List<MsgChat> GetConMsg(long belongContact)
        {
            return Db.Query<MsgChat>("SELECT * FROM MsgChat WHERE BelongContact=@p0", belongContact);
        }

        /// <summary>全部群会话（讨论组和固定群）</summary>
        public static List<MsgChat> GetGroupById(long belongContact)
        {
            // Same id test as TempGroup but without the IsStaticGroup check, so discussion groups
            // and fixed groups both match. One-to-one ids containing "_" and "-"-prefixed system
            // ids do not.
            return Db.Query<MsgChat>("SELECT *" + Chat + "instr(ConversationId,'_')=0 AND ConversationId NOT LIKE '-%'", belongContact);
        }

        /// <summary>名称含 name 的固定群</summary>
        public static List<MsgChat> GetAllStaticGroupByName(long belongContact, string name)
        {
            // Substring match on Name; a null name becomes "", so the pattern is '%%' and every
            // fixed group with a non-null Name matches.
            return Db.Query<MsgChat>("SELECT *" + Chat + "IsStaticGroup=1 AND Name LIKE '%' || @p1 || '%'", belongContact, name ?? "");
        }

        /// <summary>本地的固定群会话</summary>
        public static List<StaticGroupFullMsg> GetMembersGroupList(long belongContact)
        {
            // The aliases rename MsgChat columns to the StaticGroupFullMsg property names, so rows
            // map directly onto that type.
            return Db.Query<StaticGroupFullMsg>("SELECT ConversationId, Name AS groupName, Members AS members, ManagerId AS managerId, CreateTime AS createTime" + Chat + "IsStaticGroup=1", belongContact);
        }

        /// <summary>本地的讨论组会话</summary>
        public static List<StaticGroupFullMsg> GetMembersStaticGroupList(long belongContact)
        {
            // TempGroup keeps ids with no "_" and no leading "-" whose IsStaticGroup is 0 or NULL;
            // for example "5678" with IsStaticGroup NULL is listed, but "12_34" and "-1" are not.
            return Db.Query<StaticGroupFullMsg>("SELECT ConversationId, Name AS groupName, Members AS members, ManagerId AS managerId, CreateTime AS createTime" + Chat + TempGroup, belongContact);
        }

        /// <summary>
        /// Db.Text gives "" when no row matches, which SelectChatReMembers relies on to fall back
        /// to another source.
        /// </summary>
        public static string GetName(long belongContact, string conversationId)
        {
            return Db.Text("SELECT Name" + Chat + "ConversationId=@p1", belongContact, conversationId);
        }

        public static string GetNameType(long belongContact, string conversationId)
        {
            return Db.Text("SELECT NameType" + Chat + "ConversationId=@p1", belongContact, conversationId);
        }

        public static string GetManagerId(long belongContact, string conversationId)
        {
            return Db.Text("SELECT ManagerId" + Chat + "ConversationId=@p1", belongContact, conversationId);
        }

        public static void UpdateChatNameType(string conversationId, long belongContact, string nameType)
        {
            // NameType is written to MsgChat and ChatRe in two separate statements, so the recent
            // list shows the same type without rereading MsgChat.
            Db.Exec("UPDATE MsgChat SET NameType=@p2 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, nameType);
            Db.Exec("UPDATE ChatRe SET NameType=@p2 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, nameType);
        }

        /// <summary>改会话名（会话和最近列表）</summary>
        public static void UpdateChatName(List<MsgChat> list, long belongContact)
        {
            // All renames run in one Db.Tran block on connection c. Each id updates both its
            // MsgChat and its ChatRe row, and an id with no row changes nothing.
            Db.Tran(c =>
            {
                foreach (MsgChat m in list)
                {
                    Db.Run(c, "UPDATE MsgChat SET Name=@p2 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, m.ConversationId, m.Name);
                    Db.Run(c, "UPDATE ChatRe SET Name=@p2 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, m.ConversationId, m.Name);
                }
            });
        }

        /// <summary>
        /// Renames one conversation, name and type together, in both tables, outside a Db.Tran
        /// block.
        /// </summary>
        public static void UpdateChatName(string conversationId, long belongContact, string name, string nameType)
        {
            Db.Exec("UPDATE MsgChat SET Name=@p2, NameType=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, name, nameType);
            Db.Exec("UPDATE ChatRe SET Name=@p2, NameType=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, name, nameType);
        }

        /// <summary>讨论组成员变化后存新的名称和成员</summary>
        public static void UpdateChatByConversationId(string conversationId, long belongContact, string name, string members)
        {
            // Only MsgChat changes here; the recent-list row keeps its old name and members until
            // UpdateChatReS or UpdateChat writes them.
            Db.Exec("UPDATE MsgChat SET Name=@p2, Members=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, name, members);
        }

        /// <summary>自己被移出讨论组：会话和最近列表都换成剩下的成员和名称</summary>
        public static void UpdateChat(string conversationId, long belongContact, string name, string members)
        {
            UpdateChatByConversationId(conversationId, belongContact, name, members);
            UpdateChatReS(conversationId, belongContact, name, members);
        }

        public static void UpdateTempChatName(string groupId, long belongContact, string name, string members)
        {
            // Same update as UpdateChatByConversationId; groupId is compared as the text
            // ConversationId.
            Db.Exec("UPDATE MsgChat SET Name=@p2, Members=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, groupId, name, members);
        }

        /// <summary>固定群全量：会话名、成员、管理员跟着服务器</summary>
        public static void UpdateTempChatName(List<StaticGroupMsg> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (StaticGroupMsg g in list)
                {
                    // groupId goes through ToString because ConversationId is text. Groups with no
                    // local row are only skipped here, not created.
                    Db.Run(c, "UPDATE MsgChat SET Name=@p2, Members=@p3, ManagerId=@p4 WHERE BelongContact=@p0 AND ConversationId=@p1",
                        belongContact, g.groupId.ToString(), g.groupName, g.members, g.managerId);
                }
            });
        }

        public static void UpdateTempChatName(List<StaticGroupFullMsg> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (StaticGroupFullMsg g in list)
                {
                    // Writes name and members only and leaves ManagerId as stored;
                    // UpdateTempChatReName makes the same change in ChatRe.
                    Db.Run(c, "UPDATE MsgChat SET Name=@p2, Members=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, g.ConversationId, g.groupName, g.members);
                }
            });
        }

        public static void UpdateTempChatReName(List<StaticGroupFullMsg> list, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (StaticGroupFullMsg g in list)
                {
                    Db.Run(c, "UPDATE ChatRe SET Name=@p2, Members=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, g.ConversationId, g.groupName, g.members);
                }
            });
        }

        /// <summary>讨论组升级成群：会话换成群 id、标为固定群</summary>
        public static void UpdateGropOnTem(GropOnTem grop, long belongContact)
        {
            // Rows are found by the old discussion-group id (@p4) and given the new group id as
            // text, so later lookups by tempGroupId find nothing. The stored name becomes
            // tempGroupName. MsgRecordsDAL.UpdateGropOnTem moves the messages, and
            // UpdateReGropOnTem makes the same change in ChatRe.
            Db.Exec("UPDATE MsgChat SET ConversationId=@p1, IsStaticGroup=1, Name=@p2, ManagerId=@p3 WHERE BelongContact=@p0 AND ConversationId=@p4",
                belongContact, grop.groupId.ToString(), grop.tempGroupName, grop.managerId, grop.tempGroupId);
        }

        public static void UpdateReGropOnTem(GropOnTem grop, long belongContact)
        {
            Db.Exec("UPDATE ChatRe SET ConversationId=@p1, IsStaticGroup=1, Name=@p2, ManagerId=@p3 WHERE BelongContact=@p0 AND ConversationId=@p4",
                belongContact, grop.groupId.ToString(), grop.tempGroupName, grop.managerId, grop.tempGroupId);
        }

        /// <summary>升级后群的成员（逗号分隔）：新群 id 的，没有时取原讨论组的</summary>
        public static string SelectChatReMembers(GropOnTem grop, long belongContact)
        {
            // Tries the new group id first and then the old discussion-group id, so members are
            // found whether or not the rows have been moved yet; before UpdateGropOnTem runs they
            // exist only under tempGroupId.
            string members = SelectChatReMembers(grop.groupId.ToString(), belongContact);
            return members != "" ? members : SelectChatReMembers(grop.tempGroupId, belongContact);
        }

        /// <summary>会话成员（逗号分隔）：先看最近列表，再看会话</summary>
        public static string SelectChatReMembers(string conversationId, long belongContact)
        {
            // An empty ChatRe result, from no row or an empty Members, falls through to MsgChat;
            // if both are empty the result is "".
            string members = Db.Text("SELECT Members" + Re + "ConversationId=@p1", belongContact, conversationId);
            return members != "" ? members : Db.Text("SELECT Members" + Chat + "ConversationId=@p1", belongContact, conversationId);
        }

        public static void DeleteMsgChat(List<StaticGroupFullMsg> list, long belongContact)
        {
            // Deletes one MsgChat row per listed ConversationId inside one Db.Tran block.
            DeleteWhereIn("MsgChat", list, belongContact);
        }

        public static void DeleteMsgChatByConversationId(string conversationId, long belongContact)
        {
            Db.Exec("DELETE" + Chat + "ConversationId=@p1", belongContact, conversationId);
        }

        /// <summary>会话是否已关闭：0 显示（重新打开）</summary>
        public static void UpdateIsDeleteCon(long belongContact, string conversationId)
        {
            // Sets IsDeleteCon back to 0 in MsgChat only; UpdateIsDeleteConRe does the same for
            // the recent-list row.
            Db.Exec("UPDATE MsgChat SET IsDeleteCon=0 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }

        /// <summary>删除会话的聊天记录</summary>
        public static void DeleteRecordByConversationId(string conversationId, long belongContact)
        {
            // Removes only MsgRecord rows. The MsgChat and ChatRe rows stay, and
            // UpdateChatReContent clears the list preview separately.
            Db.Exec("DELETE FROM MsgRecord WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }
        #endregion

        #region 最近会话列表 ChatRe
        /// <summary>最近会话列表，置顶的在前，再按最后消息时间</summary>
        public static List<ChatModelRe> GetAllConversations(long belongContact)
        {
            // Text is selected twice, plainly and as Content, so both ChatModelRe properties carry
            // the last-message text. IsTop DESC puts pinned rows first, and OccureTime DESC orders
            // each part newest first.
            return Db.Query<ChatModelRe>("SELECT ConversationId, Name, Members, NameType, IsTop, Disturb, IsDeleteCon, Type, Text, Text AS Content, SpeakerId, OccureTime, msgid"
                + " FROM ChatRe WHERE BelongContact=@p0 ORDER BY IsTop DESC, OccureTime DESC", belongContact);
        }

        /// <summary>未关闭的会话 id，逗号分隔</summary>
        public static string GetNoDeleteConId(long belongContact)
        {
            // IFNULL counts a NULL IsDeleteCon as open; Db.Csv joins the matching ids with commas.
            return Db.Csv("SELECT ConversationId" + Re + "IFNULL(IsDeleteCon,0)=0", belongContact);
        }

        /// <summary>群名称含 name 的群会话 id，逗号分隔</summary>
        public static string GetConversationsGroup(long belongContact, string name)
        {
            // Same group-id filter as GetGroupById, so discussion groups and fixed groups both
            // match; a null name becomes "" and matches every named group.
            return Db.Csv("SELECT ConversationId" + Chat + "instr(ConversationId,'_')=0 AND ConversationId NOT LIKE '-%' AND Name LIKE '%' || @p1 || '%'", belongContact, name ?? "");
        }

        /// <summary>群名或成员名（汉字、简拼、全拼）匹配 py 的群会话 id，逗号分隔</summary>
        public static string GetConversationsByPY(long belongContact, string py)
        {
            // ChatContacts can hold several rows per conversation, hence DISTINCT. Chinese group
            // and member names match anywhere in the text, while initials and full pinyin must
            // start with py; for example "zh" matches a ChatPyFullName beginning with zh but not
            // one only containing it.
            return Db.Csv("SELECT DISTINCT ConversationId FROM ChatContacts WHERE BelongContact=@p0 AND Type IN ('1','2') AND ("
                + "ChineseGroupName LIKE '%' || @p1 || '%' OR ChatPyFirstName LIKE @p1 || '%' OR ChatPyFullName LIKE @p1 || '%'"
                + " OR ChineseName LIKE '%' || @p1 || '%' OR NamePyFirst LIKE @p1 || '%' OR NamePyFull LIKE @p1 || '%')", belongContact, py ?? "");
        }

        /// <summary>写会话在列表里的一行（替换原有的一行）；chat 没给的名称、成员等取自会话表</summary>
        public static void AddChatRe(MsgRecord record, MsgChat chat, long belongContact, string belongName, string disturb)
        {
            // Each value chat leaves out falls back to the stored MsgChat row: a null Name or
            // Members, or a zero NameType or ManagerId, takes the stored value, and IsStaticGroup
            // is true if either side says so. IsTop comes only from chat. With no MsgChat row the
            // fallback is a default MsgChat, so a null chat.Name stays null.
            MsgChat stored = GetChat(belongContact, record.ConversationId) ?? new MsgChat();
            PutChatRe(belongContact, belongName, record.ConversationId, chat.Name ?? stored.Name, chat.Members ?? stored.Members,
                chat.NameType != 0 ? chat.NameType : stored.NameType, chat.ManagerId != 0 ? chat.ManagerId : stored.ManagerId,
                chat.IsStaticGroup || stored.IsStaticGroup, chat.IsTop, disturb, record.Type, record.Text, record.SpeakerId, record.OccureTime, record.msgid, record.model);
        }

        /// <summary>按 ConModel 写会话在列表里的一行（替换原有的一行）</summary>
        public static void AddChatReS(ConModel model, long belongContact, string belongName, string disturb)
        {
            DateTime time;
            // OccureTime arrives as text; if it does not parse under the invariant culture, the
            // row is stamped with the current local time.
            if (!DateTime.TryParse(model.OccureTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) time = DateTime.Now;
            // Accepts "1" or "true" in any letter case; anything else, including null, is false.
            bool isStatic = model.IsStaticGroup == "1" || "true".Equals(model.IsStaticGroup, StringComparison.OrdinalIgnoreCase);
            // Members are taken from model.ContactId, and msgid is written as null on this path.
            PutChatRe(belongContact, belongName, model.ConversationId, model.Name, model.ContactId, model.NameType, model.ManagerId,
                isStatic, model.IsTop, disturb, model.Type, model.Content, model.SpeakerId, time, null, model.model);
        }

        /// <summary>
        /// Replaces the conversation's list row by delete-then-insert in one Db.Tran block, so this
        /// path leaves at most one ChatRe row per account and conversation. IsDeleteCon is always
        /// written as 0, so storing a new last message reopens a closed conversation.
        /// </summary>
        private static void PutChatRe(long belongContact, string belongName, string conversationId, string name, string members, int nameType, long managerId,
            bool isStatic, int isTop, string disturb, string type, string text, string speakerId, DateTime time, string msgid, int model)
        {
            Db.Tran(c =>
            {
                Db.Run(c, "DELETE FROM ChatRe WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
                Db.Run(c, "INSERT INTO ChatRe (BelongContact, ConversationId, BelongName, Name, Members, NameType, ManagerId, IsStaticGroup, IsTop, Disturb, IsDeleteCon, Type, Text, SpeakerId, OccureTime, msgid, model)"
                    + " VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,0,@p10,@p11,@p12,@p13,@p14,@p15)",
                    belongContact, conversationId, belongName, name, members, nameType, managerId, isStatic, isTop, disturb, type, text, speakerId, time, msgid, model);
            });
        }

        /// <summary>讨论组通知后更新列表行（没有行时新建）</summary>
        public static void UpdateChatRe(MsgRecord record, int nameType, string name, string text, long belongContact, string members)
        {
            // Updates the existing list row in place and reopens it. Db.Exec returns the number of
            // changed rows, which the next check uses.
            int n = Db.Exec("UPDATE ChatRe SET Name=@p2, NameType=@p3, Members=@p4, Type=@p5, Text=@p6, SpeakerId=@p7, OccureTime=@p8, msgid=@p9, model=@p10, IsDeleteCon=0 WHERE BelongContact=@p0 AND ConversationId=@p1",
                belongContact, record.ConversationId, name, nameType, members, record.Type, text, record.SpeakerId, record.OccureTime, record.msgid, record.model);
            // No list row yet, so one is built. ManagerId, IsStaticGroup and IsTop come from
            // MsgChat, as zero or false when there is no row. Do-not-disturb comes from
            // LoginDAL.GetDisturbStatus, and BelongName stays null.
            if (n == 0)
            {
                MsgChat stored = GetChat(belongContact, record.ConversationId) ?? new MsgChat();
                PutChatRe(belongContact, null, record.ConversationId, name, members, nameType, stored.ManagerId, stored.IsStaticGroup, stored.IsTop,
                    LoginDAL.GetDisturbStatus(belongContact, record.ConversationId), record.Type, text, record.SpeakerId, record.OccureTime, record.msgid, record.model);
            }
        }

        public static void UpdateChatReS(string groupId, long belongContact, string name, string members)
        {
            Db.Exec("UPDATE ChatRe SET Name=@p2, Members=@p3 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, groupId, name, members);
        }

        public static void DeleteMsgChatReByConversationId(string conversationId, long belongContact)
        {
            Db.Exec("DELETE" + Re + "ConversationId=@p1", belongContact, conversationId);
        }

        public static void DeleteChatRe(List<StaticGroupFullMsg> list, long belongContact)
        {
            DeleteWhereIn("ChatRe", list, belongContact);
        }

        // table 只取 "MsgChat" / "ChatRe"
        private static void DeleteWhereIn(string table, List<StaticGroupFullMsg> list, long belongContact)
        {
            // The table name becomes part of the SQL text while each id is bound as @p1; every id
            // is deleted by its own statement within one Db.Tran block.
            Db.Tran(c =>
            {
                foreach (StaticGroupFullMsg m in list)
                {
                    Db.Run(c, "DELETE FROM " + table + " WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, m.ConversationId);
                }
            });
        }

        public static void UpdateIsDeleteConRe(long belongContact, string conversationId)
        {
            Db.Exec("UPDATE ChatRe SET IsDeleteCon=0 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }

        /// <summary>清空列表里的最后一条消息（删记录后）</summary>
        public static void UpdateChatReContent(string conversationId, long belongContact)
        {
            // Empties the preview fields but leaves OccureTime, so the row keeps its place in the
            // time-ordered list.
            Db.Exec("UPDATE ChatRe SET Text='', Type='', SpeakerId='', msgid='' WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }

        /// <summary>删除/撤回后，列表行换成之前一条消息</summary>
        public static void UpdateChatReBeforeMsg(string conversationId, long belongContact, string speakerId, string text, string type)
        {
            // Leaves OccureTime unchanged; the overload below also moves the row to the earlier
            // message's time.
            Db.Exec("UPDATE ChatRe SET SpeakerId=@p2, Text=@p3, Type=@p4 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, speakerId, text, type);
        }

        public static void UpdateChatReBeforeMsg(string conversationId, long belongContact, string speakerId, string text, string type, DateTime occureTime)
        {
            Db.Exec("UPDATE ChatRe SET SpeakerId=@p2, Text=@p3, Type=@p4, OccureTime=@p5 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, speakerId, text, type, occureTime);
        }

        /// <summary>离线撤回：列表行的最后消息换成撤回提示后的最新一条</summary>
        public static void UpdateChatReBeforeMsg(List<MsgBackOffline> backs, long belongContact)
        {
            Db.Tran(c =>
            {
                foreach (MsgBackOffline b in backs)
                {
                    // Type '4' marks the preview as a recall notice, the same type
                    // UpdateRecordbyMsgId writes into MsgRecord; senderId is stored as text.
                    Db.Run(c, "UPDATE ChatRe SET SpeakerId=@p2, Text=@p3, Type='4' WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, b.conversationId, b.senderId.ToString(), b.Text);
                }
            });
        }

        /// <summary>置顶（0/1），列表行和会话都记</summary>
        public static void UpdateChatReTop(string conversationId, long belongContact, string isTop)
        {
            // The pin goes to ChatRe, to MsgChat and, through LoginDAL.SetConversation, to the
            // conversation settings, as three separate writes outside a Db.Tran block.
            Db.Exec("UPDATE ChatRe SET IsTop=@p2 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, isTop);
            Db.Exec("UPDATE MsgChat SET IsTop=@p2 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId, isTop);
            LoginDAL.SetConversation("IsTop", isTop, belongContact, conversationId);
        }

        /// <summary>启动时：已关闭的会话取消置顶</summary>
        public static void UpdateChatReTop(long belongContact)
        {
            // Only ChatRe rows that are both pinned and closed (IsDeleteCon 1) change; MsgChat
            // keeps its IsTop.
            Db.Exec("UPDATE ChatRe SET IsTop=0 WHERE BelongContact=@p0 AND IsTop=1 AND IsDeleteCon=1", belongContact);
        }

        /// <summary>服务器同步的全部置顶：表里的置顶，其余取消</summary>
        public static void UpdateChatReTop(List<conversationTopList> list, long belongContact)
        {
            Db.Tran(c =>
            {
                // Clears every pin in all three tables first, so the server list becomes the
                // complete set; an empty list leaves nothing pinned.
                Db.Run(c, "UPDATE ChatRe SET IsTop=0 WHERE BelongContact=@p0", belongContact);
                Db.Run(c, "UPDATE MsgChat SET IsTop=0 WHERE BelongContact=@p0", belongContact);
                Db.Run(c, "UPDATE ConversationSet SET IsTop=0 WHERE BelongContact=@p0", belongContact);
                foreach (conversationTopList t in list)
                {
                    Db.Run(c, "UPDATE ChatRe SET IsTop=1 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, t.conversationId);
                    Db.Run(c, "UPDATE MsgChat SET IsTop=1 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, t.conversationId);
                    // ConversationSet is upserted: when the update changes no row, a row is
                    // inserted. A pin for a conversation with no MsgChat row therefore survives,
                    // and SyncedTop applies it when that conversation is created.
                    if (Db.Run(c, "UPDATE ConversationSet SET IsTop=1 WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, t.conversationId) == 0)
                    {
                        Db.Run(c, "INSERT INTO ConversationSet (BelongContact, ConversationId, IsTop) VALUES (@p0, @p1, 1)", belongContact, t.conversationId);
                    }
                }
            });
        }

        /// <summary>服务器同步的全部免打扰：表里的开，其余关</summary>
        public static void UpdateChatReDis(List<conversationTopList> list, long belongContact)
        {
            Db.Tran(c =>
            {
                // Same reset-then-set pattern as the pin sync, with Disturb stored as the text '0'
                // or '1' and MsgChat not written.
                Db.Run(c, "UPDATE ChatRe SET Disturb='0' WHERE BelongContact=@p0", belongContact);
                Db.Run(c, "UPDATE ConversationSet SET Disturb='0' WHERE BelongContact=@p0", belongContact);
                foreach (conversationTopList t in list)
                {
                    Db.Run(c, "UPDATE ChatRe SET Disturb='1' WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, t.conversationId);
                    // Update-or-insert as in the pin sync, so a setting for a conversation not yet
                    // in ConversationSet is kept.
                    if (Db.Run(c, "UPDATE ConversationSet SET Disturb='1' WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, t.conversationId) == 0)
                    {
                        Db.Run(c, "INSERT INTO ConversationSet (BelongContact, ConversationId, Disturb) VALUES (@p0, @p1, '1')", belongContact, t.conversationId);
                    }
                }
            });
        }

        /// <summary>置顶标志：列表行的，没有行时看会话的，都没有为 0</summary>
        public static int GetIsTop(long belongContact, string conversationId)
        {
            // COALESCE takes the ChatRe flag, then the MsgChat flag, then 0; for example, no
            // ChatRe row and MsgChat IsTop 1 gives 1. A null result is still mapped to 0 before
            // converting.
            object v = Db.Scalar("SELECT COALESCE((SELECT IsTop" + Re + "ConversationId=@p1), (SELECT IsTop" + Chat + "ConversationId=@p1), 0)", belongContact, conversationId);
            return v == null ? 0 : Convert.ToInt32(v);
        }

        public static string GetIsTopByConversationId(long belongContact, string conversationId)
        {
            return GetIsTop(belongContact, conversationId).ToString();
        }
        #endregion

        #region 已读状态、提醒
        public static bool IsHaveReadStatusId(string conversationId, long belongContact, string msgId, string sendId)
        {
            // A null msgId is compared as "", the same value MsgRecordsDAL.AddReadStatus stores
            // for a null msgId, so this check and that insert agree.
            return Db.Exists("SELECT 1 FROM ReadStatus WHERE BelongContact=@p0 AND conversationId=@p1 AND msgId=@p2 AND sendId=@p3", belongContact, conversationId, msgId ?? "", sendId);
        }

        /// <summary>存过的该消息的接收者 id（逗号分隔）；没有时为 ""</summary>
        public static string GetReadStatusId(long belongContact, string msgid, string conversationId)
        {
            // Skips rows whose recipientIds is NULL or empty and orders by newest reciveTime, so
            // the most recently stored non-empty list is returned.
            return Db.Text("SELECT recipientIds FROM ReadStatus WHERE BelongContact=@p0 AND msgId=@p1 AND conversationId=@p2 AND IFNULL(recipientIds,'')<>'' ORDER BY reciveTime DESC",
                belongContact, msgid, conversationId);
        }

        public static List<ReadStatusModel> GetReadStatus(long belongContact)
        {
            // Every read-status row for the account, oldest reciveTime first.
            return Db.Query<ReadStatusModel>("SELECT conversationId, msgId, sendId, recipientIds, isReaded, reciveTime FROM ReadStatus WHERE BelongContact=@p0 ORDER BY reciveTime", belongContact);
        }

        /// <summary>提醒设置（7 个逗号分隔的标志）；未设置时为 ""</summary>
        public static string GetReminder(long belongContact)
        {
            // Kept as the "Reminder" base setting through LoginDAL; UpdateReminder writes the same
            // key.
            return LoginDAL.GetBase("Reminder", belongContact);
        }

        public static void UpdateReminder(long belongContact, string reminder)
        {
            LoginDAL.SetBase("Reminder", reminder, belongContact);
        }
        #endregion
    }
}
