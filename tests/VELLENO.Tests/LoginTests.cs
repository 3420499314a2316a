using System;
using System.Security.Cryptography;
using System.Text;
using IPIProtocol;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Model;
using Xunit;

namespace VELLENO.Tests
{
    public class LoginTests
    {
        private static string Md5Hex(string s)
        {
            byte[] d = MD5.Create().ComputeHash(Encoding.Default.GetBytes(s));
            return BitConverter.ToString(d).Replace("-", "").ToLower();
        }

        [Fact]
        public void PasswordLoginCarriesHashAndStoredVersions()
        {
            long me = 7001;
            LoginDAL.AddBaseInfo(new LoginInfo { BelongContact = me, Mobile = "13900000001", ProtocolVersion = 2, ContactVersion = 55, DepartmentVersion = 44, LoginTime = DateTime.Now });

            LoginReq first = new LoginManager().GetLoginInfo("13900000001", "abc", 7999);
            LoginReq again = new LoginManager().GetLoginInfo("13900000001", "abc", me);

            Assert.Equal(Md5Hex("abc"), first.password);
            Assert.Equal(0L, first.entVer);
            Assert.Equal((byte)LoginVersion.LOGIN_VER_NEWADD_UPDATE_PERSONINFO, first.ver);
            Assert.Equal(55L, again.entVer);
            Assert.Equal(44L, again.entDeptVer);
            Assert.Equal("PC:" + Environment.OSVersion.Version, again.mobileModel);
        }

        [Fact]
        public void LoginReplyIsHandedToTheWaitingRequestBySequence()
        {
            using (TxlServerFake server = new TxlServerFake(req =>
            {
                MessageHeader h = new MessageHeader((ushort)(req.Header.Command_Id | 0x8000)) { Sequence_Id = req.Header.Sequence_Id, status = (int)LoginEnum.SUCCESS };
                return new MessageInfo(h, new LoginRsp { ContactId = 4242, EntId_i = 9, Token = 77, EntCount = 4, EntDeptCount = 2 });
            }))
            {
                TxlConstants.EntId = 9;
                int ret = TxlNetManager.getInstance().login("127.0.0.1", server.Port, "13900000002", "pw");

                Assert.Equal(1, ret);
                Assert.Equal(4242L, TxlConstants.ContactId);
                Assert.Equal("13900000002", TxlConstants.Mobile);
                LoginReq sent = (LoginReq)server.Request.Mbody;
                Assert.Equal("0", sent.type);
                Assert.Equal(9L, sent.entId);
                Assert.Equal(Md5Hex("pw"), sent.password);
                TxlNetManager.getInstance().closeConnection();
            }
        }

        [Fact]
        public void WrongPasswordStatusComesBackWithItsText()
        {
            using (TxlServerFake server = new TxlServerFake(req =>
                new MessageInfo(new MessageHeader((ushort)(req.Header.Command_Id | 0x8000)) { Sequence_Id = req.Header.Sequence_Id, status = (int)LoginEnum.PASSWORD_ERROR }, null)))
            {
                int ret = TxlNetManager.getInstance().login("127.0.0.1", server.Port, "13900000003", "bad");

                Assert.Equal((int)LoginEnum.PASSWORD_ERROR, ret);
                Assert.False(string.IsNullOrEmpty(IPIProtocol.Helper.EnumHelper.GetDescription((LoginEnum)ret)));
                Assert.Contains("未知", IPIProtocol.Helper.EnumHelper.GetDescription((LoginEnum)(-77)));
                TxlNetManager.getInstance().closeConnection();
            }
        }
    }
}
