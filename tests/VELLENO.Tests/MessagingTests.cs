/*
 * Tests one-to-one text, offline delivery, read receipts, recall and a refused send between the
 * program's logged-in user (103) and a raw WebSocket client (104). It also holds the Session
 * fixture and the PageLog that both test classes use. Session.Start logs in the peer, then the
 * program through its own login steps, builds MainForm on its own STA thread, and waits until the
 * server reports 103 online. Dispose undoes this and clears the static TxlConstants. Tests act
 * through the form and its managers, then check stored rows, frames the peer receives and lines
 * captured in PageLog, always through bounded polls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using IPIProtocol.msg;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    /// <summary>
    /// 单聊文字、离线、已读、撤回。TxlConstants 是静态的，一个进程里只有一个程序身份：
    /// 王芳(103) 走程序自己的登录、MainForm（在自己的 UI 线程上）、网页的 getHeard/firstLoad、MsgSendManager 与接收器；
    /// 赵磊(104) 是原始 WebSocket 客户端（同样先经 TXL 登录取得会话），消息经服务器转发。
    /// </summary>
    [Collection("stub server")]
    public class MessagingTests : IClassFixture<MessagingTests.Session>
    {
        /// <summary>
        /// The same two contacts and conversation as MediaFileTests. Both classes share one
        /// Session, so they work against the same login and database.
        /// </summary>
        private const long Me = 103, Peer = 104;
        private const string Conv = "103_104";
        private readonly Session s;

        /// <summary>
        /// Start does work only on its first call, so the fixture logs in once for the whole class.
        /// </summary>
        public MessagingTests(StubServer server, Session session)
        {
            s = session;
            s.Start(server);
        }

        private static string Id(string tag)
        {
            // A tag plus a 32-character GUID keeps ids unique across tests sharing one database,
            // and the tag shows which step a row came from.
            return tag + "-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>我这边 msgid 的记录（等它入库）</summary>
        private static MsgRecord Row(string msgid, Func<MsgRecord, bool> until = null)
        {
            // Polls 100 times at 200 ms. If until never holds, it returns the last row found, or
            // null if the msgid never appeared.
            MsgRecord r = null;
            for (int i = 0; i < 100; i++)
            {
                r = (MsgRecordsDAL.GetRecordsByConId(Conv, Me) ?? new List<MsgRecord>()).FirstOrDefault(x => x.msgid == msgid);
                if (r != null && (until == null || until(r))) return r;
                Thread.Sleep(200);
            }
            return r;
        }

        /// <summary>赵磊发一条文字（264），等服务器的 33032</summary>
        private void PeerText(string msgid, string text)
        {
            // The seq is kept to match the server's 33032 acknowledgement, which must carry result
            // 1.
            int seq = s.Peer.NextSeq();
            s.Peer.Send(new { cmd = 264, seq, content = text, managerId = Peer, conversationId = Conv, conversationIdNew = "", recipientIds = new[] { "3_104", "3_103" }, token = 1, msgid, model = 0 });
            Assert.Equal(1, (int)s.Peer.Next(j => (int)j["cmd"] == 33032 && (int)j["seq"] == seq)["result"]);
        }

        private void PeerRecall(string msgid)
        {
            int seq = s.Peer.NextSeq();
            // After the recall it waits for the 33097 with the same seq but does not check its
            // result.
            s.Peer.Send(new { cmd = 329, seq, conversationId = Conv, msgId = msgid, members = new[] { Peer, Me } });
            s.Peer.Next(j => (int)j["cmd"] == 33097 && (int)j["seq"] == seq);
        }

        /// <summary>赵磊的 315：type 0 问王芳读没读，type 1 回答</summary>
        private void PeerReadStatus(string msgid, int type, int isReaded)
        {
            // isReaded is ignored for questions (type 0) and is the answer for type 1. The frame
            // is addressed to Me only.
            s.Peer.Send(new MsgReadedReq { cmd = 315, seq = s.Peer.NextSeq(), recipientIds = new[] { Me.ToString() }, sendId = Peer.ToString(), msgId = msgid, isReaded = isReaded, type = type, reciveTime = DateTime.Now, grouptype = 1, conversationId = Conv });
        }

        private JObject AnswerFromMe(string msgid)
        {
            // The program's answer to a read question is a 315 with type 1 for the same msgId.
            // Callers read its isReaded.
            return s.Peer.Next(j => (int)j["cmd"] == 315 && (int)j["type"] == 1 && (string)j["msgId"] == msgid);
        }

        [Fact]
        public void TextGoesOutThroughMsgSendManagerAndAPeersTextIsStoredAndPushed()
        {
            string outId = Id("out"), inId = Id("in");

            // The outgoing path must reach the peer as a 265 carrying the same msgId, content,
            // conversation and sender.
            s.Form.msgManager.PrepareSendingMsgPeo("你好，赵磊", Me.ToString(), Peer.ToString(), "赵磊", outId, "0");

            JObject got = s.Peer.Next(j => (int)j["cmd"] == 265 && (string)j["msgId"] == outId);
            Assert.Equal("你好，赵磊", (string)got["content"]);
            Assert.Equal(Conv, (string)got["conversationId"]);
            Assert.Equal(Me, (long)got["senderId"]);
            MsgRecord mine = Row(outId);
            Assert.Equal("你好，赵磊", mine.Text);
            Assert.Equal(Me.ToString(), mine.SpeakerId);
            Assert.NotNull(s.Page.Wait("sendSuccess(", outId));

            PeerText(inId, "收到，王芳");

            MsgRecord theirs = Row(inId);
            Assert.Equal("收到，王芳", theirs.Text);
            Assert.Equal(Peer.ToString(), theirs.SpeakerId);
            // Incoming text is stored unread ("0"). Opening the conversation with historyNoRead
            // below flips it to "1".
            Assert.Equal("0", theirs.IsRead);
            string push = s.Page.Wait("pushContactMessage(", inId);
            Assert.NotNull(push);
            Assert.Contains("赵磊", push);
            // The conversation list's Text must show the latest message in the conversation.
            JObject chat = JArray.Parse(s.Form.bound.conversationList()).OfType<JObject>().Single(c => (string)c["ConversationId"] == Conv);
            Assert.Equal("收到，王芳", (string)chat["Text"]);
            JObject opened = JObject.Parse(s.Form.bound.historyNoRead(Conv, "10", "", "103,104"));
            Assert.True((int)opened["unread"] >= 1);
            Assert.Contains(opened["list"], x => (string)x["msgid"] == inId);
            Assert.Equal("1", Row(inId).IsRead);
        }

        [Fact]
        public void OfflineMessagesRecallsAndReadQueriesArriveAfterReconnect()
        {
            string recalled = Id("x1"), read = Id("x2"), first = Id("y1"), wrong = Id("y2");
            PeerText(recalled, "这条会撤回");
            PeerText(read, "这条你会读");
            Row(read);
            // Marking the conversation read now is what makes the program later answer the read
            // question for read with isReaded 1.
            s.Form.bound.updateMsgStatus(Conv);

            // Kicking with code 1002 drops the program's connection. The peer then sees a 260 with
            // status 0 for Me.
            s.Server.Get("/im/kick?contactId=" + Me + "&code=1002");
            s.Peer.Next(j => (int)j["cmd"] == 260 && (long)j["contactId"] == Me && (int)j["status"] == 0);
            PeerText(first, "你不在时的第一条");
            PeerText(wrong, "发错了");
            // Recall of an id the program never stored.
            PeerRecall(Id("gone"));      // 王芳本地没有的一条（比如在手机上收过）也被撤回
            PeerRecall(recalled);
            PeerRecall(wrong);
            // 同一批离线消息里有一张程序解不开的图片
            byte[] bad = new MediaImClientReq { cmd = 311, seq = (uint)s.Peer.NextSeq(), token = 1, managerId = (uint)Peer, conversationId = Conv, recipientIds = new[] { "3_104", "3_103" },
                idCount = 2, type = 2, imgType = "jpg", content = new byte[] { 1, 2, 3 }, count = 3, msgid = Id("img") }.writeBody();
            // Sent on Peer's socket under its sendLock, like MediaFileTests.PeerMedia.
            lock (typeof(Peer).GetField("sendLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Peer))
                ((ClientWebSocket)typeof(Peer).GetField("ws", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Peer)).SendAsync(new ArraySegment<byte>(bad), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000);
            PeerReadStatus(read, 0, 0);
            // WSManager 收到关闭码 1002 后 5 秒重连，服务器补发 313、331、316
            s.Peer.Next(j => (int)j["cmd"] == 260 && (long)j["contactId"] == Me && (int)j["status"] == 1, 30000);

            Assert.Equal(1, (int)AnswerFromMe(read)["isReaded"]);
            MsgRecord offline = Row(first);
            Assert.Equal("你不在时的第一条", offline.Text);
            Assert.Equal("0", offline.IsRead);
            Assert.NotNull(s.Page.Wait("pushOffLineMessage(", first));
            MsgRecord note = Row(wrong);
            // A recall of a message first delivered in the same offline batch is stored as a type
            // "11" note, while the already stored recalled message is changed in place to type
            // "4".
            Assert.Equal("11", note.Type);
            Assert.Equal("赵磊撤回了一条消息", note.Text);
            Assert.Equal("赵磊撤回了一条消息", Row(recalled, r => r.Type == "4").Text);
            // 网页按 content 改气泡、按 text 改会话列表（同 330 的 callbackRecall）
            Assert.Contains("content:'赵磊撤回了一条消息'", s.Page.Wait("callbackRecall(", recalled));

            // 讨论组的离线消息，成员都不在本地通讯录（别的企业的同事）
            string far = Id("far");
            // Delivered straight through wsm.doDeliver as an offline batch from sender 201, whose
            // members are not local contacts.
            MediaImServerOfflineReq batch = new MediaImServerOfflineReq { cmd = 313, seq = 1, ConversationId = "g-" + far, ManagerId = 201, Seqs = new[] { 1 } };
            batch.LstOfflineMessages.Add(new MediaImServerBase { seq = 1, type = 0, SenderId = 201, RecipientIds = new[] { "3_201", "3_202" }, SendTime = DateTime.Now, Content = new byte[] { 104, 105 }, Msgid = far });
            s.Form.msgManager.wsm.doDeliver(batch.writeBody());
            Assert.NotNull(s.Page.Wait("pushOffLineMessage(", far));
        }

        [Fact]
        public void ReadReceiptsGoBothWays()
        {
            string mine = Id("ask");
            s.Form.msgManager.PrepareSendingMsgPeo("看到了吗", Me.ToString(), Peer.ToString(), "赵磊", mine, "0");
            s.Peer.Next(j => (int)j["cmd"] == 265 && (string)j["msgId"] == mine);
            // lineStatus calls are counted first, so a new one can be detected after the read
            // answer.
            int lines = s.Page.Count("lineStatus(");

            // readStatus sends the peer a 315 type 0 question from Me.
            s.Form.bound.readStatus(mine, Peer.ToString(), "1", Conv);
            JObject ask = s.Peer.Next(j => (int)j["cmd"] == 315 && (string)j["msgId"] == mine);
            Assert.Equal(0, (int)ask["type"]);
            Assert.Equal(Me.ToString(), (string)ask["sendId"]);
            PeerReadStatus(mine, 1, 0);
            // Reads the stored isReaded for mine. It is null until an answer arrives, and
            // SingleOrDefault throws if more than one row exists.
            Func<string> state = () => (MsgChatDAL.GetReadStatus(Me) ?? new List<ReadStatusModel>()).Where(r => r.msgId == mine).Select(r => r.isReaded).SingleOrDefault();
            for (int i = 0; i < 50 && state() == null; i++) Thread.Sleep(200);
            Assert.Equal("0", state());
            // While the answer is "0", webSearchReadStatus returns an empty string. After the "1"
            // answer below it returns the reader's name.
            Assert.Equal("", s.Form.bound.webSearchReadStatus(Conv, mine));

            s.Form.bound.readStatus(mine, Peer.ToString(), "1", Conv);
            s.Peer.Next(j => (int)j["cmd"] == 315 && (string)j["msgId"] == mine);
            PeerReadStatus(mine, 1, 1);
            for (int i = 0; i < 50 && state() != "1"; i++) Thread.Sleep(200);
            Assert.Equal("1", state());
            Assert.Equal("赵磊", s.Form.bound.webSearchReadStatus(Conv, mine));
            Assert.True(s.Page.Count("lineStatus(") > lines);

            string theirs = Id("theirs");
            PeerText(theirs, "你读了吗");
            Row(theirs);
            PeerReadStatus(theirs, 0, 0);
            // Before the conversation is opened, the program answers 0. After historyNoRead marks
            // it read, the same question gets 1.
            Assert.Equal(0, (int)AnswerFromMe(theirs)["isReaded"]);
            s.Form.bound.historyNoRead(Conv, "10", "", "103,104");
            PeerReadStatus(theirs, 0, 0);
            Assert.Equal(1, (int)AnswerFromMe(theirs)["isReaded"]);
        }

        [Fact]
        public void RecallMineAndAPeersMessage()
        {
            string mine = Id("mine"), theirs = Id("theirs");
            s.Form.msgManager.PrepareSendingMsgPeo("说错了", Me.ToString(), Peer.ToString(), "赵磊", mine, "0");
            s.Peer.Next(j => (int)j["cmd"] == 265 && (string)j["msgId"] == mine);
            Row(mine);

            // Recalling one's own message sends the peer a 330 and turns the stored row into type
            // "4" with the sender-side text.
            s.Form.bound.recallMsg(Conv, mine, "103,104");

            JObject told = s.Peer.Next(j => (int)j["cmd"] == 330 && (string)j["msgId"] == mine);
            Assert.Equal(Me, (long)told["senderId"]);
            MsgRecord r = Row(mine, x => x.Type == "4");
            Assert.Equal("你撤回了一条消息", r.Text);
            // The conversation list must also show the recall notice as the latest text.
            Assert.Equal("你撤回了一条消息", MsgChatDAL.GetAllConversations(Me).Single(c => c.ConversationId == Conv).Text);

            PeerText(theirs, "我也说错了");
            Row(theirs);
            PeerRecall(theirs);
            Assert.Equal("赵磊撤回了一条消息", Row(theirs, x => x.Type == "4").Text);
            Assert.Contains("赵磊撤回了一条消息", s.Page.Wait("callbackRecall(", theirs));
        }

        [Fact]
        public void ASendTheServerRefusesIsReportedAndNotStored()
        {
            string self = Id("self");

            // 只有自己一个收件人：服务器回 33032 result 0
            s.Form.msgManager.PrepareSendingMsgPeo("发给自己", Me.ToString(), Me.ToString(), "王芳", self, "0");

            Assert.NotNull(s.Page.Wait("sendFail(", self));
            // A timeout of 0 makes Wait check once (0/100 = 0, one round), so this only confirms
            // no sendSuccess was logged by now.
            Assert.Null(s.Page.Wait("sendSuccess(", self, 0));
            // The refused message must not be stored under the self conversation.
            Assert.DoesNotContain(MsgRecordsDAL.GetRecordsByConId("103_103", Me) ?? new List<MsgRecord>(), r => r.msgid == self);
        }

        [Fact]
        public void MessageForTheOpenConversationIsStoredRead()
        {
            string seen = Id("seen");
            // positionCon marks Conv as open, so incoming text is stored already read. finally
            // clears it with "" so later tests see a closed conversation.
            s.Form.bound.positionCon(Conv);
            try
            {
                PeerText(seen, "正开着");
                MsgRecord r = Row(seen);
                Assert.Equal("1", r.IsRead);
                Assert.Equal("1", r.AudioIsRead);
            }
            finally
            {
                s.Form.bound.positionCon("");
            }
        }

        /// <summary>一次登录供本类各测试共用：程序一方 + 原始客户端一方</summary>
        public sealed class Session : IDisposable
        {
            public StubServer Server;
            public MainForm Form;
            public Peer Peer;
            public readonly PageLog Page = new PageLog();
            /// <summary>
            /// Thread that owns the form and runs its message loop.
            /// </summary>
            private Thread ui;
            /// <summary>
            /// Set on the UI thread in Dispose and read by the loop; volatile so the loop sees the
            /// change.
            /// </summary>
            private volatile bool closed;

            public void Start(StubServer server)
            {
                // Later calls return here, so only the first test in a class performs the login.
                if (Server != null) return;
                Server = server;
                // Page starts collecting before login so no page call made during startup is
                // missed.
                Trace.Listeners.Add(Page);
                Peer = Peer.Login(server, "13800000004", "zhao123", "mobile", 1001);
                // 程序：登录窗口把口令换成 MD5 后登录（Login.cs:511），然后 111、同步通讯录、主窗口，网页的 getHeard / firstLoad
                TxlConstants.EntId = 1001;
                // The password is sent as an MD5 hex string, and the login must return 1.
                Assert.Equal(1, TxlNetManager.getInstance().login("127.0.0.1", server.TxlPort, "13800000003", Md5Hex("wang123")));
                TxlConstants.UserName = "王芳";
                CommonTxlManager cm = new CommonTxlManager(TxlNetManager.getInstance());
                Assert.True(cm.InitMsgToken());
                ContactManager contactM = new ContactManager(TxlNetManager.getInstance());
                contactM.SyncContact();
                // Waits up to 10 s for the contact sync to store contact 104, which later tests
                // use for names.
                for (int i = 0; i < 50 && ContactDAL.GetAllById(Me, "104").Count == 0; i++) Thread.Sleep(200);
                // Signalled once the form exists, so Start does not use Form before the UI thread
                // has built it.
                ManualResetEvent made = new ManualResetEvent(false);
                ui = new Thread(() =>
                {
                    Form = new MainForm(contactM, cm, "1", "1", null, null);
                    made.Set();
                    // 消息循环转到 Dispose 关了窗口为止：Mono 的 Application.ExitThread 把退出消息投给最先建界面的线程，不一定是这一个。
                    // Mono 的 X11 驱动在几个界面线程之间偶有竞态（集合被改），抛出后接着转
                    while (!closed) { try { Application.DoEvents(); } catch (InvalidOperationException) { } Thread.Sleep(20); }
                }) { IsBackground = true };
                // WinForms needs a single-threaded apartment on the thread that creates forms.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                made.WaitOne();
                // The same startup calls the page makes, after which the program opens its message
                // connection.
                Form.bound.getHeard();
                Form.bound.firstLoad();
                // Start returns only once the server reports Me online, so every test begins with
                // a live connection.
                Peer.Next(j => (int)j["cmd"] == 260 && (long)j["contactId"] == Me && (int)j["status"] == 1);
            }

            public void Dispose()
            {
                // Nothing to undo if Start never ran.
                if (Server == null) return;
                if (Form.msgManager != null)
                {
                    // 程序没有主动断开的路径：不再重连（status 1），再让服务器关掉连接
                    WSConnection conn = (WSConnection)typeof(WSManager).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form.msgManager.wsm);
                    conn.status = 1;
                    Form.msgManager.wsm.LoginStatus = 1;
                    Server.Get("/im/kick?contactId=" + Me + "&code=1000");
                }
                Peer.Dispose();
                // The form is disposed on its own thread. Setting closed there ends the loop, and
                // Join waits up to 5 s for the thread to finish.
                Form.Invoke(new Action(() =>
                {
                    Form.Dispose();
                    closed = true;
                }));
                ui.Join(5000);
                Trace.Listeners.Remove(Page);
                TxlNetManager.getInstance().closeConnection();
                // The static identity is reset so a later fixture in the same process starts
                // without a logged-in user.
                TxlConstants.ContactId = 0;
                TxlConstants.EntId = 0;
                TxlConstants.LoginToken = 0;
                TxlConstants.MsgServerToken = 0;
                TxlConstants.Mobile = null;
                TxlConstants.UserName = null;
            }
        }

        /// <summary>程序告诉网页的话（CefSharp 替身写到 Trace 的 "page: fn(args)"）</summary>
        public sealed class PageLog : TraceListener
        {
            private readonly List<string> lines = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message)
            {
                // Keeps only lines starting with "page: " and strips those six characters.
                if (message != null && message.StartsWith("page: ")) lock (lines) lines.Add(message.Substring(6));
            }

            public int Count(string fn)
            {
                // Counts captured calls whose text starts with fn, such as "lineStatus(".
                lock (lines) return lines.Count(l => l.StartsWith(fn));
            }

            /// <summary>等网页收到 fn(...含 part...)，返回那一行；等不到为 null</summary>
            public string Wait(string fn, string part, int ms = 15000)
            {
                // Polls every 100 ms for ms/100 + 1 rounds; the default 15000 gives 151 checks.
                // The lock guards against WriteLine adding lines from other threads.
                for (int i = 0; i <= ms / 100; i++)
                {
                    lock (lines)
                    {
                        string l = lines.FirstOrDefault(x => x.StartsWith(fn) && x.Contains(part));
                        if (l != null) return l;
                    }
                    Thread.Sleep(100);
                }
                return null;
            }
        }
    }
}
