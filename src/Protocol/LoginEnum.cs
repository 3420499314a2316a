/*
 * Holds the result codes and request field values for login and enterprise queries.
 * EnumHelper.GetDescription turns each LoginEnum member into the user-facing text in its
 * [Description].
 */
using System.ComponentModel;

namespace IPIProtocol
{
    /// <summary>
    /// 登录/企业查询的结果码（消息头status，服务端取0-255；负数为客户端本地结果）。
    /// 成功：0 FIRST_LOGIN、1 SUCCESS、3 CHANGE_INFO_REQ（310只认1、3）。
    /// 服务端错误：2 密码错误、4 用户不存在、5 企业不存在、6 验证码错误、7 账号停用、9 服务器错误；
    /// 二维码：107 无效、108 过期。本地：-1 无连接、-2 无响应。
    /// </summary>
    public enum LoginEnum
    {
        /// <summary>
        /// MessageHeader.Read gives a status of 0-255 only, so this value and NO_RESPONSE come from
        /// client code and are never parsed from a frame.
        /// </summary>
        [Description("无法连接服务器，请检查网络设置！")]
        NULL = -1,
        [Description("服务器无响应，请稍后重试！")]
        NO_RESPONSE = -2,
        [Description("首次登录")]
        FIRST_LOGIN = 0,
        [Description("登录成功")]
        SUCCESS = 1,
        [Description("密码错误，请重新输入！")]
        PASSWORD_ERROR = 2,
        [Description("登录成功，请完善个人信息")]
        CHANGE_INFO_REQ = 3,
        [Description("用户不存在！")]
        USER_NOT_EXIST = 4,
        [Description("企业不存在！")]
        ENT_NOT_EXIST = 5,
        [Description("验证码错误或已失效！")]
        CODE_ERROR = 6,
        [Description("账号已停用，请联系管理员！")]
        USER_DISABLED = 7,
        [Description("服务器内部错误，请稍后重试！")]
        SERVER_ERROR = 9,
        /// <summary>
        /// A value with no member, such as 8 or 100, gets 未知错误(n) from EnumHelper instead of a
        /// Description.
        /// </summary>
        [Description("无效的二维码,请点击重新获取！")]
        TWOCODE_INVALID = 107,
        [Description("二维码过期,请点击重新获取！")]
        TWOCODE_EXPIRED = 108,
    }

    /// <summary>在线状态（登录请求的status）</summary>
    public enum Status
    {
        OFFLINE = 0,
        ONLINE = 1,
    }

    /// <summary>客户端类型（登录请求的client）</summary>
    public enum LoginClientType
    {
        CLIENT_MOBILE = 1,
        CLIENT_PC = 2,
    }

    /// <summary>登录协议版本（登录请求的ver）</summary>
    public enum LoginVersion
    {
        LOGIN_VER_BASE = 1,
        LOGIN_VER_NEWADD_UPDATE_PERSONINFO = 2,
    }
}
