/*
 * Stores chat messages in MsgRecord and per-message read receipts in ReadStatus, with
 * BelongContact as @p0 in every statement. Queries are built from the Where fragment plus one
 * condition and, where the newest record is wanted, the Newest ordering. Recalls, file sourceids,
 * read flags and group upgrades update rows found by msgid, sourceid or ConversationId. The In
 * helper expands a list of ids into numbered parameters following @p0. Sound switches are kept as
 * base settings through LoginDAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IPIProtocol.msg;
using Newtonsoft.Json;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 聊天记录（表 MsgRecord）和消息已读状态（表 ReadStatus）
    /// </summary>
    public static class MsgRecordsDAL
    {
        private const string Where = " FROM MsgRecord WHERE BelongContact=@p0 AND ";
        /// <summary>
        /// Id breaks ties between records with the same OccureTime, so the later-inserted one comes
        /// first.
        /// </summary>
        private const string Newest = " ORDER BY OccureTime DESC, Id DESC";

        #region 记录
        /// <summary>写一条记录，Id 取自增值（写回 record.Id）；IsRead 未给时自己发的为 "1"，别人的为 "0"</summary>
        public static void AddRecord(MsgRecord record, long belongContact)
        {
            // An IsRead supplied by the caller is kept; otherwise the account's own records are
            // read and all others unread, e.g. SpeakerId "1001" with belongContact 1001 gives "1".
            string isRead = record.IsRead ?? (record.SpeakerId == belongContact.ToString() ? "1" : "0");
            Db.Tran(c =>
            {
                Db.Run(c, "INSERT INTO MsgRecord (BelongContact, ConversationId, SpeakerId, Type, Content, OccureTime, Text, msgid, model, AudioIsRead, sourceid, IsRead) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11)",
                    belongContact, record.ConversationId, record.SpeakerId, record.Type, record.Content, record.OccureTime, record.Text, record.msgid, record.model, record.AudioIsRead, record.sourceid, isRead);
                // last_insert_rowid runs on the same connection c right after the insert, so it
                // yields this row's id, which is written back to record.Id.
                record.Id = Convert.ToInt64(Db.RunScalar(c, "SELECT last_insert_rowid()"));
            });
        }

        /// <summary>会话的全部记录，新的在前（历史消息、导出）</summary>
        public static List<MsgRecord> GetRecordsByConId(string conversationId, long belongContact)
        {
            return Db.Query<MsgRecord>("SELECT *" + Where + "ConversationId=@p1" + Newest, belongContact, conversationId);
        }

        /// <summary>会话里最新的一条记录（列表，没有记录时为空）</summary>
        public static List<MsgRecord> GetBeforeMsgByConId(string conversationId, long belongContact)
        {
            // Returns a list holding zero or one record rather than a single object.
            return Db.Query<MsgRecord>("SELECT *" + Where + "ConversationId=@p1" + Newest + " LIMIT 1", belongContact, conversationId);
        }

        /// <summary>搜索命中的那条消息前后各 10 条（不含内容 blob），按时间先后，JSON 数组</summary>
        public static string SearchAroundMsg(string conversationId, string msgid, long belongContact)
        {
            const string cols = "SELECT Id, ConversationId, SpeakerId, Type, OccureTime, Text, msgid, model, AudioIsRead, sourceid, IsRead";
            // Finds the hit's rowid Id; when there is no hit the result is "" rather than an empty
            // JSON array.
            object hit = Db.Scalar("SELECT Id" + Where + "ConversationId=@p1 AND msgid=@p2", belongContact, conversationId, msgid);
            if (hit == null) return "";
            // Context is chosen by Id, not OccureTime. Up to 10 rows below the hit are read newest
            // first and then reversed, and up to 11 rows from the hit upward are appended. For hit
            // Id 50 with ids 30..70 the result is 40..60 ascending, and Content is never read.
            List<MsgRecord> list = Db.Query<MsgRecord>(cols + Where + "ConversationId=@p1 AND Id<@p2 ORDER BY Id DESC LIMIT 10", belongContact, conversationId, hit);
            list.Reverse();
            list.AddRange(Db.Query<MsgRecord>(cols + Where + "ConversationId=@p1 AND Id>=@p2 ORDER BY Id LIMIT 11", belongContact, conversationId, hit));
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>图片记录（Type "2"），按时间先后</summary>
        public static List<MsgRecord> SelectPicFilePath(string conversationId, long belongContact)
        {
            return Db.Query<MsgRecord>("SELECT *" + Where + "ConversationId=@p1 AND Type='2' ORDER BY OccureTime, Id", belongContact, conversationId);
        }

        public static void DeleteRecordbyConid(List<StaticGroupFullMsg> list, long belongContact)
        {
            List<object> args = new List<object> { belongContact };
            // args starts with belongContact, so the first id becomes @p1; an empty list yields IN
            // (NULL), which deletes nothing.
            Db.Exec("DELETE" + Where + "ConversationId IN (" + In(args, list.Select(m => m.ConversationId)) + ")", args.ToArray());
        }

        public static void DeleteRecordbySourceid(long belongContact, string sourceid)
        {
            long id;
            // A sourceid that is not a number deletes nothing; otherwise it is compared as a long.
            if (long.TryParse(sourceid, out id))
            {
                Db.Exec("DELETE" + Where + "sourceid=@p1", belongContact, id);
            }
        }

        public static void DeleteRecordbymsgid(long belongContact, string[] msgids)
        {
            List<object> args = new List<object> { belongContact };
            Db.Exec("DELETE" + Where + "msgid IN (" + In(args, msgids) + ")", args.ToArray());
        }

        // 文本 id（会话 id、msgid）直接作参数，不去 "3_"、不转数字
        private static string In(List<object> args, IEnumerable<string> values)
        {
            List<string> names = new List<string>();
            // Skips null, empty and repeated values and names each kept value after its index in
            // args; for example, args [bc] with values "a","","a","b" become [bc,"a","b"] and
            // return "@p1,@p2".
            foreach (string v in values.Where(v => !string.IsNullOrEmpty(v)).Distinct())
            {
                args.Add(v);
                names.Add("@p" + (args.Count - 1));
            }
            // NULL keeps the IN list valid when no value remains.
            return names.Count == 0 ? "NULL" : string.Join(",", names);
        }

        /// <summary>文件记录（按文件 sourceid）</summary>
        public static List<MsgRecord> SelectFilePath(long sourceid, long belongContact)
        {
            return Db.Query<MsgRecord>("SELECT *" + Where + "sourceid=@p1" + Newest, belongContact, sourceid);
        }

        public static List<MsgRecord> SelectFileName(long sourceid, long belongContact)
        {
            return SelectFilePath(sourceid, belongContact);
        }

        /// <summary>文件记录（按 msgid，这里 msgid 是数字）</summary>
        public static List<MsgRecord> SelectFilePathForMsgid(long msgid, long belongContact)
        {
            // msgid is compared as text, so the number is turned into its string form first.
            return Db.Query<MsgRecord>("SELECT *" + Where + "msgid=@p1" + Newest, belongContact, msgid.ToString());
        }

        /// <summary>文件记录所在的会话 id</summary>
        public static string SelectConBySourceid(long belongContact, long sourceid)
        {
            // When several records share the sourceid, the newest one's conversation is returned.
            return Db.Text("SELECT ConversationId" + Where + "sourceid=@p1" + Newest, belongContact, sourceid);
        }

        public static string SelectConOnRecord(long belongContact, long sourceid)
        {
            return SelectConBySourceid(belongContact, sourceid);
        }

        public static void UpdateRecordContent(long sourceid, long belongContact, byte[] content)
        {
            // Every record with this sourceid gets the new content bytes.
            Db.Exec("UPDATE MsgRecord SET Content=@p1 WHERE BelongContact=@p0 AND sourceid=@p2", belongContact, content, sourceid);
        }

        /// <summary>给 msgid 这条记录填上文件 sourceid</summary>
        public static void UpdateRecord(long sourceid, long belongContact, string msgid)
        {
            Db.Exec("UPDATE MsgRecord SET sourceid=@p1 WHERE BelongContact=@p0 AND msgid=@p2", belongContact, sourceid, msgid);
        }

        public static List<MsgRecord> SelectRecallContent(string msgId, long belongContact)
        {
            return Db.Query<MsgRecord>("SELECT *" + Where + "msgid=@p1" + Newest, belongContact, msgId);
        }

        /// <summary>撤回：记录变成提示（Type "4"），换上提示文字和内容</summary>
        public static void UpdateRecordbyMsgId(string msgId, long belongContact, string text, byte[] content)
        {
            // Every record with this msgid becomes a Type '4' notice;
            // MsgChatDAL.UpdateChatReBeforeMsg changes the list preview separately.
            Db.Exec("UPDATE MsgRecord SET Text=@p1, Content=@p2, Type='4' WHERE BelongContact=@p0 AND msgid=@p3", belongContact, text, content, msgId);
        }

        /// <summary>讨论组升级成群：记录移到新群 id</summary>
        public static void UpdateGropOnTem(GropOnTem grop, long belongContact)
        {
            // Moves every message from the old discussion-group id to the new group id as text,
            // matching MsgChatDAL.UpdateGropOnTem for the conversation rows.
            Db.Exec("UPDATE MsgRecord SET ConversationId=@p1 WHERE BelongContact=@p0 AND ConversationId=@p2", belongContact, grop.groupId.ToString(), grop.tempGroupId);
        }
        #endregion

        #region 已读
        /// <summary>我这份 msgId 消息是否已读："1" / "0"</summary>
        public static string SearchIsRead(long belongContact, string msgId)
        {
            // Only an IsRead of exactly "1" on the newest matching record gives "1"; a missing
            // record or any other value gives "0".
            return Db.Text("SELECT IsRead" + Where + "msgid=@p1" + Newest, belongContact, msgId) == "1" ? "1" : "0";
        }

        public static void UpdateRecordIsRead(long belongContact, string msgid)
        {
            // Also marks voice playback as read, unlike UpdateIsReadStatus, which sets only IsRead
            // across a conversation.
            Db.Exec("UPDATE MsgRecord SET IsRead='1', AudioIsRead='1' WHERE BelongContact=@p0 AND msgid=@p1", belongContact, msgid);
        }

        /// <summary>整个会话标为已读</summary>
        public static void UpdateIsReadStatus(string conversationId, long belongContact)
        {
            Db.Exec("UPDATE MsgRecord SET IsRead='1' WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }

        public static void AddReadStatus(MsgReadedReq req, long belongContact)
        {
            // recipientIds is joined with commas, the form GetReadStatusId returns, and stays NULL
            // when absent. A null msgId is stored as "", so MsgChatDAL.IsHaveReadStatusId and
            // UpdateReadStatus can match it.
            Db.Exec("INSERT INTO ReadStatus (BelongContact, conversationId, msgId, sendId, recipientIds, isReaded, reciveTime) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                belongContact, req.conversationId, req.msgId ?? "", req.sendId, req.recipientIds == null ? null : string.Join(",", req.recipientIds), req.isReaded.ToString(), req.reciveTime);
        }

        public static void UpdateReadStatus(MsgReadedReq req, long belongContact)
        {
            // Matches the same four key columns as IsHaveReadStatusId; a missing row is not
            // created here.
            Db.Exec("UPDATE ReadStatus SET isReaded=@p4, reciveTime=@p5 WHERE BelongContact=@p0 AND conversationId=@p1 AND msgId=@p2 AND sendId=@p3",
                belongContact, req.conversationId, req.msgId ?? "", req.sendId, req.isReaded.ToString(), req.reciveTime);
        }
        #endregion

        #region 声音设置（存在用户基础信息里，Login 读作 IsCloseAudio / IsCloseNoticeAudio）
        public static void UpdateRecordIsAudio(long belongContact, string isClose)
        {
            // Stored as the "IsCloseAudio" base setting with isClose unchanged; the notice switch
            // below uses "IsCloseNoticeAudio".
            LoginDAL.SetBase("IsCloseAudio", isClose, belongContact);
        }

        public static void UpdateRecordIsNoticeAudio(long belongContact, string isClose)
        {
            LoginDAL.SetBase("IsCloseNoticeAudio", isClose, belongContact);
        }
        #endregion
    }
}
