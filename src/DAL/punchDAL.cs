/*
 * Keeps one user's clock-in reminder times and on/off switches as text in Punch, keyed by
 * BelongContact. Each update writes a single column and creates the user's row on the first write.
 */
using System.Collections.Generic;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 打卡提醒设置（表 Punch，每个用户一行）
    /// </summary>
    public static class punchDAL
    {
        /// <summary>读设置到调用方的模型（属性 oneStartTime、twoEndTime、TXBeginStatus、TXEndStatus）</summary>
        public static List<T> GetPunch<T>(long belongContact) where T : new()
        {
            // Query<T> fills T by column name, matching case-insensitively as a fallback; columns
            // with no member in T are ignored.
            return Db.Query<T>("SELECT oneStartTime, twoEndTime, TXBeginStatus, TXEndStatus FROM Punch WHERE BelongContact=@p0", belongContact);
        }

        /// <summary>上班提醒时间 "HH:mm"</summary>
        public static void updateStartTime(long belongContact, string time)
        {
            Set("oneStartTime", time, belongContact);
        }

        /// <summary>下班提醒时间 "HH:mm"</summary>
        public static void updateEndTime(long belongContact, string time)
        {
            Set("twoEndTime", time, belongContact);
        }

        /// <summary>上班提醒开关 "1" 开</summary>
        public static void updateTXBeginStatus(long belongContact, string status)
        {
            Set("TXBeginStatus", status, belongContact);
        }

        public static void updateTXEndStatus(long belongContact, string status)
        {
            Set("TXEndStatus", status, belongContact);
        }

        // column 只取上面的常量列名
        private static void Set(string column, string value, long belongContact)
        {
            // The update and insert are two separately locked calls, not one transaction. UPDATE
            // affects 0 rows when the user has no row, and the INSERT then creates the row with
            // only this column set. It reuses the same arguments, so @p0 is still the value and
            // @p1 still the user.
            if (Db.Exec("UPDATE Punch SET " + column + "=@p0 WHERE BelongContact=@p1", value, belongContact) == 0)
            {
                Db.Exec("INSERT INTO Punch (BelongContact, " + column + ") VALUES (@p1, @p0)", value, belongContact);
            }
        }
    }
}
