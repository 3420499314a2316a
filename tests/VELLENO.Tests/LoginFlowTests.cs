/*
 * Drives the login window end to end the way a user would: each test opens a Login form, fills its
 * boxes or clicks its controls, pumps the message loop until a condition holds, then checks the
 * form, the SQLite tables and the command numbers the client sent to the stub TXL server. The
 * constructor and Dispose both reset the static TxlConstants identity and the remembered-user
 * tables, so every test starts like a fresh process, and the constructor points the stored server
 * setting at the stub's TXL port. Mark records how long the shared server log is, and Sent parses
 * only what was appended after that point, so a test can assert the exact order of commands that
 * one action caused. Tests in the "stub server" collection share one StubServer, and xUnit runs
 * them one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IPIUtility;
using Newtonsoft.Json;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Model;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    /// <summary>
    /// 启动与登录（issue [B] 1/2/3/6/7）：登录窗口照用户的操作驱动（填框、点按钮），连存根服务器
    /// </summary>
    [Collection("stub server")]
    public class LoginFlowTests : IDisposable
    {
        /// <summary>
        /// Shared stub whose Log string gains a line for every TXL command and IM event, across all
        /// tests in the collection.
        /// </summary>
        private readonly StubServer server;

        public LoginFlowTests(StubServer server)
        {
            this.server = server;
            // Forget runs first, so leftovers from a test that failed before its Dispose do not
            // leak into this one.
            Forget();
            // Without this stored server, Login would not connect to the stub; Dispose deletes the
            // SetUp row again.
            SetUpDAL.SaveServicer("127.0.0.1", server.TxlPort.ToString());
        }

        public void Dispose()
        {
            try
            {
                // Closes the TXL session a test opened, so the next test starts unconnected.
                TxlNetManager.getInstance().closeConnection();
            }
            catch (NullReferenceException)
            {
                // 本进程还没连过 TXL
            }
            Forget();
            // Clears the stored server so it does not carry over into tests outside this class.
            SqliteHelper.Exec("DELETE FROM SetUp");
        }

        /// <summary>像刚启动的进程：没有登录过的身份，没有记住的账号</summary>
        private static void Forget()
        {
            // Tests later assert that ContactId becomes 102 or 201 after a login, so a stale value
            // here could hide a login that failed.
            TxlConstants.ContactId = 0;
            TxlConstants.EntId = 0;
            TxlConstants.Mobile = TxlConstants.MD5PassWord = TxlConstants.EntName = TxlConstants.EntShortName = TxlConstants.UserName = null;
            SqliteHelper.Exec("DELETE FROM RbUser");
            SqliteHelper.Exec("DELETE FROM APPBaseInfo");
            // Contacts 102 and 201 are the identities these tests log in as; their cached
            // contacts, departments and department members are dropped so the address fetch is
            // seen from an empty cache, for example the count of 4 contacts awaited after logging
            // in as 102.
            foreach (long me in new long[] { 102, 201 })
            {
                ContactDAL.DeleteContact(me);
                DepartmentDAL.DeleteDepartments(me);
                DeptsWithConDAL.DeleteDepartmentCons(me);
            }
        }

        [Fact]
        public void StartFillsInTheLastUserAndOnlyARememberedPassword()
        {
            // 李娜记住了密码，王芳后来登录、没记住：启动时填的是最后登录的王芳，密码框空着（占位字）
            foreach (LoginInfo li in new[] { new LoginInfo { BelongContact = 102, Mobile = "13800000002", PasswordMD5 = Md5Hex("li123"), RbStatus = "1", IsAutoLogin = "0", LoginTime = DateTime.Now.AddDays(-1) },
                new LoginInfo { BelongContact = 103, Mobile = "13800000003", PasswordMD5 = Md5Hex("wang123"), RbStatus = "0", IsAutoLogin = "0", LoginTime = DateTime.Now } })
            {
                // Both accounts are saved; the second has the later LoginTime and RbStatus "0", so
                // the start must pick 103 and must not fill in its password.
                LoginDAL.AddBaseInfo(li);
                LoginDAL.AddRbUser(li, "星河科技有限公司", 1001, "某人", "星河科技");
            }
            using (Login login = Open(new Login()))
            {
                Assert.Equal("13800000003", login.txtUserName.Text);
                // The leading spaces belong to the placeholder text that is shown when no password
                // was remembered.
                Assert.Equal("     密码", login.txtPassword.Text);
                Assert.False(Field<CheckBox>(login, "cbRemember").Checked);
            }
        }

        [Fact]
        public void PasswordLoginLooksUpLogsInFetchesAddressesInfoUpdateSyncsThenOpensMainForm()
        {
            using (Login login = Open(new Login()))
            {
                // Type returns label_error's text, including its leading spaces, which is why the
                // expected strings are padded.
                Assert.Equal("        用户名或密码不能为空", Type(login, "", ""));
                Assert.Equal("        密码错误，请重新输入！", Type(login, "13800000002", "wrong"));

                // Taken before the successful attempt, so the wrong-password attempt's commands
                // are not counted.
                int mark = Mark();
                Type(login, "13800000002", "li123");
                Assert.True(Pump(() => login.formM != null, 30), server.Log);

                // Checks the first eight commands in order; a password login starts with 310,
                // while the automatic and switch-enterprise logins below start at 113.
                Assert.Equal(new[] { 310, 113, 111, 107, 305, 218, 211, 209 }, Sent(mark).Take(8));
                Assert.Equal(102L, TxlConstants.ContactId);
                // The address fetch finishes after the main form exists, so the count of 4
                // contacts is polled instead of checked once.
                Assert.True(Pump(() => ContactDAL.GetAllContracts(102).Count == 4, 10));
                login.formM.Dispose();
            }
        }

        [Fact]
        public void RememberedPasswordFillsTheNextStartAndAutoLoginLogsItIn()
        {
            using (Login login = Open(new Login()))
            {
                // Only auto login is clicked; the check below shows that remember-password gets
                // ticked along with it.
                Click(Field<CheckBox>(login, "cbAutoLogin"));
                Assert.True(Field<CheckBox>(login, "cbRemember").Checked);   // 勾自动登录也勾上记住密码
                Type(login, "13800000002", "li123");
                Assert.True(Pump(() => login.formM != null, 30), server.Log);
                login.formM.Dispose();
            }
            // Closing TXL and clearing the enterprise fields imitates a process exit, while RbUser
            // keeps the remembered account that the next Login must rebuild from storage.
            TxlNetManager.getInstance().closeConnection();
            TxlConstants.EntId = 0;
            TxlConstants.EntName = TxlConstants.UserName = TxlConstants.EntShortName = null;

            int mark = Mark();
            using (Login next = new Login())
            {
                // The constructor has already loaded the stored MD5 into the private PassWord
                // field before the form is shown.
                Assert.Equal(Md5Hex("li123"), Field<string>(next, "PassWord"));
                Open(next);
                Assert.Equal("13800000002", next.txtUserName.Text);
                Assert.True(Field<CheckBox>(next, "cbRemember").Checked);
                // 没有点登录：自动登录；企业取自记住的账号，不再查 310
                Assert.True(Pump(() => next.formM != null, 30), server.Log);
                Assert.Equal(113, Sent(mark).First());
                next.formM.Dispose();
            }
        }

        [Fact]
        public void LogoutArgumentTurnsAutoLoginOff()
        {
            // IsAutoLogin is stored as "1"; the "3#" start must turn it to "0" in storage and must
            // not log in.
            LoginInfo li = new LoginInfo { BelongContact = 102, Mobile = "13800000002", PasswordMD5 = Md5Hex("li123"), RbStatus = "1", IsAutoLogin = "1" };
            LoginDAL.AddBaseInfo(li);
            LoginDAL.AddRbUser(li, "星河科技有限公司", 1001, "李娜", "星河科技");
            int mark = Mark();

            using (Login login = Open(new Login("3#")))
            {
                Assert.Equal("0", LoginDAL.GetFirstByLoginTime()[0].IsAutoLogin);
                Assert.Equal("13800000002", login.txtUserName.Text);
                // Waits a full second with a condition that never holds, giving any auto login
                // time to start before the checks that the password box is still visible and
                // nothing was sent.
                Pump(() => false, 1);
                Assert.True(login.txtPassword.Visible);
                Assert.Empty(Sent(mark));
            }
        }

        [Fact]
        public void ClosingTheLoginWindowOfAStartWithAnArgumentEndsTheProgram()
        {
            // 注销后以 "3#" 重启的进程，用户关掉登录窗口：Main 就此返回，不再走一遍正常启动（第二个登录窗口）
            int shown = 0;
            // Every 200 ms the timer closes each visible Login form and counts it; exactly 1 means
            // Main returned after the first window was closed.
            using (System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 200 })
            {
                close.Tick += (s, e) => Application.OpenForms.OfType<Login>().Where(f => f.Visible).ToList().ForEach(f => { shown++; f.Close(); });
                close.Start();
                // Main is non-public, so it is called through reflection; the WinForms timer can
                // tick only while Main runs its message loop on this thread.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "3#" } });
            }
            Assert.Equal(1, shown);
        }

        [Fact]
        public void SwitchEnterpriseArgumentLogsStraightIntoThatEnterprise()
        {
            // 切换企业的页面列出记住的账号，选中的一项（EntMsgModel）经 BoundObject.backLogin 作为重启参数交给新进程
            LoginDAL.AddRbUser(new LoginInfo { BelongContact = 201, Mobile = "13800000001", PasswordMD5 = Md5Hex("zhang123"), RbStatus = "1", IsAutoLogin = "0" },
                "云帆贸易有限公司", 1002, "张伟", "云帆贸易");
            // The restart argument is an EntMsgModel serialized as JSON, holding everything needed
            // to log in without typing.
            string json = JsonConvert.SerializeObject(new EntMsgModel
            {
                BelongContact = 201, EntId = 1002, EntName = "云帆贸易有限公司", EntShortName = "云帆贸易",
                Mobile = "13800000001", PasswordMD5 = Md5Hex("zhang123"), UserName = "张伟", IsPhoto = "false"
            });
            int mark = Mark();

            using (Login login = Open(new Login(json)))
            {
                Assert.True(Pump(() => login.formM != null, 30), server.Log);
                Assert.Equal(113, Sent(mark).First());
                // Searches only from the last "→ 113" line onward, so the entId found is the one
                // in the newest request (1002) and not one from an earlier login (1001).
                Assert.Contains("\"entId\":1002", server.Log.Substring(server.Log.LastIndexOf("→ 113")));
                Assert.Equal(201L, TxlConstants.ContactId);
                login.formM.Dispose();
            }
        }

        [Fact]
        public void SecondStartFindsTheRunningCopyRunByMono()
        {
            // 已在运行的副本：Mono 进程名都是 mono-sgen，命令行带 ZALTENIA.exe。替身是改名为 mono-… 的 sh，
            // 等标准输入（没有子进程），查一次就结束：别的 ZALTENIA 启动只在这一瞬间会以为已有副本
            string host = Path.Combine(Scratch("instance"), "mono-v1");
            // A copy of sh named mono-v1, so that its process name starts with mono.
            File.Copy("/bin/sh", host, true);
            Process found;
            // "read x" makes sh block on standard input, which is redirected and never written, so
            // the process stays alive until it is killed; the trailing argument shows up in its
            // command line.
            using (Process other = Process.Start(new ProcessStartInfo(host, "-c \"read x\" ZALTENIA.exe") { UseShellExecute = false, RedirectStandardInput = true }))
            {
                try
                {
                    // 等子进程换成替身的命令行（机器忙时 fork 之后要一会儿）
                    for (int i = 0; i < 50 && !File.ReadAllText("/proc/" + other.Id + "/cmdline").Contains("ZALTENIA.exe"); i++) System.Threading.Thread.Sleep(100);
                    found = Program.RunningInstance();
                }
                finally
                {
                    other.Kill();
                }
            }
            Assert.NotNull(found);
            Assert.NotEqual(Process.GetCurrentProcess().Id, found.Id);
        }

        [Fact]
        public void GearStoresTheServerTheNextLoginUses()
        {
            // Clears the stored server, so the port asserted below can only have come from the
            // dialog.
            SqliteHelper.Exec("DELETE FROM SetUp");
            using (Login login = Open(new Login()))
            using (System.Windows.Forms.Timer fill = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The gear click does not return while the dialog is open, so a timer fills it in;
                // stopping the timer first makes sure it is filled and accepted only once.
                fill.Tick += (s, e) =>
                {
                    SetUp dialog = Application.OpenForms.OfType<SetUp>().FirstOrDefault(f => f.Visible);
                    if (dialog == null) return;
                    fill.Stop();
                    Field<TextBox>(dialog, "txtServer").Text = "127.0.0.1";
                    Field<TextBox>(dialog, "txtPort").Text = server.TxlPort.ToString();
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                fill.Start();
                Click(Field<PictureBox>(login, "pictureBox2"));

                Assert.Equal(server.TxlPort.ToString(), SetUpDAL.GetAllServicer()[0].Port);
                int mark = Mark();
                Assert.Equal("        密码错误，请重新输入！", Type(login, "13800000002", "wrong"));
                // Command 310 reaching the stub shows that the next login used the server saved
                // through the dialog.
                Assert.Equal(310, Sent(mark).First());
            }
        }

        [Fact]
        public void ForgotPasswordAndRegisterStartTheBrowserOnTheConfiguredUrl()
        {
            string dir = Scratch("browser");
            string seen = Path.Combine(dir, "seen.txt");
            // Scratch reuses an existing directory, so lines left by an earlier run are removed
            // first.
            File.Delete(seen);
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$@\" >> " + seen + "\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                using (Login login = Open(new Login()))
                using (System.Windows.Forms.Timer noBrowser = new System.Windows.Forms.Timer { Interval = 500 })
                {
                    // 打不开浏览器时的“请设置默认浏览器”框会挡住测试：关掉它，让测试失败而不是卡住
                    noBrowser.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != login).ToList().ForEach(f => f.Close());
                    noBrowser.Start();
                    Click(login.label6);
                    Click(Field<PictureBox>(login, "pictureBox5"));
                    // Two lines are expected, one from clicking label6 and one from clicking
                    // pictureBox5.
                    Assert.True(Pump(() => File.Exists(seen) && File.ReadAllLines(seen).Length == 2, 10));
                }
                Assert.Equal(new[] { "http://127.0.0.1:7002/ZALTENIA/findPwdStep1.action", "http://127.0.0.1:7002/ZALTENIA/toReg.action" },
                    File.ReadAllLines(seen).OrderBy(u => u)); // 两个浏览器进程先后不定
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        // ---- 驱动登录窗口 ----

        private static Login Open(Login login)
        {
            // Shows the form, then pumps for 0.3 s with a condition that never holds, so load
            // handlers and the initial fill run before any assertion; the same instance is
            // returned so a test can wrap it in using.
            login.Show();
            Pump(() => false, 0.3);
            return login;
        }

        /// <summary>填用户名、密码，点登录；返回登录结束时（出错）的提示，成功时为 null</summary>
        private static string Type(Login login, string user, string password)
        {
            // Text is set directly, without key events, the same way for both boxes.
            login.txtUserName.Text = user;
            login.txtPassword.Text = password;
            Label error = Field<Label>(login, "label_error");
            Click(Field<Button>(login, "btnLogin"));
            // The first wait, of up to 2 s, is for any sign of progress (an error, the main form,
            // or the password box being hidden); the second wait, of up to 30 s, is for the
            // outcome itself.
            Pump(() => error.Visible || login.formM != null || !login.txtPassword.Visible, 2);
            Pump(() => error.Visible || login.formM != null, 30);
            // Null also comes back when neither an error nor a main form appeared within the
            // waits.
            return error.Visible ? error.Text : null;
        }

        /// <summary>本测试进程自己的临时目录（别的测试进程可能同时在跑）</summary>
        private static string Scratch(string name)
        {
            // Creates the directory if it is missing and reuses it if it already exists, so files
            // from an earlier run of this process id can remain.
            string dir = Path.Combine(Path.GetTempPath(), "v1-" + name + "-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private int Mark()
        {
            // A character offset into server.Log that is later passed to Sent.
            return server.Log.Length;
        }

        /// <summary>mark 之后客户端发给 TXL 存根的命令号，按顺序</summary>
        private IEnumerable<int> Sent(int mark)
        {
            // With Multiline, ^ matches at the start of every line, so each "[txl …] → N" line
            // gives its number N; ToList fixes the result against later growth of the log.
            return Regex.Matches(server.Log.Substring(mark), @"^\[txl [^\]]+\] → (\d+)", RegexOptions.Multiline)
                .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
        }
    }
}
