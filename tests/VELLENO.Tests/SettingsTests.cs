/*
 * Exercises the settings, skin and punch windows and the tray and broadcast notifications by
 * driving MainForm and its pages directly on the test thread. Page callbacks are captured through
 * Trace by PageLog, and private fields and handlers are reached by reflection. Waiting is done
 * with Pump, which runs the message loop so that work posted to the windows actually happens.
 * Every test shares the stub server fixture, the TxlNetManager singleton and static TxlConstants,
 * so Dispose tears down the message connection, windows and static login values in a fixed order
 * before the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using IPILib.Controls;
using Newtonsoft.Json;
using VELLENO.DAL;
using VELLENO.Forms;
using VELLENO.Manager;
using VELLENO.Manager.common;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using Xunit;

namespace VELLENO.Tests
{
    /// <summary>
    /// 设置窗口（提醒、声音、自启动、接收目录、头像）、皮肤、打卡提醒、消息提醒（托盘闪烁、广播弹窗）。
    /// 设置页、皮肤页、打卡页各在自己的窗口里，页面的 bound 是那个窗口的 BoundObject（私有字段 obj）。
    /// 测试线程就是这些窗口的界面线程：等待时用 DoEvents 处理 BeginInvoke 过来的工作。
    /// </summary>
    [Collection("stub server")]
    public class SettingsTests : IDisposable
    {
        private readonly StubServer server;
        private readonly PageLog page = new PageLog();
        /// <summary>
        /// Windows opened from menus, disposed in Dispose before the main window.
        /// </summary>
        private readonly List<Form> forms = new List<Form>();
        private ClientWebSocket peer;
        private MainForm main;
        /// <summary>
        /// Set by LoginTxl so that Dispose closes the TXL connection only when a test opened it.
        /// </summary>
        private bool txl;

        public SettingsTests(StubServer server)
        {
            this.server = server;
            Trace.Listeners.Add(page);
        }

        public void Dispose()
        {
            if (main != null && main.msgManager != null)
            {
                // 程序没有主动断开的路径：不再重连，再让服务器关掉连接
                ((WSConnection)typeof(WSManager).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main.msgManager.wsm)).status = 1;
                main.msgManager.wsm.LoginStatus = 1;
                // The kick comes after reconnecting is turned off, so the dropped connection is
                // not re-established.
                server.Get("/im/kick?contactId=" + main.CurrentUser.ContactId + "&code=1000");
            }
            if (peer != null) peer.Dispose();
            // Open punch windows are included because they are created by the main window, not
            // through Open.
            foreach (Form f in forms.Concat(Application.OpenForms.OfType<punchForm>()).ToList()) f.Dispose();
            if (main != null) main.Dispose();
            Trace.Listeners.Remove(page);
            if (txl) TxlNetManager.getInstance().closeConnection();
            // Static login values are reset so the next test does not start with this test's ids
            // or tokens.
            TxlConstants.ContactId = 0;
            TxlConstants.EntId = 0;
            TxlConstants.LoginToken = 0;
            TxlConstants.MsgServerToken = 0;
            TxlConstants.Mobile = null;
        }

        /// <summary>TXL 登录（登录窗口把口令换成 MD5 再登录）</summary>
        private void LoginTxl(string mobile, string password)
        {
            txl = true;
            TxlConstants.EntId = 1001;
            // Lowercase hex of the MD5 of the password's Encoding.Default bytes; BitConverter
            // gives "AB-CD-…", which becomes "abcd…".
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.Default.GetBytes(password))).Replace("-", "").ToLower();
            Assert.Equal(1, TxlNetManager.getInstance().login("127.0.0.1", server.TxlPort, mobile, md5));
        }

        /// <summary>主窗口，如登录后 Login 所建（没有服务器时只有本地部分可用）</summary>
        private MainForm Main(long me, ContactManager contactM = null, CommonTxlManager cm = null)
        {
            // ContactId is set before MainForm is constructed, and the form is stored so Dispose
            // can release it.
            TxlConstants.ContactId = me;
            main = new MainForm(contactM ?? new ContactManager(TxlNetManager.getInstance()), cm ?? new CommonTxlManager(TxlNetManager.getInstance()),
                "1", "1", "1,1,1,1,1,1,1", null);
            return main;
        }

        private static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>主窗口菜单“设置”/“皮肤”打开的窗口</summary>
        private SysSetFrm Open(ToolStripMenuItem item)
        {
            // The click creates main.sys, which is recorded so Dispose closes it.
            item.PerformClick();
            forms.Add(main.sys);
            return main.sys;
        }

        /// <summary>点设置窗口标题栏上的关闭按钮</summary>
        private static void Close(SysSetFrm f)
        {
            // Invokes the private title-bar close handler, as a click would.
            typeof(SysSetFrm).GetMethod("picclose_Click_1", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { f, EventArgs.Empty });
        }

        private static BoundObject Bound(Form f)
        {
            return (BoundObject)Field(f, "obj");
        }

        private static void Pump(Func<bool> done, int ms = 10000)
        {
            // Polls every 50 ms for at most ms/50 rounds (200 for the default 10000), and returns
            // without failing when time runs out, so callers assert afterwards; a condition that
            // is always false just processes events for the given time.
            for (int i = 0; !done() && i < ms / 50; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        private bool Twinkling()
        {
            // Tray flashing is judged by whether the private timer in twinkleNotifyIcon1 is
            // running.
            object timer = typeof(MainForm.TwinkleNotifyIcon).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main.twinkleNotifyIcon1);
            return ((System.Windows.Forms.Timer)timer).Enabled;
        }

        [Fact]
        public void SettingsPageStoresRemindersSoundsPunchTimesAndHandsAutostartToSystemOperator()
        {
            const long me = 880281;
            // Rows for this contact are removed so reminders and punch times start from defaults.
            SqliteHelper.Exec("DELETE FROM APPBaseInfo WHERE BelongContact=@p0", me);
            SqliteHelper.Exec("DELETE FROM Punch WHERE BelongContact=@p0", me);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string exe = dir + "SystemOperator.exe", log = exe + ".log";
            // 外部程序 SystemOperator.exe 的替身：记下参数
            // 一次写下一整行：设置和取消自启动的两个进程同时运行时，各自的行不交错
            File.WriteAllText(exe, "#!/bin/sh\necho \"$(printf '%s|' \"$@\")\" >> \"$0.log\"\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            File.Delete(log);
            try
            {
                Main(me);
                BoundObject set = Bound(Open(main.设置ToolStripMenuItem));

                // Turning off entries 1 and 5 gives the first and fifth places of "0,1,1,1,0,1,1"
                // asserted below.
                set.dBaudio("1", "0");
                set.dBaudio("5", "0");
                set.closeOrOpenAudio("0", "1");
                set.updateCutImg("1");
                set.updateStartTime("08", "30");
                set.startWorkUpdate("1");
                set.getStartEndTime();
                set.setAutoStart();
                set.removeAutoStart();

                Assert.Equal("{WEBDB:'0',WEBYJ:'1',WEBGG:'1',WEBGZQ:'1',WEBRC:'0',WEBTP:'1',WEBHD:'1'}", set.isMsgAudio());
                LoginInfo row = LoginDAL.GetBaseInfoByMobile(me);
                Assert.Equal("0,1,1,1,0,1,1", row.Reminder);
                Assert.Equal("0", row.IsCloseAudio);
                Assert.Equal("0", main.webIsCloseAudio);
                Assert.Equal("1", set.cutImgisShow());
                Assert.Equal(dir + "FileReceive", set.getFilePath());
                // The time callback reaches the page asynchronously, so it is awaited before
                // asserting.
                Pump(() => page.Find("callBacksysTime(", "beginTimeH:'08',beginTimeM:'30'") != null);
                Assert.Contains("TXBeginStatus:'1',TXEndStatus:'0'", page.Find("callBacksysTime(", "beginTimeH:'08'"));
                Assert.Equal("08:30", SqliteHelper.Text("SELECT oneStartTime FROM Punch WHERE BelongContact=@p0", me));
                // Each call runs its own process, so the log is awaited until both lines are
                // there.
                Pump(() => File.Exists(log) && File.ReadAllLines(log).Length >= 2, 5000);
                string[] calls = File.ReadAllLines(log, Encoding.UTF8);
                Assert.Contains("setautostart|艾办|" + dir + "ZALTENIA.exe|", calls);
                Assert.Contains("removeautostart|艾办|", calls);
            }
            finally
            {
                File.Delete(exe);
                File.Delete(log);
            }
        }

        /// <summary>服务器每秒看一次种子文件的修改时间；写到一半被读到时，再改一次时间让它重读</summary>
        private void WriteSeed(string text)
        {
            File.WriteAllText(server.SeedFile, text);
            // The future write time makes the next check see a newer time even when the rewrite
            // lands within the same second.
            File.SetLastWriteTimeUtc(server.SeedFile, DateTime.UtcNow.AddSeconds(2));
        }

        [Fact]
        public void AvatarChangedOnTheSettingsPageIsFetchedAgain()
        {
            LoginTxl("13800000004", "zhao123");
            Main(104);
            string seed = File.ReadAllText(server.SeedFile);
            // Counts earlier reloads so the wait below only ends on a reload after this rewrite.
            int loads = Regex.Matches(server.Log, "种子数据已载入").Count;
            WriteSeed(seed.Replace("\"photo\": \"#8e24aa\"", "\"photo\": \"#00a000\""));
            try
            {
                Pump(() => Regex.Matches(server.Log, "种子数据已载入").Count > loads, 5000);
                SysSetFrm set = Open(main.设置ToolStripMenuItem);

                Bound(set).returnFrm("1");

                string file = Path.Combine(Path.Combine(Application.StartupPath, "ImgHeard"), "104.jpg");
                Func<bool> green = () =>
                {
                    try
                    {
                        // Read through a byte copy so the bitmap keeps no lock on the file; a
                        // missing or half-written file only makes the check false.
                        using (Bitmap b = new Bitmap(new MemoryStream(File.ReadAllBytes(file))))
                        {
                            Color c = b.GetPixel(b.Width / 2, b.Height / 2);
                            // #00a000 is (0, 160, 0) and passes this test; the old #8e24aa does
                            // not.
                            return c.G > 120 && c.R < 60 && c.B < 60;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                };
                Pump(() => green() && page.Find("updateHeaderImg(", "\"104\"") != null);
                Assert.True(green());
                Assert.True(main.CurrentUser.IsExistsPhoto);
                Assert.Equal("1", main.pType);
                Assert.NotNull(page.Find("updateHeaderImg(", "\"104\""));
            }
            finally
            {
                // The original seed is restored even when an assertion fails.
                WriteSeed(seed);
            }
        }

        [Fact]
        public void SkinPreviewIsUndoneByCancelAndKeptBySure()
        {
            const long me = 880291;
            SqliteHelper.Exec("DELETE FROM APPBaseInfo WHERE BelongContact=@p0", me);
            Main(me);
            Func<int> title = () => main.panel4.BackColor.ToArgb();
            // (53, 64, 82) is the title colour when no skin is saved for this contact.
            Assert.Equal(Color.FromArgb(53, 64, 82).ToArgb(), title());
            SysSetFrm window = Open(main.皮肤ToolStripMenuItem);
            BoundObject skin = Bound(window);

            skin.peeling("65", "14", "236");
            Assert.Equal(Color.FromArgb(65, 14, 236).ToArgb(), title());
            // Cancel returns to the colour from before the preview.
            skin.cancelPeeling();
            Assert.Equal(Color.FromArgb(53, 64, 82).ToArgb(), title());
            skin.peeling("20", "124", "251");
            skin.surePeeling();
            skin.searchPeeling();

            // Only the confirmed colour is stored; the cancelled preview leaves no trace.
            Assert.Equal("20,124,251", LoginDAL.searchPeeling(me));
            Assert.NotNull(page.Find("searchPeeling(", "\"2\""));
            // 下次打开皮肤窗口时，取消回到刚确定的颜色
            Close(window);
            BoundObject again = Bound(Open(main.皮肤ToolStripMenuItem));
            again.peeling("0", "190", "172");
            again.cancelPeeling();
            Assert.Equal(Color.FromArgb(20, 124, 251).ToArgb(), title());
        }

        [Fact]
        public void PunchReminderPopsAtItsTimeAndSnoozeBringsItBackOnlyWhileSwitchedOn()
        {
            const long me = 880292;
            SqliteHelper.Exec("DELETE FROM Punch WHERE BelongContact=@p0", me);
            // Near the end of a minute the test waits into the next one so the HH:mm stored below
            // is still current when the reminder checks it; at second 57 it sleeps 4 seconds.
            if (DateTime.Now.Second > 54)
            {
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            }
            string now = DateTime.Now.ToString("HH:mm");
            punchDAL.updateStartTime(me, now);
            punchDAL.updateTXBeginStatus(me, "1");

            Main(me);
            Pump(() => main.formPunch != null, 5000);
            punchForm first = main.formPunch;
            Assert.NotNull(first);
            Assert.Equal(now, first.TXtime);
            BoundObject punch = Bound(first);
            punch.changePunchOP();
            Assert.Equal(1.0, first.Opacity);
            Assert.NotNull(page.Find("callBackTXTime(", now));

            // Snoozing disposes this window and brings up a new one with the same time.
            punch.delayWarn("0");
            Pump(() => main.formPunch != first, 5000);
            Assert.True(first.IsDisposed);
            punchForm second = main.formPunch;
            Assert.Equal(now, second.TXtime);

            // After reminders are switched off, snoozing closes the window without replacing it,
            // so formPunch still points at the disposed window.
            Bound(Open(main.设置ToolStripMenuItem)).startWorkUpdate("0");
            Bound(second).delayWarn("0");
            Pump(() => false, 1000);
            Assert.True(second.IsDisposed);
            Assert.Same(second, main.formPunch);
            Assert.Empty(Application.OpenForms.OfType<punchForm>());
        }

        [Fact]
        public void SettingsWindowShadesTheMainWindowAndItsCloseButtonUndoesThat()
        {
            Main(880282);
            SysSetFrm set = Open(main.设置ToolStripMenuItem);
            Assert.False(main.pbSet.Enabled);
            Assert.NotNull(page.Find("showShadeDiv(", ""));
            // 关闭按钮要在标题栏里能点到
            Control close = (Control)Field(set, "picclose");
            // The button's centre must lie inside the title bar's client width.
            Assert.True(close.Left + close.Width / 2 < ((Control)Field(set, "ptitle")).ClientSize.Width);

            Close(set);

            Assert.True(set.IsDisposed);
            Assert.True(main.pbSet.Enabled);
            Assert.NotNull(page.Find("hideShadeDiv(", ""));
        }

        /// <summary>另一个客户端（王芳，原始 WebSocket）；先经 TXL 登录取得会话</summary>
        private void ConnectPeer()
        {
            LoginTxl("13800000003", "wang123");
            Assert.True(new CommonTxlManager(TxlNetManager.getInstance()).InitMsgToken());
            peer = new ClientWebSocket();
            // The peer connects as contact 103 with the token from this login, and the TXL
            // connection is closed only after the socket is open.
            peer.ConnectAsync(new Uri("ws://" + TxlConstants.MsgServerIP + ":" + TxlConstants.MsgServerPort + "/im?contactId=103&entId=1001&mobile=13800000003&token="
                + TxlConstants.LoginToken + "&client=pc"), CancellationToken.None).Wait(10000);
            Assert.Equal(WebSocketState.Open, peer.State);
            TxlNetManager.getInstance().closeConnection();
        }

        private void PeerSends(object msg)
        {
            byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg));
            peer.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        [Fact]
        public void APeersMessageTwinklesTheTrayAndABroadcastPopsUpANotice()
        {
            ConnectPeer();
            // The same TXL singleton is then logged in as contact 104 for the main window.
            LoginTxl("13800000004", "zhao123");
            CommonTxlManager cm = new CommonTxlManager(TxlNetManager.getInstance());
            Assert.True(cm.InitMsgToken());
            ContactManager contactM = new ContactManager(TxlNetManager.getInstance());
            contactM.SyncContact();
            Main(104, contactM, cm);
            Func<int> connects = () => Regex.Matches(server.Log, @"\[im 104\] 赵磊（pc）已连接").Count;
            // Connection lines are counted before firstLoad so the wait only accepts a new one.
            int before = connects();
            main.bound.getHeard();
            main.bound.firstLoad();
            // 在线时才是“来了一条消息”（不在线时服务器存作离线消息）
            Pump(() => connects() > before, 30000);
            Assert.True(connects() > before, server.Log);
            string msgid = "v8-" + Guid.NewGuid().ToString("N");

            // 会话没有打开时来了一条消息：推给网页、托盘闪烁；点托盘图标打开主窗口，停止闪烁
            PeerSends(new { cmd = 264, seq = 88001, content = "赵磊，有空吗", managerId = 103, conversationId = "103_104", recipientIds = new[] { "3_103", "3_104" }, msgid, model = 0 });
            Pump(() => page.Find("pushContactMessage(", msgid) != null && Twinkling(), 20000);
            Assert.True(Twinkling());
            main.twinkleNotifyIcon1_MouseClick(null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.False(Twinkling());

            string text = "v8 广播 " + msgid;
            PeerSends(new { cmd = 263, seq = 88002, content = text, type = 0, senderId = 103, recipientIds = new[] { "3_104" } });
            NotifyForm nf = null;
            Pump(() =>
            {
                try
                {
                    // OpenForms can change while being enumerated, which throws
                    // InvalidOperationException; that round is skipped and tried again.
                    nf = Application.OpenForms.OfType<NotifyForm>().FirstOrDefault(f => f.content == text && f.IsHandleCreated);
                }
                catch (InvalidOperationException)
                {
                }
                return nf != null && Twinkling();   // 托盘闪烁经主窗口的消息队列，可能比弹窗晚到
            }, 20000);
            Assert.NotNull(nf);
            Assert.Equal("广播消息", nf.title);
            Assert.Equal("王芳", nf.UserName);
            Assert.Equal(12, nf.busType);
            Assert.True(Twinkling());

            // 点“查看”：记为已读，主窗口的网页打开系统消息会话，弹窗关闭
            MethodInfo open = typeof(NotifyForm).GetMethod("Open_Click", BindingFlags.NonPublic | BindingFlags.Instance);
            // The private handler runs on the notice window's own thread through Invoke.
            nf.Invoke(new Action(() => open.Invoke(nf, new object[] { nf, EventArgs.Empty })));
            Pump(() => page.Find("openConversation(", "\"-1\"") != null, 5000);
            Assert.NotNull(page.Find("openConversation(", "\"-1\""));
            // Broadcasts are stored in conversation "-1", and the shown one must be marked read.
            Assert.Equal("1", MsgRecordsDAL.GetRecordsByConId("-1", 104).Single(r => r.Text == text).IsRead);
            Pump(() => !nf.Visible, 5000);
            Assert.False(nf.Visible);
        }

        [Fact]
        public void NoTwinkleForAMutedConversationOrOneWithFlashingOff()
        {
            const long me = 880311;
            Main(me);
            Action<string> push = cid =>
            {
                ChatBoxContent cb = new ChatBoxContent { ConversationId = cid, Text = "在吗", Type = "0", UserName = "测试", msgid = Guid.NewGuid().ToString("N"), SendTime = DateTime.Now };
                // The sender id is the part of the conversation id before "_".
                main.PushContactMessage(cid.Split('_')[0], 1, Encoding.UTF8.GetBytes(cb.Text), cb, new[] { "3_" + cid.Split('_')[0], "3_" + me }, me, "0");
            };
            // Conversation 11_me is muted and 12_me has flashing turned off; 13_me has neither
            // setting, so only it starts the flashing.
            LoginDAL.UpdateAPPBaseDisturb(me, "1", "11_" + me);
            main.bound.openOrCloseFlash("0", "12_" + me);

            push("11_" + me);
            push("12_" + me);
            Assert.False(Twinkling());
            push("13_" + me);
            Assert.True(Twinkling());
        }

        /// <summary>程序告诉网页的话（CefSharp 替身写到 Trace 的 "page: fn(args)"）</summary>
        private sealed class PageLog : TraceListener
        {
            private readonly List<string> lines = new List<string>();

            /// <summary>
            /// Partial writes are ignored; only whole lines from WriteLine are captured.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                if (message != null && message.StartsWith("page: "))
                {
                    // The six-character "page: " prefix is removed before storing.
                    lock (lines) lines.Add(message.Substring(6));
                }
            }

            public string Find(string fn, string part)
            {
                // Returns the first line that starts with the function name and contains part; an
                // empty part matches any call of that function.
                lock (lines) return lines.FirstOrDefault(l => l.StartsWith(fn) && l.Contains(part));
            }
        }
    }
}
