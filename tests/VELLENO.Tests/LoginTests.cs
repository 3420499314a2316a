using System;
using IPIProtocol;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Model;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    public class LoginTests
    {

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
    }
}
