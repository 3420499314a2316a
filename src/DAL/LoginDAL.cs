/*
 * Keeps login-related local state: remembered accounts in RbUser, one APPBaseInfo row per user
 * with account data, sync versions and personal settings, and per-conversation switches in
 * ConversationSet. Accounts are found by BelongContact or Mobile, and list reads put the newest
 * LoginTime first. Single settings go through SetBase and SetConversation, which update first and
 * insert a row when nothing matched, so a setting can be saved before the full base row exists. A
 * LoginTime left at its default is replaced by the current time on every write.
 */
using System;
using System.Collections.Generic;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 记住的账号（RbUser）、每个用户的基础信息和设置（APPBaseInfo）、每个会话的免打扰/闪烁开关（ConversationSet）
    /// </summary>
    public static class LoginDAL
    {
        #region 记住的账号
        /// <summary>记住的账号，最近登录的在前</summary>
        public static List<LoginInfo> GetFirstByLoginTime()
        {
            // Newest LoginTime first, so [0] is the last account used.
            return Db.Query<LoginInfo>("SELECT * FROM RbUser ORDER BY LoginTime DESC");
        }

        /// <summary>记住的账号（与 GetFirstByLoginTime 同序，[0] 是同一行）</summary>
        public static List<LoginInfo> GetRememberUserByMobile()
        {
            return GetFirstByLoginTime();
        }

        public static bool IsExitsByMobile(long contactId)
        {
            return Db.Exists("SELECT 1 FROM RbUser WHERE BelongContact=@p0", contactId);
        }

        public static void AddRbUser(LoginInfo one, string entName, long entId, string userName, string entShortName)
        {
            // No existing row is checked here; IsExitsByMobile tells whether UpdateRbUser applies
            // instead.
            Db.Exec("INSERT INTO RbUser (BelongContact, Mobile, PasswordMD5, RbStatus, IsAutoLogin, EntId, EntName, UserName, EntShortName, LoginTime) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                one.BelongContact, one.Mobile, one.PasswordMD5, one.RbStatus, one.IsAutoLogin, entId, entName, userName, entShortName, LoginTimeOf(one));
        }

        public static void UpdateRbUser(LoginInfo one, string entName, long entId, string userName, string entShortName)
        {
            Db.Exec("UPDATE RbUser SET Mobile=@p1, PasswordMD5=@p2, RbStatus=@p3, IsAutoLogin=@p4, EntId=@p5, EntName=@p6, UserName=@p7, EntShortName=@p8, LoginTime=@p9 WHERE BelongContact=@p0",
                one.BelongContact, one.Mobile, one.PasswordMD5, one.RbStatus, one.IsAutoLogin, entId, entName, userName, entShortName, LoginTimeOf(one));
        }

        private static DateTime LoginTimeOf(LoginInfo one)
        {
            // MinValue is the default of an unset DateTime, so such a record is stamped with now.
            return one.LoginTime == DateTime.MinValue ? DateTime.Now : one.LoginTime;
        }

        /// <summary>
        /// 改自动登录标志：按 BelongContact 或 Mobile 找账号；两者都没有（注销后新起的进程）时改全部记住的账号
        /// </summary>
        public static void UpdateRememberByMobile(LoginInfo info)
        {
            if (info.BelongContact == 0 && string.IsNullOrEmpty(info.Mobile))
            {
                // With no key, the WHERE is dropped and every remembered account gets the flag.
                Db.Exec("UPDATE RbUser SET IsAutoLogin=@p0", info.IsAutoLogin);
            }
            else
            {
                // Either key matching is enough, so an account that shares only the mobile is
                // changed too.
                Db.Exec("UPDATE RbUser SET IsAutoLogin=@p0 WHERE BelongContact=@p1 OR Mobile=@p2", info.IsAutoLogin, info.BelongContact, info.Mobile);
            }
        }

        public static void UpdateIsAutoLogin(string mobile)
        {
            Db.Exec("UPDATE RbUser SET IsAutoLogin='0' WHERE Mobile=@p0", mobile);
        }

        public static void UpdateLoginTime(string mobile)
        {
            // Both tables are stamped so their newest-first orderings stay in step; DateTime.Now
            // is read once per statement.
            Db.Exec("UPDATE RbUser SET LoginTime=@p0 WHERE Mobile=@p1", DateTime.Now, mobile);
            Db.Exec("UPDATE APPBaseInfo SET LoginTime=@p0 WHERE Mobile=@p1", DateTime.Now, mobile);
        }

        public static void UpdateLoginTime(long contactId)
        {
            Db.Exec("UPDATE RbUser SET LoginTime=@p0 WHERE BelongContact=@p1", DateTime.Now, contactId);
            Db.Exec("UPDATE APPBaseInfo SET LoginTime=@p0 WHERE BelongContact=@p1", DateTime.Now, contactId);
        }

        public static void DeleteRb(long contactId)
        {
            Db.Exec("DELETE FROM RbUser WHERE BelongContact=@p0", contactId);
        }
        #endregion

        #region 基础信息
        /// <summary>各用户的基础信息，最近登录的在前</summary>
        public static List<LoginInfo> GetFirstAPPBaseInfo()
        {
            return Db.Query<LoginInfo>("SELECT * FROM APPBaseInfo ORDER BY LoginTime DESC");
        }

        /// <summary>按联系人 id 取基础信息；还没有时返回只带 BelongContact 的空记录（不返回 null）</summary>
        public static LoginInfo GetBaseInfoByMobile(long belongContact)
        {
            List<LoginInfo> list = Db.Query<LoginInfo>("SELECT * FROM APPBaseInfo WHERE BelongContact=@p0", belongContact);
            // Never null: a user without a row gets a record holding only BelongContact, the rest
            // at defaults.
            return list.Count > 0 ? list[0] : new LoginInfo { BelongContact = belongContact };
        }

        public static bool IsExistBaseInfo(long contactId)
        {
            return Db.Exists("SELECT 1 FROM APPBaseInfo WHERE BelongContact=@p0", contactId);
        }

        public static void AddBaseInfo(LoginInfo one)
        {
            Db.Exec("INSERT INTO APPBaseInfo (BelongContact, Mobile, PasswordMD5, EntId, ProtocolVersion, ClientVersion, LoginTime, PersonGroupVer, PersonVer, DepartmentVersion, ContactVersion, DeptContactVersion, SyncFlag_Con, SyncFlag_Dept, SyncFlag_DeptCon, IsCloseAudio, IsCloseNoticeAudio, Reminder, peeling) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18)",
                one.BelongContact, one.Mobile, one.PasswordMD5, one.EntId, one.ProtocolVersion, one.ClientVersion, LoginTimeOf(one), one.PersonGroupVer, one.PersonVer,
                one.DepartmentVersion, one.ContactVersion, one.DeptContactVersion, one.SyncFlag_Con, one.SyncFlag_Dept, one.SyncFlag_DeptCon,
                one.IsCloseAudio, one.IsCloseNoticeAudio, one.Reminder, one.peeling);
        }

        /// <summary>登录时更新账号和版本信息（设置类的列不动）</summary>
        public static void UpdateBaseInfo(LoginInfo one)
        {
            // Sync flags, DeptContactVersion, sound, reminder, skin and other settings keep their
            // stored values.
            Db.Exec("UPDATE APPBaseInfo SET Mobile=@p1, PasswordMD5=@p2, EntId=@p3, ProtocolVersion=@p4, ClientVersion=@p5, LoginTime=@p6, PersonGroupVer=@p7, PersonVer=@p8, DepartmentVersion=@p9, ContactVersion=@p10 WHERE BelongContact=@p0",
                one.BelongContact, one.Mobile, one.PasswordMD5, one.EntId, one.ProtocolVersion, one.ClientVersion, LoginTimeOf(one), one.PersonGroupVer, one.PersonVer,
                one.DepartmentVersion, one.ContactVersion);
        }

        /// <summary>最近登录用户存的通讯录版本</summary>
        public static int GetVersion()
        {
            // Takes the row with the newest LoginTime whatever the user; no row gives 0.
            object v = Db.Scalar("SELECT ContactVersion FROM APPBaseInfo ORDER BY LoginTime DESC LIMIT 1");
            // The stored value is read as 64-bit and cut to its low 32 bits without an overflow
            // check. Example: 4294967301 becomes 5.
            return v == null ? 0 : unchecked((int)Convert.ToInt64(v));
        }

        /// <summary>isContact：true 写联系人同步标志，false 写部门同步标志</summary>
        public static void UpdateSyncFlag(int flag, long belongContact, bool isContact)
        {
            // Department versus contact is chosen by isContact alone; the department-contact flag
            // has its own method below.
            SetBase(isContact ? "SyncFlag_Con" : "SyncFlag_Dept", flag, belongContact);
        }

        public static void UpdateSyncFlagDeptCon(int flag, long belongContact)
        {
            SetBase("SyncFlag_DeptCon", flag, belongContact);
        }

        public static void UpdateContactDataVersion(ulong dataVersion, int flag, long belongContact)
        {
            // Version and flag are two separate writes; each may create the base row, so this
            // works for a user with no base info yet.
            SetBase("ContactVersion", dataVersion, belongContact);
            SetBase("SyncFlag_Con", flag, belongContact);
        }

        public static void UpdateDepartmentDataVersion(ulong dataVersion, int flag, long belongContact)
        {
            SetBase("DepartmentVersion", dataVersion, belongContact);
            SetBase("SyncFlag_Dept", flag, belongContact);
        }

        public static void UpdateDeptContactDataVersion(ulong dataVersion, int flag, long belongContact)
        {
            SetBase("DeptContactVersion", dataVersion, belongContact);
            SetBase("SyncFlag_DeptCon", flag, belongContact);
        }

        /// <summary>写基础信息的一列；该用户还没有行时先建一行（column 只取代码里的列名常量）</summary>
        internal static void SetBase(string column, object value, long belongContact)
        {
            // Zero changed rows means the user has no row yet, so one is inserted holding only
            // BelongContact and this column. Parameters keep the UPDATE order, which puts @p1
            // before @p0 in the INSERT values.
            if (Db.Exec("UPDATE APPBaseInfo SET " + column + "=@p0 WHERE BelongContact=@p1", value, belongContact) == 0)
            {
                Db.Exec("INSERT INTO APPBaseInfo (BelongContact, " + column + ") VALUES (@p1, @p0)", value, belongContact);
            }
        }

        internal static string GetBase(string column, long belongContact)
        {
            // The column name is spliced into the SQL text, so only fixed column names belong
            // here.
            return Db.Text("SELECT " + column + " FROM APPBaseInfo WHERE BelongContact=@p0", belongContact);
        }
        #endregion

        #region 个人设置
        /// <summary>接收文件的目录（未设置时为 ""）</summary>
        public static string GetFilePathById(long belongContact)
        {
            return GetBase("FilePath", belongContact);
        }

        /// <summary>保存接收文件的目录（设置页"保存路径"用）</summary>
        public static void UpdateFilePath(string path, long belongContact)
        {
            SetBase("FilePath", path, belongContact);
        }

        /// <summary>发送方式（changeSend 存的值）</summary>
        public static string GetChangeSendById(long belongContact)
        {
            return GetBase("ChangeSend", belongContact);
        }

        public static void UpdateAPPBaseChangeSend(long belongContact, string type)
        {
            SetBase("ChangeSend", type, belongContact);
        }

        /// <summary>皮肤 "R,G,B"</summary>
        public static void UpdatePeeling(string rgb, long belongContact)
        {
            SetBase("peeling", rgb, belongContact);
        }

        public static string searchPeeling(long belongContact)
        {
            return GetBase("peeling", belongContact);
        }

        /// <summary>截图时是否隐藏窗口的设置</summary>
        public static string searchCutImg(long belongContact)
        {
            return GetBase("CutImg", belongContact);
        }

        public static void UpdateCutImg(string cutImg, long belongContact)
        {
            SetBase("CutImg", cutImg, belongContact);
        }
        #endregion

        #region 每个会话的开关
        /// <summary>免打扰："1" 开，"0"（默认）关</summary>
        public static string GetDisturbStatus(long belongContact, string conversationId)
        {
            string s = Db.Text("SELECT Disturb FROM ConversationSet WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
            // An absent row or empty value reads as "0"; GetFlashStatus keeps "" for unset
            // instead.
            return s == "" ? "0" : s;
        }

        /// <summary>存免打扰开关，并同步到最近会话列表里该会话的行</summary>
        public static void UpdateAPPBaseDisturb(long belongContact, string type, string conversationId)
        {
            SetConversation("Disturb", type, belongContact, conversationId);
            // ChatRe keeps its own Disturb copy for the recent list; if it has no row for the
            // conversation, nothing changes there.
            Db.Exec("UPDATE ChatRe SET Disturb=@p0 WHERE BelongContact=@p1 AND ConversationId=@p2", type, belongContact, conversationId);
        }

        /// <summary>托盘闪烁开关：未设置时为 ""</summary>
        public static string GetFlashStatus(long belongContact, string conversationId)
        {
            return Db.Text("SELECT Flash FROM ConversationSet WHERE BelongContact=@p0 AND ConversationId=@p1", belongContact, conversationId);
        }

        public static void UpdateAPPBaseFlash(long belongContact, string type, string conversationId)
        {
            SetConversation("Flash", type, belongContact, conversationId);
        }

        internal static void SetConversation(string column, string value, long belongContact, string conversationId)
        {
            // Same update-then-insert pattern as SetBase, keyed also by conversation; a new row
            // holds only the ids and this one column.
            if (Db.Exec("UPDATE ConversationSet SET " + column + "=@p0 WHERE BelongContact=@p1 AND ConversationId=@p2", value, belongContact, conversationId) == 0)
            {
                Db.Exec("INSERT INTO ConversationSet (BelongContact, ConversationId, " + column + ") VALUES (@p1, @p2, @p0)", value, belongContact, conversationId);
            }
        }
        #endregion
    }
}
