/*
 * Plain data row with two uses, separated by BelongContact. Its fields fall into groups:
 * credentials and login options, enterprise identity, per-table sync flags, protocol and client
 * versions, the version counter of each synced data set, and user preferences. The flags and
 * preferences are stored as strings or ints, not bools. Reminder and peeling are comma-separated
 * text that readers must split. System is imported only for LoginTime.
 */
using System;

namespace VELLENO.Model
{
    /// <summary>
    /// 登录信息：既是“记住的用户”表的一行，也是每个用户的“APP基础信息”表的一行（按 BelongContact 区分）
    /// </summary>
    public class LoginInfo
    {
        /// <summary>所属联系人（登录用户）id</summary>
        public long BelongContact { get; set; }
        public string Mobile { get; set; }
        /// <summary>密码 MD5（十六进制）</summary>
        public string PasswordMD5 { get; set; }
        /// <summary>记住密码 "1"/"0"</summary>
        public string RbStatus { get; set; }
        /// <summary>自动登录 "1"/"0"</summary>
        public string IsAutoLogin { get; set; }
        public long EntId { get; set; }
        public string EntName { get; set; }
        public string UserName { get; set; }
        public string EntShortName { get; set; }
        /// <summary>同步标志：1 = 开始同步未完成，2 = 已完成</summary>
        public int SyncFlag_Con { get; set; }
        public int SyncFlag_Dept { get; set; }
        public int SyncFlag_DeptCon { get; set; }
        public byte ProtocolVersion { get; set; }
        public short ClientVersion { get; set; }
        public DateTime LoginTime { get; set; }
        public ulong PersonGroupVer { get; set; }
        public ulong PersonVer { get; set; }
        public ulong DepartmentVersion { get; set; }
        public ulong ContactVersion { get; set; }
        /// <summary>部门-联系人关系版本</summary>
        public ulong DeptContactVersion { get; set; }
        /// <summary>消息提示音 "1" 开启 "0" 关闭</summary>
        public string IsCloseAudio { get; set; }
        /// <summary>
        /// Kept as text like IsCloseAudio, not as a bool.
        /// </summary>
        public string IsCloseNoticeAudio { get; set; }
        /// <summary>提醒设置，7 个逗号分隔的标志</summary>
        public string Reminder { get; set; }
        /// <summary>皮肤 "R,G,B"</summary>
        public string peeling { get; set; }
    }
}
