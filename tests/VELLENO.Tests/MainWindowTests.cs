/*
 * Tests the main window after a real login against the stub. A test logs in through the Login
 * form, then plays the part of main.html by calling the bound object's methods from a background
 * thread, and reads what the client sent back to the page from the Trace lines collected by
 * PageLines. Dispose undoes the shared static state in a fixed order: it detaches the listener,
 * quiets and drops the IM connection before disposing the main form, closes TXL if a login
 * happened, restores the WSManager heartbeat and link settings, and clears the stored servers,
 * remembered users and TxlConstants. One test instead starts a whole client in its own process and
 * clicks its message box through window lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IPIUtility;
using Newtonsoft.Json.Linq;
using VELLENO.DAL;
using VELLENO.Forms;
using VELLENO.Manager;
using VELLENO.Manager.common;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    /// <summary>
    /// 主窗口（issue [C2] 13/14/2/30）：登录窗口照用户的操作驱动，网页的部分由测试调 bound（同页面脚本）
    /// </summary>
    [Collection("stub server")]
    public class MainWindowTests : IDisposable
    {
        private readonly StubServer server;
        private readonly PageLines page = new PageLines();
        private Login login;
        private MainForm formM;
        /// <summary>
        /// Set when a test logged in to TXL directly, without a Login form, so that Dispose still
        /// closes the connection.
        /// </summary>
        private bool txl;

        public MainWindowTests(StubServer server)
        {
            this.server = server;
            SetUpDAL.SaveServicer("127.0.0.1", server.TxlPort.ToString());
            // Trace.Listeners is shared by the whole process, which is why Dispose removes this
            // listener first.
            Trace.Listeners.Add(page);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(page);
            if (formM != null)
            {
                if (formM.msgManager != null)
                {
                    // 别的测试再登录同一人时服务器发 1008：这个已结束的窗口不再提示、重启
                    formM.msgManager.wsm.LoginStatus = 1;
                    // The connection is a private field of WSManager, so it is read through
                    // reflection and then closed by Drop.
                    Drop((WSConnection)typeof(WSManager).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(formM.msgManager.wsm));
                }
                formM.Dispose();
                formM.webBrower = null;
            }
            // Closes TXL whenever this test opened it, either through the Login form or directly.
            if (login != null || txl) TxlNetManager.getInstance().closeConnection();
            if (login != null) login.Dispose();
            // Puts back 30000, undoing the 1000 that the heartbeat test sets.
            WSManager.heartbeatInterval = WSManager.heartbeatTimeout = 30000;
            WSManager.LinkDownStatus = 0;
            SqliteHelper.Exec("DELETE FROM SetUp");
            SqliteHelper.Exec("DELETE FROM RbUser WHERE BelongContact IN (104, 201)");
            TxlConstants.ContactId = TxlConstants.EntId = 0;
            TxlConstants.Mobile = TxlConstants.MD5PassWord = TxlConstants.EntName = TxlConstants.EntShortName = TxlConstants.UserName = null;
        }

        [Fact]
        public void MainPageBootstrapConnectsImShowsTheWindowAndTheToolbarWorks()
        {
            LogIn("13800000004", "zhao123");
            // Right after login the main window has Opacity 0; it becomes visible only after the
            // page script has run.
            Assert.Equal(0, formM.Opacity);
            Assert.True(formM.twinkleNotifyIcon1.notifyIcon1.Visible);

            PlayMainPage();
            Assert.Contains("[im 104] 赵磊（pc）已连接", server.Log);
            Assert.False(login.Visible);

            Click(formM.btnOrgPerson);
            // The org button is seen only through the page call it makes, which is found in the
            // Trace lines.
            Assert.True(Pump(() => page.Has("page: btnControl(\"org\", \"1\")"), 5));
            Assert.Equal(0, formM.formType);
            Click(formM.pbSet);
            Assert.True(formM.sys != null && formM.sys.Visible);
            // btnNearby stays disabled while the settings window is open and is enabled again when
            // it closes.
            Assert.False(formM.btnNearby.Enabled);
            formM.sys.closeWindow();
            Assert.True(formM.btnNearby.Enabled);
            Assert.True(page.Has("page: hideShadeDiv(\"\")"));
        }

        [Fact]
        public void HeartbeatGreysTheTrayWhileTheImServerIsAwayAndRestoresIt()
        {
            LogIn("13800000004", "zhao123");
            // Set before PlayMainPage, so the IM connection that the page opens uses the short
            // heartbeat.
            WSManager.heartbeatInterval = WSManager.heartbeatTimeout = 1000;
            PlayMainPage();
            NotifyIcon tray = formM.twinkleNotifyIcon1.notifyIcon1;
            string port = TxlConstants.MsgServerPort;
            // Number of connects so far; a reconnect must raise this count.
            int connects = Count(server.Log, "[im 104] 赵磊（pc）已连接");

            // 服务器重启（关闭码 1002），重启期间连不上
            TxlConstants.MsgServerPort = DeadPort().ToString();
            // The stub kicks contact 104 with close code 1002.
            server.Get("/im/kick?contactId=104&code=1002");
            Assert.True(Pump(() => tray.Text == "艾办(离线)", 90), server.Log);
            TxlConstants.MsgServerPort = port;
            Assert.True(Pump(() => tray.Text == "艾办", 120));
            Assert.True(Count(server.Log, "[im 104] 赵磊（pc）已连接") > connects);
            Assert.True(page.Has("page: openSocket(\"\")"));
        }

        [Fact]
        public void ASecondLoginOfTheContactSendsTheFirstClientBackToTheLoginWindowWithAutoLoginOff()
        {
            // 先前的客户端：自己的进程，自动登录，主页面 getHeard / firstLoad 连上 IM
            List<string> before = ClientProcess.Windows("艾办登录");
            using (ClientProcess first = new ClientProcess(server, "first", "[\"getHeard\"]", "[\"sleep\", 500]", "[\"firstLoad\"]"))
            {
                Assert.True(ClientProcess.Until(() => server.Log.Contains("[im 102] 李娜（pc）已连接") && first.Output.Contains("script: end")), first.Output + server.Log);
                // Single() asserts that exactly one client process is running before the second
                // login.
                int pid = first.Pids().Single();

                // 同一账号在别处登录：TXL 登录后连 IM
                txl = true;
                TxlConstants.EntId = 1001;
                // Logs the same mobile in directly; the password is the hex MD5 of "li123", and 1
                // is the value this test expects on success.
                Assert.Equal(1, TxlNetManager.getInstance().login("127.0.0.1", server.TxlPort, "13800000002", NetBits.byteToHexpwd(MD5.Create().ComputeHash(Encoding.Default.GetBytes("li123")))));
                using (ClientWebSocket ws = new ClientWebSocket())
                {
                    // Opens IM as the same contact with the fresh token; the first client then
                    // receives close code 1008, as checked below.
                    ws.ConnectAsync(new Uri("ws://127.0.0.1:" + server.WsPort + "/im?contactId=102&entId=1001&mobile=13800000002&token=" + TxlConstants.LoginToken + "&client=pc"), CancellationToken.None).Wait(10000);
                    // 先前的客户端提示在别处登录，用户点“OK”；它关掉自动登录，重启到登录窗口
                    List<string> ok = null;
                    Assert.True(ClientProcess.Until(() => (ok = ClientProcess.Windows("OK")).Count == 1), first.Output);
                    // Clicks inside the OK window at offset 40,10.
                    ClientProcess.Click(ok[0], 40, 10);
                    // Done only once the original pid is gone and a login window has appeared that
                    // was not in the earlier list.
                    Assert.True(ClientProcess.Until(() => !first.Pids().Contains(pid) && ClientProcess.Windows("艾办登录").Except(before).Any()), first.Output);
                }
                Assert.Contains("收到服务器断开连接请求：1008", first.Output);
                Assert.Equal("0", first.Sql("SELECT IsAutoLogin FROM RbUser WHERE BelongContact = 102"));
                Assert.NotEqual(pid, first.Pids().Single());
            }
        }

        [Fact]
        public void ContactInTwoEnterprisesPicksOneOnTheChooserPageAndLogsIntoIt()
        {
            // Starts with no remembered account for this mobile.
            SqliteHelper.Exec("DELETE FROM RbUser WHERE Mobile = '13800000001'");
            string[] picked = null;
            using (System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // 选择窗口是模态的：在它的消息循环里找到它，页面的部分在另一个线程上演
                watch.Tick += (s, e) =>
                {
                    // The chooser is modal, so only this timer, which ticks inside its message
                    // loop, can find it.
                    ChoseEntForm chooser = Application.OpenForms.OfType<ChoseEntForm>().FirstOrDefault();
                    if (chooser == null || chooser.webBrower == null) return;
                    watch.Stop();
                    BoundObject bound = Field<BoundObject>(chooser, "obj");
                    // The page part runs on another thread, so the UI thread stays free to handle
                    // the bound calls.
                    new Thread(() =>
                    {
                        bound.getEntMsg();
                        // Arg returns the string argument of the last entIdCallBack line;
                        // entInfoList[1] is the second enterprise, which the test expects to have
                        // entId 1002.
                        JObject ent = (JObject)JObject.Parse(page.Arg("page: entIdCallBack(")).SelectToken("entInfoList[1]");
                        picked = new[] { (string)ent["entName"], (string)ent["entId"], (string)ent["userName"], (string)ent["shortName"] };
                        bound.getDeptId(picked[0], picked[1], picked[2], picked[3]);
                    }) { IsBackground = true }.Start();
                };
                watch.Start();
                LogIn("13800000001", "zhang123");
            }
            Assert.Equal("1002", picked[1]);
            Assert.Equal(201L, TxlConstants.ContactId);
            Assert.Equal("云帆贸易", TxlConstants.EntShortName);
            Assert.Empty(Application.OpenForms.OfType<ChoseEntForm>());
        }

        [Fact]
        public void SwitchEnterprisePageListsRememberedAccountsAndItsChoiceIsTheRestartArgument()
        {
            LoginDAL.AddRbUser(new LoginInfo { BelongContact = 201, Mobile = "13800000001", PasswordMD5 = "19247879088d86e7120f1601a07512a3", RbStatus = "1", IsAutoLogin = "0" },
                "云帆贸易有限公司", 1002, "张伟", "云帆贸易");
            // Sets the identity by hand and builds MainForm directly, without a login.
            TxlConstants.ContactId = 104;
            TxlConstants.Mobile = "13800000004";
            TxlConstants.EntName = "星河科技有限公司";
            TxlConstants.EntShortName = "星河科技";
            TxlConstants.UserName = "赵磊";
            formM = new MainForm(new ContactManager(TxlNetManager.getInstance()), new CommonTxlManager(TxlNetManager.getInstance()), "1", "1", "1,1,1,1,1,1,1", null);
            formM.Show();
            formM.切换企业ToolStripMenuItem.PerformClick();
            EntForm ent = Application.OpenForms.OfType<EntForm>().Single();
            BoundObject bound = Field<BoundObject>(ent, "obj");

            bound.audioStatus();
            JArray list = JArray.Parse(bound.getEntMsgInfo());
            Assert.True(Pump(() => ent.Opacity == 1, 3));
            Assert.False(formM.btnNearby.Enabled);
            // The last entry in the list is the current identity; its PasswordMD5 is "0", unlike
            // the remembered account's stored hash.
            JToken other = list.Single(e => (string)e["Mobile"] == "13800000001"), me = list.Last();
            Assert.Equal("19247879088d86e7120f1601a07512a3", (string)other["PasswordMD5"]);
            Assert.Equal(new[] { "13800000004", "0" }, new[] { (string)me["Mobile"], (string)me["PasswordMD5"] });

            // 选中的一项就是 backLogin 重启时的参数，新进程的 Login(参数) 按它登录
            using (Login next = new Login(other.ToString()))
            {
                Assert.Equal(1002L, TxlConstants.EntId);
                Assert.Equal("张伟", TxlConstants.UserName);
            }
            // backLogin closes the enterprise window, and btnNearby becomes enabled again.
            bound.backLogin("");
            Assert.True(Pump(() => ent.IsDisposed, 5));
            Assert.True(formM.btnNearby.Enabled);
        }

        // ---- 用户的操作、网页的部分 ----

        private void LogIn(string mobile, string password)
        {
            // Same steps as Open and Type in the login flow tests, but it waits up to 40 s and
            // requires that a main form appears.
            login = new Login();
            login.Show();
            Pump(() => false, 0.3);
            login.txtUserName.Text = mobile;
            login.txtPassword.Text = password;
            Click(Field<Button>(login, "btnLogin"));
            Assert.True(Pump(() => login.formM != null, 40), server.Log);
            formM = login.formM;
        }

        /// <summary>main.html 的页面脚本：getHeard，稍后 firstLoad（在绑定线程上）；登录窗口随后把主窗口显出来</summary>
        private void PlayMainPage()
        {
            // Sleeps 500 ms between getHeard and firstLoad; both calls run off the UI thread, as
            // page script calls do.
            Thread script = new Thread(() =>
            {
                formM.bound.getHeard();
                Thread.Sleep(500);
                formM.bound.firstLoad();
            }) { IsBackground = true };
            script.Start();
            // Waits until the script has finished, the main window is fully opaque and the login
            // window is hidden.
            Assert.True(Pump(() => !script.IsAlive && formM.Opacity == 1 && !login.Visible, 30));
            // getHeard 还在后台下载头像（TXL 断了会自动重登录）：等它做完，免得重登录落到下一个测试里
            string dir = Path.Combine(Application.StartupPath, "ImgHeard");
            // Every cached contact that has a photo must have its jpg, named by ContactId, in
            // ImgHeard.
            Assert.True(Pump(() => page.Has("page: updateHeaderImg(\"" + TxlConstants.ContactId + "\")")
                && ContactDAL.GetAllContracts(TxlConstants.ContactId).All(c => !c.IsExistsPhoto || File.Exists(Path.Combine(dir, c.ContactId + ".jpg"))), 20));
        }

        private static void Drop(WSConnection conn)
        {
            // Sets status to 1 and then calls the private close method through reflection.
            conn.status = 1;
            typeof(WSConnection).GetMethod("close", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(conn, null);
        }

        private static int Count(string text, string what)
        {
            // Counts occurrences that do not overlap: for "abab" and "ab", (4 − 0) / 2 = 2.
            return (text.Length - text.Replace(what, "").Length) / what.Length;
        }

        private static int DeadPort()
        {
            // Binds port 0 to get a free port and then stops at once, so afterwards nothing
            // listens on that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>浏览器替身打印的 "page: fn(args)" 行</summary>
        private class PageLines : TraceListener
        {
            private readonly List<string> lines = new List<string>();

            /// <summary>
            /// Ignores partial writes; only whole lines are kept.
            /// </summary>
            public override void Write(string message) { }

            public override void WriteLine(string message)
            {
                lock (lines) lines.Add(message);
            }

            public bool Has(string line)
            {
                // Needs an exact match of the whole line.
                lock (lines) return lines.Contains(line);
            }

            /// <summary>以 start 开头的最后一行里的字符串参数</summary>
            public string Arg(string start)
            {
                string line;
                lock (lines) line = lines.Last(l => l.StartsWith(start));
                // For the line page: f("x") with start "page: f(", the text between start and the
                // closing parenthesis is "x" including its quotes; wrapping it as ["x"] and
                // parsing gives x.
                return JToken.Parse("[" + line.Substring(start.Length, line.Length - start.Length - 1) + "]")[0].ToString();
            }
        }
    }
}
