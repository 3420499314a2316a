/*
 * Keeps session state for the whole process in static members. TxlNetManager's login paths
 * overwrite the counts, token, contact id, enterprise id and mobile fields from a successful
 * reply. EntIdManager fills the enterprise names and user name. The next login request reads
 * ContactId and EntId back, so values from one login carry into the next. Nothing here is ever
 * reset, so every value lasts until a later call overwrites it.
 */
using System;

namespace VELLENO.Manager
{
    /// <summary>
    /// Only static members are declared, so any instance carries no data and every reader shares
    /// the same values.
    /// </summary>
    internal class TxlConstants
    {
        //系统加密因子
        public const ulong encryptFactor = 8896391982563141749UL;

        public static uint MsgServerToken;
        
        
        /// <summary>
        /// 企业常用部门个数
        /// </summary>
        public static UInt16 DepartmentCount { get; set; }
        /// <summary>
        /// 企业通讯录联系人个数
        /// </summary>
        public static UInt16 ContactCount { get; set; }
        /// <summary>
        /// 企业通讯录版本
        /// </summary>
        public static Int32 Version { get; set; }
        /// <summary>
        /// 联系人登录标识
        /// </summary>
        public static Int64 LoginToken { get; set; }
        /// <summary>
        /// 联系人ID标识
        /// </summary>
        public static Int64 ContactId { get; set; }
        /// <summary>
        /// ME系统的用户ID标识（分配企业网址及登录时获取）
        /// </summary>
        public static Int64 UserId { get; set; }
        /// <summary>
        /// 企业ID标识
        /// </summary>
        public static Int64 EntId { get; set; }
        /// <summary>
        /// 企业登录的手机号
        /// </summary>
        public static String Mobile { get; set; }

        /// <summary>
        /// 企业登录的MD5密码
        /// </summary>
        public static String MD5PassWord { get; set; }
        /// <summary>
        /// 消息服务器/路由服务器的IP(分配企业网址及登录时获取)
        /// </summary>
        public static String MsgServerIP { get; set; }
        /// <summary>
        /// 消息服务器/路由服务器的PORT(分配企业网址及登录时获取)
        /// </summary>
        public static String MsgServerPort { get; set; }

        /// <summary>
        /// The backup endpoint is stored as strings, like MsgServerPort, so whoever uses it must
        /// parse the port.
        /// </summary>
        public static String StandbyIp1 { get; set; }

        public static String StandbyPort1 { get; set; }
        /// <summary>
        /// http服务器IP地址
        /// </summary>
        public static String httpurl { get; set; }
        /// <summary>
        /// 文件服务器的IP(分配企业网址及登录时获取)
        /// </summary>
        public static String FileServerIP { get; set; }
        /// <summary>
        /// 文件服务器的PORT(分配企业网址及登录时获取)
        /// </summary>
        public static String FileServerPort { get; set; }
        /// <summary>
        /// WAP服务器的IP(分配企业网址及登录时获取)
        /// </summary>
        public static String WapServerIP { get; set; }
        /// <summary>
        /// WAP服务器的PORT(分配企业网址及登录时获取)
        /// </summary>
        public static String WapServerPort { get; set; }
        /// <summary>
        /// 企业代码(分配企业网址及登录时获取)
        /// </summary>
        public static string EntCode { get; set; }
        /// <summary>
        /// 企业名称(分配企业网址及登录时获取)
        /// </summary>
        public static string EntName { get; set; }
        /// <summary>
        /// EntIdManager sets this when the server returns exactly one enterprise. If that entry's
        /// short name is empty, the full enterprise name is used instead.
        /// </summary>
        public static string EntShortName { get; set; }
        /// <summary>
        /// 个人在企业中的姓名(登录时获取)
        /// </summary>
        public static string UserName { get; set; }
        /// <summary>
        /// 企业中自定义的关于联系人的属性(登录时获取)
        /// </summary>
        public static string EntContactCustomAttr { get; set; }
        /// <summary>
        /// 企业LOGO长度
        /// </summary>
        public static Int32 LogoLength { get; set; }
        /// <summary>
        /// 企业LOGO字节流
        /// </summary>
        public static byte[] EntLogo { get; set; }

        public static string localXmlFile { get; set; }

        public static string updateUrl { get; set; }
    }

}
