/*
 * Body classes for TXL commands. MessageMapping pairs each class with its request id or response
 * id; MessageInfo.writeObject encodes request objects and MessageMapping.Decode fills response
 * objects. The numbers in the summaries are full command ids, so 32881 is 113 | 0x8000.
 */
using System.Collections.Generic;
using IPIProtocol.txl;

/*
 * TXL消息体（IPIProtocol）。字段按声明顺序编码，见BodyCodec。
 */
namespace IPIProtocol
{
    /// <summary>113 登录请求（密码/验证码登录），用固定因子加密；encryptFactor告知服务端本次会话的因子</summary>
    public class LoginReq
    {
        public string mobile;
        /// <summary>十六进制MD5</summary>
        public string password;
        public long entId;
        /// <summary>"0" 密码登录，"1" 验证码登录</summary>
        public string type;
        public long encryptFactor;
        public string mobileModel;
        /// <summary>
        /// client, status and ver take the numeric values of LoginClientType, Status and
        /// LoginVersion; for example, client is 2 for CLIENT_PC.
        /// </summary>
        public byte client;
        public int status;
        public long entVer;
        public long entDeptVer;
        public long personGroupVer;
        public long personVer;
        public byte ver;
        public short clientVersion;
    }

    /// <summary>32881 登录响应</summary>
    public class LoginRsp
    {
        /// <summary>
        /// These are unsigned 16-bit counts, so each can be at most 65535.
        /// </summary>
        public ushort EntDeptCount;
        public ushort EntCount;
        public long Token;
        public long ContactId;
        public long EntId_i;
        /// <summary>十六进制MD5密码（验证码登录后用于自动重登）</summary>
        public string PassWord;
    }

    /// <summary>111 取服务器地址 / 600 取OA单点登录token</summary>
    public class TXLGetTokenReq
    {
        /// <summary>
        /// One request class serves both 111 and 600; only the registered response class differs
        /// (TXLGetTokenRsp or GetURLTokenRsp).
        /// </summary>
        public string mobile;
        public long entId;
    }

    /// <summary>32879 服务器地址列表</summary>
    public class TXLGetTokenRsp
    {
        public List<Urls> urls;
    }

    /// <summary>服务器地址，key：OAWEBServer / msgServer / fileServer / wapServer</summary>
    public class Urls
    {
        /// <summary>
        /// key names one of the server kinds listed in the class summary; ip and port are strings,
        /// not numbers.
        /// </summary>
        public string key;
        public string ip;
        public string port;
        public string httpurl;
    }

    /// <summary>33368 OA单点登录token</summary>
    public class GetURLTokenRsp
    {
        public string token;
    }

    /// <summary>107 企业信息请求（空消息体）</summary>
    public class EntInfoReq
    {
    }

    /// <summary>32875 企业信息</summary>
    public class EntInfoRsp
    {
        public string EntCode;
        public string EntName;
        public string EntContactCustomAttr;
        public int LogoLength;
        public byte[] EntLogo;
    }

    /// <summary>305 检查更新</summary>
    public class CheckUpdateReq
    {
        /// <summary>1 APK，2 PC，3 MAC</summary>
        public ushort clientType;
        public ushort clientVersion;
        /// <summary>1 WinXP，0 其他</summary>
        public ushort computerOperating;
    }

    /// <summary>33073 更新信息；头status 3 强制更新，4 静默更新</summary>
    public class CheckUpdateRsp
    {
        public string Url;
        public string Desc;
    }

    /// <summary>32980 部门增量</summary>
    public class DepartmentAddRsp
    {
        public List<DeptBase> DeptList;
        public long[] DeletedDeptId;
        public ulong DataVersion;
    }

    /// <summary>32987 联系人增量</summary>
    public class ContactAddRsp
    {
        public List<DeleteContactInfo> LstDeleteContact;
        public List<UpdateContactInfo> LstUpdateContact;
        public ulong DataVersion;
    }

    /// <summary>32979 部门全量</summary>
    public class GroupDeptALLRsp
    {
        /// <summary>
        /// The full and incremental department replies share DeptBase, so DeptList is filled the
        /// same way in both.
        /// </summary>
        public List<DeptBase> DeptList;
        public ulong DataVersion;
    }
}
