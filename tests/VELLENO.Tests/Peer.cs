/*
 * Drives a raw WebSocket session against the stub server as a second chat client in tests. A TXL
 * login supplies the session values, and a background thread reads frames from then on. The thread
 * answers server pushes and offline batches on its own, then queues text frames as JSON and binary
 * frames as raw bytes. Test code waits on those queues through Next and Binary. All sends go
 * through one lock, so the receive thread's automatic receipts never overlap a send from the test
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using IPIProtocol.msg;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELLENO.Manager;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    /// <summary>原始 WebSocket 客户端（先经 TXL 登录取得会话）；服务器推送自动回执</summary>
    public sealed class Peer : IDisposable
    {
        private readonly ClientWebSocket ws = new ClientWebSocket();
        /// <summary>
        /// Text frames not yet taken by Next; the receive thread adds to it and the test thread
        /// consumes from it.
        /// </summary>
        private readonly BlockingCollection<JObject> texts = new BlockingCollection<JObject>();
        /// <summary>
        /// Text frames Next has already pulled off the queue without matching, kept so that a later
        /// Next with a different condition can still find them.
        /// </summary>
        private readonly List<JObject> seen = new List<JObject>();
        /// <summary>
        /// Binary frames in arrival order; Binary drops every frame it passes over, so a skipped
        /// frame is not seen again.
        /// </summary>
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        /// <summary>
        /// Every text frame ever received, kept under its own lock for Seen279; Next never removes
        /// from it.
        /// </summary>
        private readonly List<JObject> all = new List<JObject>();
        private readonly object sendLock = new object();
        /// <summary>
        /// Counter behind NextSeq; the first call returns 8001.
        /// </summary>
        private int seq = 8000;

        /// <summary>
        /// TxlConstants.EntId is set before login, and the URL is built from TxlConstants as they
        /// stand after both login and InitMsgToken have succeeded; the TXL connection is closed
        /// once the URL exists.
        /// </summary>
        public static Peer Login(StubServer server, string mobile, string password, string client, long entId)
        {
            TxlConstants.EntId = entId;
            Assert.Equal(1, TxlNetManager.getInstance().login("127.0.0.1", server.TxlPort, mobile, Md5Hex(password)));
            Assert.True(new CommonTxlManager(TxlNetManager.getInstance()).InitMsgToken());
            string url = "ws://" + TxlConstants.MsgServerIP + ":" + TxlConstants.MsgServerPort + "/im?contactId=" + TxlConstants.ContactId
                + "&entId=" + TxlConstants.EntId + "&mobile=" + mobile + "&token=" + TxlConstants.LoginToken + "&client=" + client;
            TxlNetManager.getInstance().closeConnection();
            return new Peer(url);
        }

        private Peer(string url)
        {
            // Waits at most ten seconds; the assertion below turns a slow or failed connect into a
            // test failure instead of a hang.
            ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(10000);
            Assert.Equal(WebSocketState.Open, ws.State);
            // Background thread so that a receive still blocked at test end does not keep the
            // process alive.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public int NextSeq()
        {
            return Interlocked.Increment(ref seq);
        }

        /// <summary>
        /// Runs on the background thread until the socket leaves the Open state or a receive or
        /// parse throws; either way it ends quietly and the queues just stop filling.
        /// </summary>
        private void Loop()
        {
            byte[] buf = new byte[1 << 16];
            List<byte> msg = new List<byte>();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // Fragments pile up in msg until EndOfMessage, so a frame larger than the 64
                    // KB buffer is still handled whole.
                    msg.AddRange(buf.Take(r.Count));
                    if (!r.EndOfMessage) continue;
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        JObject j = JObject.Parse(Encoding.UTF8.GetString(msg.ToArray()));
                        int cmd = (int)j["cmd"];
                        long push = (long?)j["seq"] ?? 0;
                        // Receipts go only to request commands (below 32768) whose seq is at least
                        // 1500000000; the reply uses command plus 32768, for example a push of 264
                        // is answered with 33032 carrying the same seq and result 1.
                        if (cmd < 32768 && push >= 1500000000) Send(new { cmd = cmd + 32768, seq = push, result = 1 });
                        lock (all) all.Add(j);
                        texts.Add(j);
                    }
                    else
                    {
                        // The command sits big-endian in the first four bytes, and only bytes 2
                        // and 3 are compared here, so 313 is matched when they hold 0x01 0x39.
                        if (msg.Count > 4 && (msg[2] << 8 | msg[3]) == 313)
                        {
                            // 离线消息：回执 33081
                            MediaImServerOfflineReq off = new MediaImServerOfflineReq();
                            off.readBody(msg.ToArray());
                            Send(new { cmd = 33081, seq = off.seq, conversationId = off.ConversationId, seqs = off.Seqs, result = 1 });
                        }
                        // Offline frames are still queued after their receipt, so tests can
                        // inspect them with Binary.
                        frames.Add(msg.ToArray());
                    }
                    msg.Clear();
                }
            }
            catch (Exception) { }
        }

        /// <summary>等一个符合条件的文本帧（先看收到而未取走的）</summary>
        public JObject Next(Func<JObject, bool> match, int ms = 20000)
        {
            // Earlier passed-over frames are checked first, so the oldest matching one wins.
            JObject j = seen.FirstOrDefault(match);
            if (j != null)
            {
                seen.Remove(j);
                return j;
            }
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // The remaining time is clamped at zero; after the deadline TryTake still returns
            // frames already queued and stops at the first empty poll.
            while (texts.TryTake(out j, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (match(j)) return j;
                seen.Add(j);
            }
            throw new TimeoutException("没有等到期望的帧；收到过：" + string.Join(" | ", seen.Select(x => x.ToString(Formatting.None))));
        }

        /// <summary>收到过的 279 里这个群的成员（逗号分隔）</summary>
        public string Seen279(string gid)
        {
            // Each 279 frame for the group becomes its member ids joined by commas, and frames are
            // joined by "|"; two frames with members [1,2] and [3] give "1,2|3".
            lock (all) return string.Join("|", all.Where(j => (int)j["cmd"] == 279 && ((long)j["groupId"]).ToString() == gid).Select(j => string.Join(",", j["members"].Select(x => (long)x))));
        }

        /// <summary>
        /// Waits up to 20 seconds for a frame whose big-endian first four bytes equal cmd and that
        /// match accepts.
        /// </summary>
        private byte[] Binary(int cmd, Func<byte[], bool> match)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            byte[] f;
            while (frames.TryTake(out f, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (((f[0] << 24) | (f[1] << 16) | (f[2] << 8) | f[3]) == cmd && match(f)) return f;
            }
            throw new TimeoutException("没有等到二进制帧 " + cmd);
        }

        /// <summary>等固定群 msgid 的消息（314），并回执</summary>
        public GroupChatReqMsg GroupItem(long groupId, string msgid)
        {
            SendStaticGroupMsgReq q = new SendStaticGroupMsgReq();
            // The predicate reparses q for every candidate frame, so when Binary returns, q holds
            // the frame that matched.
            Binary(314, f =>
            {
                q = new SendStaticGroupMsgReq();
                q.readBody(f);
                return q.groupId == groupId && q.list.Any(x => x.msgid == msgid);
            });
            // The receipt lists the seq of every item in that frame, not only the requested msgid.
            Send(new { cmd = 33082, groupId = groupId.ToString(), seqs = q.list.Select(x => (int)x.seq).ToArray(), result = 1 });
            return q.list.First(x => x.msgid == msgid);
        }

        /// <summary>等这个群的系统通知（281）</summary>
        public StaticGroupXT Notice(long groupId)
        {
            StaticGroupXTReqMsg q = new StaticGroupXTReqMsg();
            Binary(281, f =>
            {
                q = new StaticGroupXTReqMsg();
                q.readBody(f);
                return q.groupId == groupId;
            });
            // Only the first notice item of the matched frame is returned.
            return q.list[0];
        }

        public void GroupText(long groupId, string text, string msgid)
        {
            byte[] content = Encoding.UTF8.GetBytes(text);
            // The frame and its single item each draw their own sequence number.
            SendStaticGroupMsgReq q = new SendStaticGroupMsgReq { cmd = 314, seq = (uint)NextSeq(), groupId = groupId, imCount = 1 };
            q.list.Add(new GroupChatReqMsg { seq = (uint)NextSeq(), type = 0, senderId = 302, sendTime = DateTime.Now.ToString(), imgType = "", content = content, count = content.Length, msgid = msgid });
            byte[] b = q.writeBody();
            // Sent as binary under sendLock, like Send, because ClientWebSocket allows only one
            // send in progress at a time.
            lock (sendLock) ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000);
            // Waits for the first 33082 text frame with result 1, whatever its seq.
            Next(j => (int)j["cmd"] == 33082 && (int)j["result"] == 1);
        }

        /// <summary>单聊文字（264），等服务器的 33032</summary>
        public void Text(string conv, string text, string msgid, long a, long b)
        {
            int sq = NextSeq();
            // The recipients are "3_" plus each party id, and managerId is b.
            Send(new { cmd = 264, seq = sq, content = text, managerId = b, conversationId = conv, conversationIdNew = "", recipientIds = new[] { "3_" + a, "3_" + b }, token = 1, msgid, model = 0 });
            // The server's answer is matched by the seq just sent and must report result 1.
            Assert.Equal(1, (int)Next(j => (int)j["cmd"] == 33032 && (int)j["seq"] == sq)["result"]);
        }

        public void Send(object o)
        {
            byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o));
            lock (sendLock) ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        public void Dispose()
        {
            // Close gets three seconds and any failure is ignored; Dispose afterwards makes the
            // pending receive fail, which ends Loop.
            try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(3000); } catch (Exception) { }
            ws.Dispose();
        }
    }
}
