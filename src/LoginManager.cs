/*
 * Builds the request objects for three login flows: password, verification code and QR code. The
 * two credential methods hash the secret with MD5 and hex-encode it through NetBits. They then add
 * the shared encrypt factor and an OS-based device string, and look up stored base info for
 * BelongContact through LoginDAL to fill in the version fields. The QR method never reads the
 * store and always sends zero versions. No state is kept between calls, and every call returns a
 * new request.
 */
using System;
using System.Text;
using System.Web;


using VELLENO.Model;
using VELLENO.DAL;
using IPIProtocol;
using IPIUtility;

namespace VELLENO
{
    public class LoginManager
    {
        /// <summary>
        /// 获取登录的数据
        /// </summary>
        public LoginReq GetLoginInfo(string mobile, string password, long BelongContact)
        {
            LoginReq loginReq = new LoginReq();
            loginReq.mobile = mobile;
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Encoding.Default follows the platform's default encoding, so the hashed bytes of a
            // non-ASCII password can differ between machines.
            byte[] res = md5.ComputeHash(Encoding.Default.GetBytes(password));
            loginReq.password = NetBits.byteToHexpwd(res);
            loginReq.encryptFactor = Global.Encrypt_Factor; //加密因子
            loginReq.mobileModel = "PC:" + System.Environment.OSVersion.Version;
            loginReq.client = (byte)LoginClientType.CLIENT_MOBILE;

            // With no stored base info for this contact, every version counter is zero. ver takes
            // the add/update-person-info login version, so the request starts from an empty local
            // state.
            if (!LoginDAL.IsExistBaseInfo(BelongContact))
            {
                loginReq.status = (int)Status.OFFLINE;
                loginReq.entVer = 0;
                loginReq.entDeptVer = 0;
                loginReq.personGroupVer = 0;
                loginReq.personVer = 0;
                loginReq.ver = (byte)LoginVersion.LOGIN_VER_NEWADD_UPDATE_PERSONINFO;

            }
            else
            {
                // Stored info exists, so its protocol version, client version and data versions
                // are copied in. The request then reflects the last saved state.
                LoginInfo loginInfo = LoginDAL.GetBaseInfoByMobile(BelongContact);
                if (null != loginInfo)
                {
                    loginReq.status = (int)Status.OFFLINE;
                    loginReq.ver = loginInfo.ProtocolVersion;
                    loginReq.clientVersion = loginInfo.ClientVersion;
                    loginReq.personGroupVer = Convert.ToInt64(loginInfo.PersonGroupVer);
                    loginReq.personVer = Convert.ToInt64(loginInfo.PersonVer);
                    loginReq.entDeptVer = Convert.ToInt64(loginInfo.DepartmentVersion);
                    loginReq.entVer = Convert.ToInt64(loginInfo.ContactVersion);
                }
                else
                {
                    loginReq.status = (int)Status.OFFLINE;
                }
            }

            return loginReq;
        }

        /// <summary>
        /// 获取验证码登录的数据
        /// </summary>
        public LoginReq GetCodeLoginInfo(string mobile, string password, long BelongContact)
        {
            LoginReq loginReq = new LoginReq();
            loginReq.mobile = mobile;
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Unlike password login, the code is lower-cased before hashing, so "AbC1" and "abc1"
            // give the same hash.
            byte[] res = md5.ComputeHash(Encoding.Default.GetBytes(password.ToLower()));
            loginReq.password = NetBits.byteToHexpwd(res);
            loginReq.encryptFactor = Global.Encrypt_Factor; //加密因子
            loginReq.mobileModel = "PC:" + System.Environment.OSVersion.Version;
            loginReq.client = (byte)LoginClientType.CLIENT_MOBILE;

            if (!LoginDAL.IsExistBaseInfo(BelongContact))
            {
                loginReq.status = (int)Status.OFFLINE;
                loginReq.entVer = 0;
                loginReq.entDeptVer = 0;
                loginReq.personGroupVer = 0;
                loginReq.personVer = 0;
                loginReq.ver = (byte)LoginVersion.LOGIN_VER_NEWADD_UPDATE_PERSONINFO;

            }
            else
            {
                LoginInfo loginInfo = LoginDAL.GetBaseInfoByMobile(BelongContact);
                if (null != loginInfo)
                {
                    loginReq.status = (int)Status.OFFLINE;
                    // Unlike GetLoginInfo, clientVersion is not copied here, so it keeps the
                    // LoginReq default.
                    loginReq.ver = loginInfo.ProtocolVersion;
                    loginReq.personGroupVer = Convert.ToInt64(loginInfo.PersonGroupVer);
                    loginReq.personVer = Convert.ToInt64(loginInfo.PersonVer);
                    loginReq.entDeptVer = Convert.ToInt64(loginInfo.DepartmentVersion);
                    loginReq.entVer = Convert.ToInt64(loginInfo.ContactVersion);
                }
                else
                {
                    loginReq.status = (int)Status.OFFLINE;
                }
            }

            return loginReq;
        }

        /// <summary>
        /// 获取二维码登录的数据
        /// </summary>
        public IPIProtocol.txl.LoginTwoCodeReq GetTwoCodeLoginInfo(string data)
        {
            // No mobile or password is set. The QR data string is the only credential, and the
            // versions are always zero whatever is stored locally.
            IPIProtocol.txl.LoginTwoCodeReq loginReq = new IPIProtocol.txl.LoginTwoCodeReq();

            loginReq.encryptFactor = Global.Encrypt_Factor; //加密因子
            loginReq.mobileModel = "PC:" + System.Environment.OSVersion.Version;
            loginReq.client = (byte)LoginClientType.CLIENT_MOBILE;

            loginReq.status = (int)Status.OFFLINE;
            loginReq.entVer = 0;
            loginReq.entDeptVer = 0;
            loginReq.personGroupVer = 0;
            loginReq.personVer = 0;
            loginReq.ver = (byte)LoginVersion.LOGIN_VER_NEWADD_UPDATE_PERSONINFO;

            loginReq.qrCode = data;

            return loginReq;
        }
    }
}
