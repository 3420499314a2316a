/*
 * Drives the login window against a stub server, as a user would, and checks the results in local
 * SQLite tables, static session fields and the exe's configuration file. The constructor saves the
 * stub's seed file, clears local rows for the test contacts and points the client at the stub's
 * TXL port. Tests can then change the seed to alter how the server behaves. Dispose restores the
 * seed, closes the connection, clears the rows again and resets the static session fields, so each
 * test starts from the same state. Tests share one StubServer through the xUnit collection, and
 * its Log string is searched for the requests the client sent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using IPIProtocol;
using Newtonsoft.Json.Linq;
using VELLENO.DAL;
using VELLENO.Manager;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    /// <summary>
    /// 验证码登录、二维码登录、崩溃报告的地址、升级检查（issue [B] 4/5/8/9），登录窗口照用户的操作驱动，连存根服务器
    /// </summary>
    [Collection("stub server")]
    public class LoginCodeTests : IDisposable
    {
        private readonly StubServer server;
        private readonly string seed;

        public LoginCodeTests(StubServer server)
        {
            this.server = server;
            // This copy is what Dispose compares against and writes back.
            seed = File.ReadAllText(server.SeedFile);
            Forget();
            // Every login made by these tests goes to the stub, not to any address stored by an
            // earlier run.
            SetUpDAL.SaveServicer("127.0.0.1", server.TxlPort.ToString());
        }

        public void Dispose()
        {
            if (File.ReadAllText(server.SeedFile) != seed)
            {
                File.WriteAllText(server.SeedFile, seed);
                Thread.Sleep(1500);   // 存根每秒看一次种子文件
            }
            try
            {
                TxlNetManager.getInstance().closeConnection();
            }
            catch (NullReferenceException)
            {
                // 本进程还没连过 TXL
            }
            Forget();
            SqliteHelper.Exec("DELETE FROM SetUp");
            // TxlConstants is static and lives as long as the test process, so a logged-in
            // identity would otherwise carry over to the next test.
            TxlConstants.ContactId = 0;
            TxlConstants.EntId = 0;
            TxlConstants.Mobile = TxlConstants.MD5PassWord = TxlConstants.EntName = TxlConstants.EntShortName = TxlConstants.UserName = null;
            TxlConstants.MsgServerIP = TxlConstants.MsgServerPort = null;
        }

        private static void Forget()
        {
            // Removes the rows kept for contacts 102, 103 and 104 in each of these tables, so a
            // login's first sync always starts from an empty local store.
            foreach (long me in new long[] { 102, 103, 104 })
            {
                SqliteHelper.Exec("DELETE FROM RbUser WHERE BelongContact=@p0", me);
                SqliteHelper.Exec("DELETE FROM APPBaseInfo WHERE BelongContact=@p0", me);
                ContactDAL.DeleteContact(me);
                DepartmentDAL.DeleteDepartments(me);
                DeptsWithConDAL.DeleteDepartmentCons(me);
            }
        }

        // ---- 各项工作 ----

        [Fact]
        public void SmsCodeIsSentCountsDownAndTheServersCodeLogsIn()
        {
            using (Login login = Open(new Login()))
            {
                Label error = Field<Label>(login, "label_error");
                Label label5 = Field<Label>(login, "label5");
                Click(Field<PictureBox>(login, "label1"));   // 切到验证码登录
                // Mark returns the current log length; Substring(mark) later shows only the
                // traffic sent after this point.
                int mark = Mark();
                login.txtUserName.Text = "     用户名";   // 没填手机号，框里是占位字
                Click(label5);
                Assert.Equal("        手机号码不能为空！", error.Text);
                Assert.DoesNotContain("→ 303", server.Log.Substring(mark));

                login.txtUserName.Text = "13999999999";
                Click(label5);
                // Waits for both the error text and the button label to reset, which proves the
                // request finished.
                Assert.True(Pump(() => error.Text == "        填写手机号有误！" && label5.Text == "获取动态码", 5), error.Text);

                login.txtUserName.Text = "13800000004";
                Click(label5);
                Assert.True(Pump(() => error.Text == "        验证码成功发送！", 5), error.Text);
                // The pattern accepts 110 to 119 seconds, so the countdown has started and is
                // still within its first ten seconds.
                Assert.True(Pump(() => Regex.IsMatch(label5.Text, @"^11\ds后重新获取$"), 3), label5.Text);
                Assert.Equal(Color.FromArgb(13, 231, 142), error.ForeColor);

                mark = Mark();
                login.txtPassword.Text = "246810";
                Click(Field<Button>(login, "btnLogin"));
                Assert.True(Pump(() => login.formM != null, 30), server.Log);
                string sent = server.Log.Substring(mark);
                // Both the department lookup and the login request carry type "1", the same value
                // the QR path's config check expects.
                Assert.Matches("→ 310 GetDeptIdReq .*\"type\":\"1\"", sent);
                Assert.Matches("→ 113 LoginReq .*\"type\":\"1\"", sent);
                Assert.Equal(104L, TxlConstants.ContactId);
                // 存的客户端版本与密码登录一样是 ProductVersion 换算的值
                Assert.Equal(VersionCode(), Convert.ToInt64(SqliteHelper.Scalar("SELECT ClientVersion FROM APPBaseInfo WHERE BelongContact=104")));
                login.formM.Dispose();

                // Field only reads fields, so the write goes through reflection directly; zero
                // ends the countdown loop.
                typeof(Login).GetField("codeCountdown", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(login, 0);
                Assert.True(Pump(() => label5.Text == "获取动态码", 3));   // 倒计时线程结束后再关窗
            }
        }

        [Fact]
        public void QrCodeIsDrawnAndOnceConfirmedOnThePhoneLogsIn()
        {
            using (Login login = Open(new Login()))
            {
                PictureBox qr = Field<PictureBox>(login, "pictureBox8");
                Label hint = Field<Label>(login, "label2");
                TxlConstants.EntShortName = TxlConstants.UserName = null;   // 刚启动：二维码登录不经过 310，没人设这两个
                Click(Field<PictureBox>(login, "pictureBox3"));
                Assert.True(Pump(() => qr.Image != null && hint.Text == "使用手机版艾办，扫描二维码", 10), server.Log);
                string code = LastQr();
                // The log shows the code the client sent, so the picture and the request must
                // carry the same string.
                Assert.True(Pump(() => Regex.IsMatch(server.Log, "→ 115 LoginTwoCodeReq [{]\"qrCode\":\"" + code + "\""), 5));   // 等的就是服务器给的那串

                // The stub's HTTP endpoint plays the phone confirming the code for this mobile
                // number.
                Assert.StartsWith("已确认", server.Get("/qr/confirm?mobile=13800000003"));
                Assert.True(Pump(() => login.formM != null, 30), server.Log);
                Assert.Equal(103L, TxlConstants.ContactId);
                Assert.Equal("13800000003", TxlConstants.Mobile);
                Assert.Equal(1001L, Convert.ToInt64(SqliteHelper.Scalar("SELECT EntId FROM APPBaseInfo WHERE BelongContact=103")));
                // 首次同步入库、网页加载完调 getHeard、firstLoad 之后，标题有企业简称和自己的名字
                Assert.True(Pump(() => ContactDAL.GetAllById(103, "103").Count > 0 && DepartmentDAL.GetAllDepartments(103).Count > 0, 10));
                // Nothing in the test loads a page, so these two calls run the steps the title
                // depends on.
                login.formM.THgetPhotoMsg();
                login.formM.pageLoaded = 1;
                Assert.True(Pump(() => login.formM.lblTitle.Text == "艾办  星河科技  王芳" && !login.Visible, 10), login.formM.lblTitle.Text);   // 登录窗口随之隐去
                login.formM.Dispose();
            }
        }

        [Fact]
        public void ExpiredQrShowsItsTextAndAClickOnTheImageFetchesANewOne()
        {
            // The QR code expires one second after it is issued, so the expiry text appears within
            // the ten-second wait.
            Seed(s => s["qrExpireSeconds"] = 1);
            using (Login login = Open(new Login()))
            {
                Label hint = Field<Label>(login, "label2");
                PictureBox image = Field<PictureBox>(login, "pictureBox8");
                Click(Field<PictureBox>(login, "pictureBox3"));
                Assert.True(Pump(() => hint.Text == "二维码过期,请点击重新获取！", 10), server.Log);
                string first = LastQr();

                Click(image);
                Assert.True(Pump(() => hint.Text == "使用手机版艾办，扫描二维码", 10), hint.Text);
                Assert.NotEqual(first, LastQr());
                Assert.True(Pump(() => hint.Text == "二维码过期,请点击重新获取！", 10), hint.Text);   // 新的也过期了，线程结束后才关窗
            }
        }

        [Fact]
        public void ForcedUpdateAfterAQrLoginSavesTheServersPasswordAndStartsTheUpdater()
        {
            // The update URL contains a space and the description contains one.
            Seed(s => s["update"] = JObject.FromObject(new { status = 3, version = "9.9.0.0", url = "http://127.0.0.1/up date.zip", desc = "新版本 9.9" }));
            string qr = new CommonTxlManager(TxlNetManager.getInstanceUnlocked()).getTwoCode(null, "127.0.0.1", server.TxlPort);
            // loginTwoCode blocks while it waits for the confirmation, so a second thread sends it
            // after half a second.
            new Thread(() => { Thread.Sleep(500); server.Get("/qr/confirm?mobile=13800000003&qr=" + Uri.EscapeDataString(qr)); }).Start();
            Assert.Equal(1, TxlNetManager.getInstance().loginTwoCode("127.0.0.1", server.TxlPort, qr));
            CommonTxlManager cm = new CommonTxlManager(TxlNetManager.getInstance());
            Assert.True(cm.SyncEntInfo());

            using (Config config = new Config())
            using (Login login = Open(new Login()))
            {
                // 二维码登录没有企业简称和姓名，密码框里是占位字；升级程序（外部程序）不在测试目录里，启动它时失败
                Exception launch = Record.Exception(() => cm.CheckIsUpdate(login));
                Assert.IsType<Win32Exception>(launch);
                Assert.False(login.Visible);
                Assert.Equal("1", config.Value("type"));
                // After a QR login, the stored password is the MD5 the server sent, the MD5 of
                // "wang123", and not the placeholder text in the password box.
                Assert.Equal(TxlConstants.MD5PassWord, config.Value("PassWord"));
                Assert.Equal(Md5Hex("wang123"), config.Value("PassWord"));
                Assert.Equal("1001", config.Value("EntId"));
                Assert.Equal("", config.Value("EntShortName"));
            }
        }

        // ---- 这些工作依靠的规则 ----

        [Fact]
        public void CodeReplyStatusesShowTheirTexts()
        {
            using (Login login = Open(new Login()))
            {
                Label error = Field<Label>(login, "label_error");
                GetCodeHandler handler = new GetCodeHandler(login);
                Dictionary<int, string> texts = new Dictionary<int, string>
                {
                    { 55, "验证码生成失败！" }, { 180, "填写手机号有误！" }, { 187, "验证码获取过频,30分钟后重试！" }, { 9, "" }, { 0, "验证码成功发送！" }
                };
                foreach (KeyValuePair<int, string> t in texts)
                {
                    // The "?" marker lets the wait notice a change, even when the expected text
                    // matches the previous one.
                    error.Text = "?";
                    handler.doProcess(new MessageInfo(new MessageHeader(33071) { status = t.Key }, null));
                    Assert.True(Pump(() => error.Text != "?", 3));
                    // Every status, including 9 with empty text, gets the same eight-space indent;
                    // the handler is built from status alone with no body.
                    Assert.Equal("        " + t.Value, error.Text);
                }
            }
        }

        [Fact]
        public void AnUnknownQrCodeShowsTheInvalidText()
        {
            // The stub does not know this code, so the reply maps to TWOCODE_INVALID without any
            // window.
            int code = TxlNetManager.getInstanceUnlocked().loginTwoCode("127.0.0.1", server.TxlPort, "ZALTENIA-QR:NOSUCHCODE");
            Assert.Equal((int)LoginEnum.TWOCODE_INVALID, code);
            using (Login login = Open(new Login()))
            {
                Field<Button>(login, "btnLogin").Visible = false;   // 二维码模式
                login.loginFailCode(code);
                Assert.Equal("无效的二维码,请点击重新获取！", Field<Label>(login, "label2").Text);
            }
        }

        [Fact]
        public void CopyDataFromTheUpdaterEndsTheForcedUpdateWait()
        {
            using (Login login = Open(new Login()))
            {
                Assert.Equal(0, login.waitType);
                // cbData is 2, the length of "ok".
                Login.CopyDataStruct data = new Login.CopyDataStruct { dwData = (IntPtr)1, cbData = 2, lpData = "ok" };
                // WM_COPYDATA (0x4A) carries a pointer to the struct, so the struct is copied into
                // unmanaged memory that stays valid through the call; the finally block frees it.
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(data));
                try
                {
                    Marshal.StructureToPtr(data, p, false);
                    Message m = Message.Create(login.Handle, 0x4A, IntPtr.Zero, p);
                    // WndProc is protected, so it is called through reflection on the UI thread,
                    // the same way a real message would run.
                    typeof(Login).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(login, new object[] { m });
                }
                finally
                {
                    Marshal.FreeHGlobal(p);
                }
                Assert.Equal(1, login.waitType);
            }
        }

        [Fact]
        public void UpdaterArgumentKeepsTheDescriptionOneCommandLineWord()
        {
            string text = new CommonTxlManager(null).escapeUpdateDesc("新版本 2.2：\"修复\"\r\n'a'\tb\\c");
            // Traced: space becomes &nbsp;, each of \r and \n becomes <br>, a double quote becomes
            // \", a single quote becomes @@@[abc], a tab becomes &nbsp;, and a backslash is
            // doubled.
            Assert.Equal("新版本&nbsp;2.2：\\\"修复\\\"<br><br>@@@[abc]a@@@[abc]&nbsp;b\\\\c", text);
            Assert.Equal("", new CommonTxlManager(null).escapeUpdateDesc(null));
        }

        [Fact]
        public void AnExceptionEscapingTheLoginWindowIsLoggedAndPostedToTheServer()
        {
            // 自动登录完成，主页面只调了 getHeard、一直没报加载完（firstLoad）：登录窗口还显示着“取消”。exe 文件此时已不在
            // （被删了），用户点取消：Login 重启自己时 Process.Start 抛出，异常出了按钮的处理，经 Program 记下并上报
            List<string> before = ClientProcess.Windows("艾办登录");
            using (ClientProcess client = new ClientProcess(server, "crashy", "[\"getHeard\"]"))
            {
                Assert.True(ClientProcess.Until(() => client.Output.Contains("script: bound.getHeard() -> (void)")), client.Output + server.Log);
                File.Delete(client.Exe);
                List<string> login = null;
                Assert.True(ClientProcess.Until(() => (login = ClientProcess.Windows("艾办登录").Except(before).ToList()).Count == 1));
                // The click goes to the other process's window at a fixed point in client
                // coordinates.
                ClientProcess.Click(login[0], 184, 397);

                // Passes only once the client process has exited and the stub has received the
                // report.
                Assert.True(ClientProcess.Until(() => client.Pids().Count == 0 && server.Log.Contains("崩溃报告：")), client.Output);
                Assert.Contains("ERROR 系统异常退出：", client.Output);
                Assert.Contains("at VELLENO.Login.btnLogin_Click", client.Output);
                // The report names enterprise 1001, the logged-in mobile number, a dotted version
                // and the exception type.
                Assert.Matches("崩溃报告：企业 1001 用户 13800000002 版本 [0-9.]+：System.ComponentModel.Win32Exception", server.Log);
            }
        }

        // ---- 工具 ----

        private static Login Open(Login login)
        {
            login.Show();
            // Pumps for 0.3 seconds with a condition that never holds, so Load and Shown handlers
            // run before the test touches any control.
            Pump(() => false, 0.3);
            return login;
        }

        private int Mark()
        {
            return server.Log.Length;
        }

        private string LastQr()
        {
            MatchCollection all = Regex.Matches(server.Log, @"qrCode"":""([^""]+)""");
            // The last match is the newest code; null means no code has been sent yet.
            return all.Count == 0 ? null : all[all.Count - 1].Groups[1].Value;
        }

        private void Seed(Action<JObject> change)
        {
            JObject s = JObject.Parse(File.ReadAllText(server.SeedFile));
            change(s);
            File.WriteAllText(server.SeedFile, s.ToString());
            // The stub reads its seed file once per second, so this wait lets the change take
            // effect before the client calls it.
            Thread.Sleep(1500);
        }

        private static long VersionCode()
        {
            string v = typeof(Login).Assembly.GetName().Version.ToString().Replace(".", "");   // 程序的 ProductVersion
            return (short)Convert.ToInt32(v.Substring(0, 2) + "0" + v.Substring(2, 1), 16);
        }

        /// <summary>CheckIsUpdate 改写的是本进程的配置文件：缺的键先补上，测试后还原</summary>
        private sealed class Config : IDisposable
        {
            private static readonly string[] Keys = { "EntId", "type", "PassWord", "EntName", "EntShortName", "UserName" };
            private readonly Dictionary<string, string> before = new Dictionary<string, string>();
            /// <summary>
            /// If the config file did not exist before the test, Dispose deletes it instead of
            /// restoring keys.
            /// </summary>
            private readonly bool existed;

            public Config()
            {
                Configuration c = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                existed = File.Exists(c.FilePath);
                foreach (string k in Keys)
                {
                    KeyValueConfigurationElement e = c.AppSettings.Settings[k];
                    // Null records that a key was missing, so Dispose removes that key again
                    // instead of leaving it empty.
                    before[k] = e == null ? null : e.Value;
                    if (e == null) c.AppSettings.Settings.Add(k, "");
                }
                c.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }

            public string Value(string key)
            {
                // The file is opened again on every call, so the result reflects what
                // CheckIsUpdate saved, not a cached copy.
                return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key].Value;
            }

            public void Dispose()
            {
                Configuration c = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (!existed)
                {
                    File.Delete(c.FilePath);
                }
                else
                {
                    foreach (string k in Keys)
                    {
                        if (before[k] == null) c.AppSettings.Settings.Remove(k); else c.AppSettings.Settings[k].Value = before[k];
                    }
                    c.Save();
                }
                // Without a refresh, later reads through ConfigurationManager.AppSettings in this
                // process would still see the test's values.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
