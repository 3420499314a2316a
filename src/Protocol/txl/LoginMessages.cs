/*
 * Declares the message classes for QR-code login, fetching the QR code, requesting an SMS code,
 * looking up the enterprises tied to a mobile number, and sending feedback. They hold public
 * fields only, with no defaults, validation or encoding of their own.
 */
using System.Collections.Generic;

namespace IPIProtocol.txl
{
    /// <summary>115 二维码登录（手机确认后服务端才响应）</summary>
    public class LoginTwoCodeReq
    {
        public string qrCode;
        public long encryptFactor;
        public string mobileModel;
        public byte client;
        public int status;
        public long entVer;
        public long entDeptVer;
        public long personGroupVer;
        public long personVer;
        public byte ver;
        public short clientVersion;
    }

    /// <summary>32883 二维码登录响应；status 107 二维码无效，108 过期</summary>
    public class LoginTwoCodeRsp
    {
        /// <summary>
        /// These counts are unsigned 16-bit, so each ranges from 0 to 65535.
        /// </summary>
        public ushort EntDeptCount;
        public ushort EntCount;
        /// <summary>
        /// Token and ContactId are 64-bit, so narrowing them to int would lose values.
        /// </summary>
        public long Token;
        public long ContactId;
        public long EntId_i;
        public string Mobile;
        public string PassWord;
    }

    /// <summary>307 取二维码（空消息体）</summary>
    public class TwoCodeSyncReq
    {
    }

    /// <summary>33075 二维码内容</summary>
    public class TwoCodeSyncRsp
    {
        public string qrCode;
    }

    /// <summary>303 获取短信验证码；响应33071只有status：0 已发送，55 生成失败，180 手机号有误，187 过频</summary>
    public class CodeSyncReq
    {
        public string mobile;
    }

    /// <summary>310 按手机号查所属企业</summary>
    public class GetDeptIdReq
    {
        public string mobile;
        public string password;
        /// <summary>"0" 密码，"1" 验证码</summary>
        public string type;
    }

    /// <summary>33078 所属企业列表（也以JSON交给选择企业页面）</summary>
    public class GetDeptIdRsp
    {
        /// <summary>
        /// Nothing here initializes this list, so it stays null until it is assigned.
        /// </summary>
        public List<EntInfo> entInfoList;
    }

    public class EntInfo
    {
        public long entId;
        public string entName;
        public string shortName;
        public string userName;
    }

    /// <summary>855 意见反馈</summary>
    public class FeedBackReq
    {
        public string suggestion;
        public string phoneType;
        public string phoneVersion;
    }
}
