/*
 * Checks the login step below the window: LoginManager must build its request from the MD5 of the
 * password and from the versions stored for the contact logging in, and SyncClient must deliver a
 * frame whole even when its bytes arrive in two TCP writes. The second test uses a real loopback
 * listener, and Frames collects each delivered frame under a lock while the test polls it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IPIProtocol;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Manager.Net;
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

            // 7999 has no stored row, so its entVer is 0; the call below uses the row added for
            // 7001.
            LoginReq first = new LoginManager().GetLoginInfo("13900000001", "abc", 7999);
            LoginReq again = new LoginManager().GetLoginInfo("13900000001", "abc", me);

            Assert.Equal(Md5Hex("abc"), first.password);
            Assert.Equal(0L, first.entVer);
            Assert.Equal((byte)LoginVersion.LOGIN_VER_NEWADD_UPDATE_PERSONINFO, first.ver);
            // Both 55 and 44 come from the ContactVersion and DepartmentVersion stored above.
            Assert.Equal(55L, again.entVer);
            Assert.Equal(44L, again.entDeptVer);
            Assert.Equal("PC:" + Environment.OSVersion.Version, again.mobileModel);
        }

        [Fact]
        public void FrameWhoseHeaderArrivesInTwoPiecesIsDeliveredWhole()
        {
            // TCP 可以把 16 字节的协议头分两次交来：交出去的帧和服务器发的一样
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Frames got = new Frames();
            SyncClient client = new SyncClient("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port, got);
            try
            {
                Assert.True(client.ConnectionTo());
                byte[] frame = { 0, 0, 0x80, 0x71, 0, 0, 0, 20, 0, 0, 0, 1, 0, 0, 0, 0, 1, 2, 3, 4 };
                using (TcpClient peer = server.AcceptTcpClient())
                {
                    // Only 8 bytes go first, half of the 16-byte header; the 300 ms pause lets the
                    // client read that piece on its own before the other 12 bytes arrive.
                    peer.GetStream().Write(frame, 0, 8);
                    Thread.Sleep(300);
                    peer.GetStream().Write(frame, 8, 12);
                    Assert.True(ClientProcess.Until(() => got.All.Count > 0, 5));
                    // The delivered frame must be all 20 bytes, the same as those written.
                    Assert.Equal(frame, got.All[0]);
                }
            }
            finally
            {
                client.Close();
                server.Stop();
            }
        }

        private sealed class Frames : DecodeHandler
        {
            public readonly List<byte[]> All = new List<byte[]>();

            public void doDeliver(byte[] data)
            {
                // Locked because the test thread reads All while frames are being added.
                lock (All) All.Add(data);
            }
        }
    }
}
