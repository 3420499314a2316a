/*
 * Tests media and file transfer between the program's user (103) and a hand-driven peer (104):
 * images, voice, video, file offers, resumed uploads, cancelled downloads, refusals and links
 * opened on the desktop. Each test acts through the MainForm's bound object or its managers. It
 * then checks three things: frames the peer receives, rows stored through MsgRecordsDAL, and page
 * calls collected in Session.Page. The peer's side is written by hand: JSON through Peer.Send,
 * binary 311 frames on Peer's own socket, and file-protocol frames on raw TCP streams through
 * Write and Read. All tests share one logged-in Session, so every id is made unique and every wait
 * is a bounded poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IPILib.Controls;
using IPIProtocol.file;
using IPIProtocol.msg;
using IPIUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELLENO.DAL;
using VELLENO.Forms;
using VELLENO.Helper;
using VELLENO.Manager;
using VELLENO.Model;
using Xunit;

namespace VELLENO.Tests
{
    /// <summary>
    /// 图片语音、文件、视频、OA 链接。程序是王芳(103)：MessagingTests 的会话（程序自己的登录、MainForm、getHeard/firstLoad），
    /// 赵磊(104) 是原始 WebSocket 客户端；他的二进制帧（311）和文件协议由测试按程序自己的协议类写出。
    /// </summary>
    [Collection("stub server")]
    public class MediaFileTests : IClassFixture<MessagingTests.Session>
    {
        /// <summary>
        /// Me and Peer are contact ids. Conv is the id of their one-to-one conversation, used both
        /// in the frames sent and as the key for reading stored records back.
        /// </summary>
        private const long Me = 103, Peer = 104;
        private const string Conv = "103_104";
        private readonly MessagingTests.Session s;

        /// <summary>
        /// xUnit hands every test the same Session instance, and Start returns at once after its
        /// first call, so all tests run on a single login.
        /// </summary>
        public MediaFileTests(StubServer server, MessagingTests.Session session)
        {
            s = session;
            s.Start(server);
        }

        /// <summary>
        /// Counter shared by every test in the class. It is incremented atomically, so two ids made
        /// in the same second still differ.
        /// </summary>
        private static int n;

        /// <summary>数字的消息 id（senderCancelFile 按数字解析）</summary>
        private static string Id()
        {
            // At 14:05:09 with the counter moving to 3, this gives "1405093". The result is all
            // digits, so the resume test can pass it through long.Parse.
            return DateTime.Now.ToString("HHmmss") + Interlocked.Increment(ref n);
        }

        /// <summary>
        /// Looks for the first stored record in conv that matches match, polling 75 times at 200 ms
        /// (about 15 s). A null list from the DAL counts as empty, and the method returns null if
        /// nothing matches in time.
        /// </summary>
        private static MsgRecord Row(string conv, Func<MsgRecord, bool> match)
        {
            for (int i = 0; i < 75; i++)
            {
                MsgRecord r = (MsgRecordsDAL.GetRecordsByConId(conv, Me) ?? new List<MsgRecord>()).FirstOrDefault(match);
                if (r != null) return r;
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>
        /// Takes the first file-message record stored for sourceid and deserializes its Content
        /// bytes. Indexing [0] throws if no record exists yet, so callers use it only after the
        /// page has shown that file's status.
        /// </summary>
        private static ChatBoxContent Content(long sourceid)
        {
            return (ChatBoxContent)NetBits.BytesToObject(MsgRecordsDAL.SelectFilePath(sourceid, Me)[0].Content);
        }

        /// <summary>
        /// Writes a 40×30 JPEG filled with one colour into the temp directory and returns its path.
        /// The inbound-image test later checks for the width 40 to confirm the full image, not a
        /// thumbnail, was saved.
        /// </summary>
        private static string Jpeg(string name, Color c)
        {
            string file = Path.Combine(Path.GetTempPath(), name);
            using (Bitmap b = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(file, ImageFormat.Jpeg);
            }
            return file;
        }

        /// <summary>赵磊发一个 311（Peer 只发文本帧，二进制帧走它的同一条连接）</summary>
        private void PeerMedia(uint type, byte[] content, string msgid, uint second = 0)
        {
            // Type 2 is sent with imgType "jpg" and any other type with an empty one. recipientIds
            // lists both parties in "3_" form, idCount matches that list, and count is the content
            // length.
            MediaImClientReq m = new MediaImClientReq
            {
                cmd = 311, seq = (uint)s.Peer.NextSeq(), token = 1, managerId = (uint)Peer, conversationId = Conv, recipientIds = new[] { "3_" + Peer, "3_" + Me },
                idCount = 2, type = type, imgType = type == 2 ? "jpg" : "", second = second, content = content, count = content.Length, msgid = msgid
            };
            byte[] b = m.writeBody();
            // The binary frame goes through Peer's private socket, found by reflection. It is sent
            // while holding Peer's sendLock so it cannot interleave with a text frame Peer is
            // writing on the same connection.
            FieldInfo ws = typeof(Peer).GetField("ws", BindingFlags.NonPublic | BindingFlags.Instance);
            object gate = typeof(Peer).GetField("sendLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Peer);
            lock (gate) ((ClientWebSocket)ws.GetValue(s.Peer)).SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000);
            // The server acknowledges with cmd 33079 carrying the same seq, and the test requires
            // result 1.
            Assert.Equal(1, (int)s.Peer.Next(j => (int)j["cmd"] == 33079 && (uint)j["seq"] == m.seq)["result"]);
        }

        /// <summary>赵磊发文件请求（291 opttype 0），返回服务器给的 sourceid</summary>
        private long PeerOffer(string name, int length, string msgid)
        {
            // The seq is kept so the server's 33059 reply to this request can be matched and its
            // sourceid read.
            int seq = s.Peer.NextSeq();
            s.Peer.Send(new { cmd = 291, seq, recipientIds = new[] { "3_" + Me }, senderId = Peer, sendTime = DateTime.Now.ToString("yyyyMMddHHmmss"), blockLength = 1048576,
                conversationId = Conv, fileLength = length, fileName = name, opttype = 0, serverInfo = "", sourceid = 0, token = 1, msgId = msgid });
            long sid = (long)s.Peer.Next(j => (int)j["cmd"] == 33059 && (int)j["seq"] == seq)["sourceid"];
            // Waiting until the page has been told about this sourceid makes sure the program has
            // registered the offer before the test accepts, refuses or cancels it.
            Assert.NotNull(s.Page.Wait("WEBFileMsg(", sid.ToString()));
            return sid;
        }

        private static void Write(NetworkStream ns, FileBaseMsg m, int split = 0)
        {
            // With split 0 the whole frame goes out in one write. With split > 0 the first split
            // bytes go alone, are flushed, and are followed by a 300 ms pause before the rest.
            byte[] f = m.writeObject();
            if (split > 0)
            {
                // 帧头分两段到达（TCP 随时可能这样切开）
                ns.Write(f, 0, split);
                ns.Flush();
                Thread.Sleep(300);
            }
            ns.Write(f, split, f.Length - split);
        }

        private static T Read<T>(NetworkStream ns, T m) where T : FileBaseMsg
        {
            // Every frame starts with a 12-byte head. Read loops because NetworkStream.Read may
            // return fewer bytes than asked for.
            byte[] head = new byte[12];
            for (int o = 0; o < 12; ) o += ns.Read(head, o, 12 - o);
            // The first int of the head is the total frame length, head included. The head is
            // copied to the front of frame so readObject sees the whole frame.
            byte[] frame = new byte[NetBits.getInt(head, 0)];
            Buffer.BlockCopy(head, 0, frame, 0, 12);
            for (int o = 12; o < frame.Length; ) o += ns.Read(frame, o, frame.Length - o);
            m.readObject(frame);
            return m;
        }

        [Fact]
        public void ImagesAndVoiceGoOutAs311AndAPeersImageIsStoredWithItsThumbnail()
        {
            // Separate ids for the outgoing image, the outgoing voice, the group voice and the
            // incoming image.
            string img = Id(), voice = Id(), group = Id(), theirs = Id();

            s.Form.bound.sendImagePeo(Jpeg("v7-out.jpg", Color.SteelBlue), Me.ToString(), Peer.ToString(), "赵磊", img, "0", "1");
            Assert.NotNull(s.Page.Wait("sendSuccess(", img));
            // Images are stored with type "2".
            Assert.Equal("2", Row(Conv, r => r.msgid == img).Type);

            // 录音（MCI 替身写出 WAV），发给赵磊；网页只知道文件名，单聊和讨论组都只传它。
            s.Form.bound.openAudio();
            Thread.Sleep(1200);
            s.Form.bound.stopAudio("1");
            // The file name is the text between the first two double quotes of the startAduio page
            // call that mentions "IPIOAudio". It must also exist under
            // Application.StartupPath/Audio.
            string name = s.Page.Wait("startAduio(", "IPIOAudio").Split('"')[1];
            Assert.True(File.Exists(Path.Combine(Application.StartupPath, "Audio", name)));
            s.Form.bound.sendAudioPeo(Me.ToString(), Peer.ToString(), "赵磊", voice, "0", "1", name);
            Assert.NotNull(s.Page.Wait("sendSuccess(", voice));
            // Voice messages are stored with type "1". The group send below reuses the same file
            // under a "g-" conversation with members 103, 104 and 101.
            Assert.Equal("1", Row(Conv, r => r.msgid == voice).Type);
            s.Form.bound.sendAudioGro("", "g-" + group, Me.ToString(), "103,104,101", "讨论组", group, "0", name, "1");
            Assert.NotNull(s.Page.Wait("sendSuccess(", group));

            // The inbound image must be stored with type "2". cb.Text names the saved file under
            // BaseDirectory/img, and a second file with "_s.jpg" after the same base name must
            // exist next to it.
            PeerMedia(2, File.ReadAllBytes(Jpeg("v7-in.jpg", Color.OrangeRed)), theirs);
            Assert.NotNull(s.Page.Wait("pushContactMessage(", theirs));
            MsgRecord got = Row(Conv, r => r.msgid == theirs);
            ChatBoxContent cb = (ChatBoxContent)NetBits.BytesToObject(got.Content);
            Assert.Equal("2", got.Type);
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", cb.Text);
            Assert.True(File.Exists(saved));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", Path.GetFileNameWithoutExtension(cb.Text) + "_s.jpg")));
            using (Image i = Image.FromFile(saved)) Assert.Equal(40, i.Width);

            // 讨论组里的图片，成员都不在本地通讯录（别的企业的同事）
            string far = Id();
            // Goes straight into wsm.doDeliver, bypassing the server, as a 312 from senders 201
            // and 202 that are not in the local contacts. The test passes only if it still reaches
            // the page.
            s.Form.msgManager.wsm.doDeliver(new MediaImServerReq { cmd = 312, Seq = 1, SenderId = 201, ConversationId = "g-" + far, RecipientIds = new[] { "3_201", "3_202" },
                Type = 2, Content = File.ReadAllBytes(Jpeg("v7-far.jpg", Color.Gold)), Msgid = far }.writeBody());
            Assert.NotNull(s.Page.Wait("pushContactMessage(", far));
        }

        [Fact]
        public void AcceptedOfferGoesThroughTheFileServerWhenThePeerCannotBeReached()
        {
            string file = Path.Combine(Path.GetTempPath(), "v7-offer.bin"), msgid = Id();
            // 1,500,000 bytes is more than one 1048576-byte block. Seed 7 keeps the content the
            // same on every run.
            byte[] data = new byte[1500000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(file, data);
            // 网页拿到的是程序给它的 Windows 式路径（CommonManager.Win）
            string result = JsonConvert.SerializeObject(new { conversationId = Conv, members = Peer.ToString(), msgid, IsStaticGroup = 0, IsOnLine = 1 });
            s.Form.bound.dragDrop(result, file.Replace('/', '\\'), "10", "0", "1", "");

            // The program's own 291 with opttype 0 is the offer. The test reads from it the
            // sourceid used in every later step.
            JObject offer = s.Peer.Next(j => (int)j["cmd"] == 291 && (string)j["msgId"] == msgid);
            long sid = (long)offer["sourceid"];
            Assert.Equal(0, (int)offer["opttype"]);
            Assert.Equal(1500000L, (long)offer["fileLength"]);
            // Binding to port 0 gets a free port. Stopping the listener straight away leaves
            // serverInfo pointing at a port nobody listens on, so the program's direct connection
            // fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            s.Peer.Send(new { cmd = 291, seq = s.Peer.NextSeq(), recipientIds = new[] { "3_" + Me, "3_" + Peer }, senderId = Peer, sendTime = "", blockLength = 1048576, conversationId = Conv,
                fileLength = data.Length, fileName = "v7-offer.bin", opttype = 1, serverInfo = "127.0.0.1:" + port, sourceid = sid, token = 1, msgId = "", fileTransPointers = new object[0] });

            // 连不上对方：状态 2，改传文件服务器，再用 292 叫对方去下载
            Assert.NotNull(s.Page.Wait("WEBFileFail(\"2\"", sid.ToString()));
            // Allows up to 30 s for the 292 notice, which must be addressed to Peer.
            JObject notice = s.Peer.Next(j => (int)j["cmd"] == 292 && (long)j["sourceid"] == sid, 30000);
            Assert.Equal(Peer, (long)notice["recipientId"]);
            Assert.NotNull(s.Page.Wait("WEBFileFail(\"5\"", sid.ToString(), 30000));
            // The stub server's log must show the whole 1,500,000 bytes uploaded, and the stored
            // status must end at 5.
            Assert.Contains(sid + "（v7-offer.bin，1500000 字节）上传完成", s.Server.Log);
            Assert.Equal(5, Content(sid).status);
        }

        [Fact]
        public void APeerUploadAfterAcceptIsReassembledEvenWhenAFrameHeaderArrivesInTwoPieces()
        {
            // 25000 bytes fits in one 1048576-byte block, so the offer declares blockCount 1. The
            // quote in the file name is carried through to the page call checked below.
            byte[] data = new byte[25000];
            new Random(9).NextBytes(data);
            long sid = PeerOffer("v7-p2p's.bin", data.Length, Id());

            s.Form.bound.refuseOrAgreeFile("104,103", sid.ToString(), "1", Me.ToString(), "v7-p2p's.bin");
            // The program accepts with a 291 whose opttype is 1. Its serverInfo holds "host:port"
            // of the program's own receiver, which the test connects to as the uploader.
            string[] at = ((string)s.Peer.Next(j => (int)j["cmd"] == 291 && (long)j["sourceid"] == sid && (int)j["opttype"] == 1)["serverInfo"]).Split(':');
            using (TcpClient c = new TcpClient(at[0], int.Parse(at[1])) { ReceiveTimeout = 20000 })
            {
                NetworkStream ns = c.GetStream();
                ArrayList table = new ArrayList { new BlockList { blockId = 0 } };
                // A split of 6 sends half of the 12-byte head first, so the receiver must wait for
                // the rest before parsing the frame.
                Write(ns, new FileInfoRequest(FileInfoRequest.CMD) { seq = 1, sourceid = sid, fileLength = data.Length, fileName = "v7-p2p's.bin", blockLength = 1048576, blockCount = 1, blockTable = table, conversationid = Conv }, 6);
                Assert.Equal(0, Read(ns, new FileInfoResponse(0)).result);
                // Sends 10240-byte chunks at positions 0, 10240 and 20480; the last one is 4520
                // bytes. seq 2+p is unique per chunk, and each chunk needs result 0 before the
                // next is sent.
                for (int p = 0; p < data.Length; p += 10240)
                {
                    Write(ns, new FileUpLoadRequest(FileUpLoadRequest.CMD) { seq = (uint)(2 + p), sourceid = sid, blockId = 0, position = p, filedata = data.Skip(p).Take(10240).ToArray() });
                    Assert.Equal(0, Read(ns, new FileUpLoadResponse(0)).result);
                }
                // Status 8 appears only after the last chunk is in.
                Assert.NotNull(s.Page.Wait("WEBFileFail(\"8\"", sid.ToString()));
            }
            // 网页按对象字面量读收到的文件名（单引号、键不加引号）
            string named = s.Page.Wait("WEBFileName(", sid.ToString());
            // Substring(12, Length-13) drops the 12 characters of "WEBFileName(" and the closing
            // ")". What remains is a JSON string literal holding the object, which JObject.Parse
            // reads despite its single quotes and unquoted keys.
            string name = (string)JObject.Parse(JsonConvert.DeserializeObject<string>(named.Substring(12, named.Length - 13)))["FileName"];
            // The file must be saved under the folder dicPath records for this sourceid, byte for
            // byte equal to what was uploaded.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(s.Form.dicPath[sid.ToString()], name)));
            Assert.Equal(8, Content(sid).status);
        }

        [Fact]
        public void AResumedUploadSendsTheBlocksTheReceiversTableLeavesOut()
        {
            string file = Path.Combine(Path.GetTempPath(), "v7-resume.bin"), msgid = Id();
            // 2,500,000 bytes makes three 1048576-byte blocks: two full ones and a last block of
            // 402,848 bytes.
            byte[] data = new byte[2500000];
            new Random(5).NextBytes(data);
            File.WriteAllBytes(file, data);
            s.Form.bound.dragDrop(JsonConvert.SerializeObject(new { conversationId = Conv, members = Peer.ToString(), msgid, IsStaticGroup = 0, IsOnLine = 1 }), file.Replace('/', '\\'), "10", "0", "1", "");
            long sid = (long)s.Peer.Next(j => (int)j["cmd"] == 291 && (string)j["msgId"] == msgid)["sourceid"];
            // 赵磊的接收端（测试在听）：续传时块表只记着块 0 已收完、块 2 未收，块 1 没列
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            s.Peer.Send(new { cmd = 291, seq = s.Peer.NextSeq(), recipientIds = new[] { "3_" + Me, "3_" + Peer }, senderId = Peer, sendTime = "", blockLength = 1048576, conversationId = Conv,
                fileLength = data.Length, fileName = "v7-resume.bin", opttype = 1, serverInfo = "127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port, sourceid = sid, token = 1, msgId = "", fileTransPointers = new object[0] });
            using (TcpClient c = l.AcceptTcpClient())
            {
                c.ReceiveTimeout = 20000;
                NetworkStream ns = c.GetStream();
                FileInfoRequest q = Read(ns, new FileInfoRequest(0));
                // Block 0's uploadPosition equals the block length, so it is complete. Block 2
                // starts at 0 and block 1 is absent. The test expects every byte after the first
                // 1048576 to be sent.
                ArrayList table = new ArrayList { new BlockList { blockId = 0, uploadPosition = 1048576 }, new BlockList { blockId = 2 } };
                Write(ns, new FileInfoResponse(FileInfoResponse.CMD) { seq = q.seq, sourceid = sid, blockCount = 3, blockLength = 1048576, blockTable = table, conversationid = Conv });
                byte[] got = new byte[data.Length];
                // left starts at 2,500,000 − 1,048,576 = 1,451,424 and drops by each chunk's
                // length. Each chunk is placed at blockId × 1048576 + position and acknowledged
                // with its own seq and blockId.
                for (int left = data.Length - 1048576; left > 0; )
                {
                    FileUpLoadRequest u = Read(ns, new FileUpLoadRequest(0));
                    Buffer.BlockCopy(u.filedata, 0, got, u.blockId * 1048576 + (int)u.position, u.filedata.Length);
                    left -= u.filedata.Length;
                    Write(ns, new FileUpLoadResponse(FileUpLoadResponse.CMD) { seq = u.seq, sourceid = sid, blockId = u.blockId });
                }
                // Only the part after block 0 is compared, since block 0 was never sent.
                Assert.Equal(data.Skip(1048576), got.Skip(1048576));
                Assert.NotNull(s.Page.Wait("WEBFileFail(\"5\"", sid.ToString()));
            }
            l.Stop();
        }

        [Fact]
        public void AResumedOfferCarriesItsSourceidAndItsReplyKeepsAQuoteInThePath()
        {
            // The path carries a quote and backslashes, which must come back unchanged in the
            // reply's filepathname.
            string file = Path.Combine(Path.GetTempPath(), "v7-it's.bin").Replace('/', '\\');
            File.WriteAllBytes(file, new byte[3000]);
            // Any digit-only value works as sourceid here. Id supplies a fresh one.
            long sid = long.Parse(Id());
            // 网页按对象字面量读回复（单引号、键不加引号）
            JObject r = JObject.Parse(s.Form.fsManager.continuesend(sid, file, Conv, new[] { "3_" + Peer }, (int)Me));
            Assert.Equal(file, (string)r["filepathname"]);
            Assert.Equal("True", (string)r["result"]);
            // dicFileMsg is keyed by the sourceid as a string, and the stored entry must carry the
            // same number.
            Assert.Equal(sid, s.Form.dicFileMsg[sid.ToString()].sourceid);
        }

        [Fact]
        public void CancellingADownloadClosesItsConnectionAlsoAfterARestart()
        {
            long sid = PeerOffer("v7-dl.bin", 20000, Id());
            // 赵磊已在文件服务器登记了这个文件，数据还没传：下载连着等数据
            using (TcpClient up = new TcpClient("127.0.0.1", s.Server.FilePort))
            {
                // The file is registered with an empty block table and no data is ever sent. This
                // keeps the program's download connected and waiting, so closing it is a real
                // cancel.
                Write(up.GetStream(), new FileInfoRequest(FileInfoRequest.CMD) { seq = 1, sourceid = sid, fileLength = 20000, fileName = "v7-dl.bin", blockLength = 1048576, blockCount = 1, blockTable = new ArrayList(), conversationid = Conv });
                Read(up.GetStream(), new FileInfoResponse(0));
            }
            // Accepting again after a cancel checks that the restarted download also closes.
            for (int i = 1; i <= 2; i++)
            {
                s.Form.bound.tempRefuseOrAgreeFile("104,103", sid.ToString(), "1", Peer.ToString(), "v7-dl.bin", Conv);
                // Splitting the log on the download marker for sid gives one piece more than the
                // number of downloads logged. The loop waits up to 10 s until at least i downloads
                // are recorded.
                for (int k = 0; k < 100 && s.Server.Log.Split(new[] { "下载 " + sid + "（" }, StringSplitOptions.None).Length <= i; k++) Thread.Sleep(100);
                Thread.Sleep(500);
                // 取消：连接关掉，接收缓存随之释放
                s.Form.frManager.closed(sid.ToString());
                // After closed, frManager must hold no receive buffer for the sourceid.
                Assert.False(s.Form.frManager.memMap.ContainsKey(sid.ToString()));
            }
        }

        [Fact]
        public void ARefusalReachesTheSenderAndAnAnswerOnAnotherDeviceMarksTheOffer()
        {
            long refused = PeerOffer("v7-no.txt", 10, Id());
            // Answer "2" refuses. The peer must receive a 291 with opttype 2, and the offer is
            // stored with status 7.
            s.Form.bound.refuseOrAgreeFile("104,103", refused.ToString(), "2", Me.ToString(), "v7-no.txt");
            Assert.Equal(2, (int)s.Peer.Next(j => (int)j["cmd"] == 291 && (long)j["sourceid"] == refused)["opttype"]);
            Assert.NotNull(s.Page.Wait("WEBFileFail(\"7\"", refused.ToString()));
            Assert.Equal(7, Content(refused).status);

            // 同一账号的手机（同一登录会话，client=mobile）拒收下一个文件：电脑上收到 290
            string url = "ws://" + TxlConstants.MsgServerIP + ":" + TxlConstants.MsgServerPort + "/im?contactId=" + Me + "&entId=1001&token=" + TxlConstants.LoginToken + "&client=mobile";
            // The phone connection is created through Peer's non-public constructor with a URL
            // marked client=mobile, using the same contactId and token as the program.
            using (Peer phone = (Peer)Activator.CreateInstance(typeof(Peer), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { url }, null))
            {
                long other = PeerOffer("v7-phone.txt", 10, Id());
                // The refusal is sent from the phone as Me, with opttype 2. The desktop must mark
                // the offer with status 14 even though it did not answer it.
                phone.Send(new { cmd = 291, seq = phone.NextSeq(), recipientIds = new[] { "3_" + Peer, "3_" + Me }, senderId = Me, sendTime = "", blockLength = 1048576, conversationId = Conv,
                    fileLength = 10, fileName = "v7-phone.txt", opttype = 2, serverInfo = "", sourceid = other, token = 1, msgId = "", fileTransPointers = new object[0] });
                Assert.NotNull(s.Page.Wait("WEBFileFail(\"14\"", other.ToString()));
                Assert.Equal(14, Content(other).status);
            }
        }

        [Fact]
        public void AVideoInviteAndASmallVideoFromAPhoneShowInTheChatAndThePlayerOpens()
        {
            string video = Id(), clip = Path.Combine(Path.GetTempPath(), "v7-clip.mp4");
            // An eight-byte file for openVideo to hand to the player.
            File.WriteAllBytes(clip, new byte[] { 0, 0, 0, 24, 102, 116, 121, 112 });
            // Only rows with an OccureTime after start count. The one-second margin lets a row
            // stamped in the same second as the send still pass.
            DateTime start = DateTime.Now.AddSeconds(-1);
            s.Peer.Send(new { cmd = 301, seq = s.Peer.NextSeq(), senderId = Peer, recipientId = Me, content = "video start yes" });
            Assert.NotNull(Row(Conv, x => x.Type == "7" && x.OccureTime > start));

            // The 311 content for type 7 is this JSON. The key "contant" holds a base64 JPEG
            // preview, and sourceid, fileLength and blockLength describe the clip.
            string json = JsonConvert.SerializeObject(new { fileName = "v7-clip.mp4", contant = Convert.ToBase64String(File.ReadAllBytes(Jpeg("v7-pre.jpg", Color.Teal))), sourceid = 4242, fileLength = 8, blockLength = 1048576 });
            PeerMedia(7, Encoding.UTF8.GetBytes(json), video, 3);
            MsgRecord r = Row(Conv, x => x.msgid == video);
            ChatBoxContent cb = (ChatBoxContent)NetBits.BytesToObject(r.Content);
            // A type 7 upload is stored with type "8". The value passed as second comes back as
            // AudioTime, and the preview is saved as img/v7-clip.jpg.
            Assert.Equal("8", r.Type);
            Assert.Equal("3", cb.AudioTime);
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "v7-clip.jpg")));

            s.Form.bound.openVideo(clip);
            Video player = null;
            // Forms may only be enumerated on the UI thread, so each check runs through Invoke, up
            // to 50 tries 100 ms apart.
            for (int i = 0; i < 50 && player == null; i++, Thread.Sleep(100))
                s.Form.Invoke(new Action(() => player = Application.OpenForms.OfType<Video>().FirstOrDefault()));
            Assert.NotNull(player);
            // VideoStatus is read and the player closed on the UI thread, which owns both.
            s.Form.Invoke(new Action(() => { Assert.Equal(1, s.Form.VideoStatus); player.Close(); }));
        }

        [Fact]
        public void OaEntriesAndAReceivedFileOpenInTheDesktopOpenerWithASingleSignOnToken()
        {
            // Puts a script named xdg-open first on PATH. It appends its arguments to seen.txt, so
            // every open the program makes leaves one line. PATH is restored in finally.
            string dir = Path.Combine(Path.GetTempPath(), "v7-opener"), seen = Path.Combine(dir, "seen.txt");
            Directory.CreateDirectory(dir);
            // Removing an old seen.txt lets the line count start from zero.
            File.Delete(seen);
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$@\" >> " + seen + "\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                s.Form.bound.skipContextPath(Path.Combine(dir, "xdg-open"));  // 不是网址：不打开
                s.Form.bound.sendEmail("mailAction.do?m=write");           // TXL 600 的令牌
                OALinkUtil.openMail(s.Form.msgManager, s.Form);            // WS 605 的令牌
                s.Form.bound.openFile("/tmp/v7-opener/seen.txt", "2");
                s.Form.bound.openFileSys(dir);                             // 设置页的“打开文件夹”
                // Four opens are expected: the mail link, the OA mail link, the file and the
                // folder. The non-URL path passed to skipContextPath must not appear.
                for (int i = 0; i < 50 && (!File.Exists(seen) || File.ReadAllLines(seen).Length < 4); i++) Thread.Sleep(200);
                string[] urls = File.ReadAllLines(seen);
                Assert.Equal(4, urls.Length);
                Assert.Contains("/tmp/v7-opener/seen.txt", urls);
                Assert.Contains(dir, urls);
                Assert.DoesNotContain(Path.Combine(dir, "xdg-open"), urls);
                // Every http line must carry an SSO token, and asking the stub server for that
                // path must name the logged-in user.
                foreach (string u in urls.Where(x => x.StartsWith("http")))
                {
                    Assert.Contains("/sso.action?token=", u);
                    Assert.Contains("用户：王芳", s.Server.Get(u.Substring(u.IndexOf("/sso.action"))));
                }
                // At least one of the opened links must lead to a page containing "c3l_main_sjx".
                Assert.Contains(urls.Where(x => x.StartsWith("http")), u => s.Server.Get(u.Substring(u.IndexOf("/sso.action"))).Contains("c3l_main_sjx"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
