// 替身：厂商的 IM 消息服务器（WebSocket，--ws 端口，路径 /im?contactId=..&entId=..&mobile=..&token=..&client=pc）。
// token 须是 TXL 登录（113/115）得到的会话，且属于该联系人与企业。同一联系人同一种客户端只留一个连接：
// 后来的登录把先前的以 1008 "重复登录" 关掉。文本帧为 JSON（成员名即键），二进制帧 289/311/312/313/314/281
// 用客户端协议源码的 writeBody/readBody；应答命令字 = 请求 + 32768，带请求的 seq；服务器推送的 seq 从 1500000000 起，
// 不会与客户端待应答的 seq 相撞。聊天消息在收件人回执前留在发件箱，不在线则上线时以 313（单聊/讨论组）、
// 314（固定群）成批补发；其它推送不在线时攒着上线再发。状态只在内存里。
// 301（手机发起的视频通话邀请）原样转给 recipientId。
// 测试用：GET /im/kick?contactId=..&code=1002&reason=.. 以指定关闭码断开该联系人的连接。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using IPIProtocol.msg;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public static class WsServer
    {
        public static void MapWs(WebApplication app, Store store, Options opt)
        {
            ImHub hub = new ImHub(store);
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
            app.Map("/im", async ctx =>
            {
                if (ctx.Connection.LocalPort != opt.WsPort || !ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                await hub.Accept(ctx);
            });
            app.MapGet("/im/kick", (long contactId, int? code, string reason) => hub.Kick(contactId, code ?? 1002, reason ?? ""));
            app.Lifetime.ApplicationStopping.Register(hub.Shutdown);
        }
    }

    /// <summary>一个 WebSocket 连接；发送经队列由单独的任务写出，发送方不阻塞</summary>
    public class WsSession
    {
        private sealed class Frame
        {
            public WebSocketMessageType Type;
            public byte[] Data;
            public int Code;
            public string Reason;
        }

        public long ContactId, EntId;
        /// <summary>查询串 client（pc、mobile…）；状态推送里的 type：2 PC，1 其它</summary>
        public string Client, Name;
        public int ClientType;
        public Session Login;
        /// <summary>被同一账号的新登录顶掉</summary>
        public bool Replaced;
        public readonly WebSocket Socket;
        public readonly Task Writer;
        private readonly Channel<Frame> queue = Channel.CreateUnbounded<Frame>(new UnboundedChannelOptions { SingleReader = true });

        public WsSession(WebSocket ws)
        {
            Socket = ws;
            Writer = Task.Run(WriteLoop);
        }

        public void Send(object json)
        {
            queue.Writer.TryWrite(new Frame { Type = WebSocketMessageType.Text, Data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json)) });
        }

        public void SendBinary(byte[] data)
        {
            queue.Writer.TryWrite(new Frame { Type = WebSocketMessageType.Binary, Data = data });
        }

        public void Close(int code, string reason)
        {
            queue.Writer.TryWrite(new Frame { Type = WebSocketMessageType.Close, Code = code, Reason = reason });
        }

        public void Finish()
        {
            queue.Writer.TryComplete();
        }

        private async Task WriteLoop()
        {
            try
            {
                await foreach (Frame f in queue.Reader.ReadAllAsync())
                {
                    if (f.Type == WebSocketMessageType.Close)
                    {
                        if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
                        {
                            await Socket.CloseOutputAsync((WebSocketCloseStatus)f.Code, f.Reason, CancellationToken.None);
                        }
                        break;
                    }
                    await Socket.SendAsync(new ArraySegment<byte>(f.Data), f.Type, true, CancellationToken.None);
                }
            }
            catch (Exception)
            {
                // 连接已断：接收循环会收尾
            }
            queue.Writer.TryComplete();
        }
    }

    /// <summary>全部连接与状态；处理都在一把锁里做，发送只是入队</summary>
    public class ImHub
    {
        private const int PushSeqBase = 1500000000;
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(150);
        private const int MaxFrame = 64 << 20;
        private readonly Store store;
        private readonly object sync = new object();
        private readonly ImState st = new ImState();
        private readonly Dictionary<long, List<WsSession>> online = new Dictionary<long, List<WsSession>>();
        private readonly Dictionary<long, long> entVersions = new Dictionary<long, long>();
        private readonly Timer watcher;
        private int pushSeq = PushSeqBase;

        public ImHub(Store store)
        {
            this.store = store;
            watcher = new Timer(_ => WatchContacts(), null, 0, 2000);
        }

        private uint NextSeq()
        {
            pushSeq = pushSeq >= int.MaxValue - 1 ? PushSeqBase : pushSeq + 1;
            return (uint)pushSeq;
        }

        public async Task Accept(HttpContext ctx)
        {
            IQueryCollection q = ctx.Request.Query;
            long contactId, entId, token;
            long.TryParse(q["contactId"], out contactId);
            long.TryParse(q["entId"], out entId);
            long.TryParse(q["token"], out token);
            Session login = store.FindSession(token);
            if (login == null || login.ContactId != contactId || login.EntId != entId)
            {
                Console.WriteLine("[im] 拒绝连接：联系人 {0} 企业 {1} 的 token 无效", contactId, entId);
                ctx.Response.StatusCode = 401;
                return;
            }
            string client = string.IsNullOrEmpty(q["client"]) ? "pc" : q["client"].ToString();
            WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            WsSession s = new WsSession(ws) { ContactId = contactId, EntId = entId, Client = client, ClientType = client == "pc" ? 2 : 1, Login = login, Name = NameOf(contactId) };
            Open(s);
            try
            {
                await Receive(s);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is IOException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("[im {0}] 连接出错：{1}", contactId, ex.Message);
            }
            Closed(s);
            s.Finish();
            await Task.WhenAny(s.Writer, Task.Delay(5000));
            ws.Dispose();
        }

        private async Task Receive(WsSession s)
        {
            byte[] buf = new byte[64 * 1024];
            MemoryStream msg = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                // 客户端30秒一次心跳；长时间收不到任何帧就当它已断开
                using (CancellationTokenSource idle = new CancellationTokenSource(IdleTimeout))
                {
                    r = await s.Socket.ReceiveAsync(new ArraySegment<byte>(buf), idle.Token);
                }
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    s.Close((int)(r.CloseStatus ?? WebSocketCloseStatus.NormalClosure), "");
                    return;
                }
                msg.Write(buf, 0, r.Count);
                if (msg.Length > MaxFrame)
                {
                    throw new InvalidDataException("帧超过 " + MaxFrame + " 字节");
                }
                if (!r.EndOfMessage)
                {
                    continue;
                }
                byte[] data = msg.ToArray();
                msg.SetLength(0);
                try
                {
                    lock (sync)
                    {
                        if (r.MessageType == WebSocketMessageType.Text)
                        {
                            HandleText(s, Encoding.UTF8.GetString(data));
                        }
                        else
                        {
                            HandleBinary(s, data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[im {0}] 无法处理的帧：{1}", s.ContactId, ex.Message);
                }
            }
        }

        // ---------- 连接 ----------

        private List<WsSession> Sessions(long contactId)
        {
            List<WsSession> l;
            return online.TryGetValue(contactId, out l) ? l : new List<WsSession>();
        }

        private void Open(WsSession s)
        {
            lock (sync)
            {
                List<WsSession> list;
                if (!online.TryGetValue(s.ContactId, out list)) online[s.ContactId] = list = new List<WsSession>();
                WsSession dup = list.FirstOrDefault(x => x.Client == s.Client);
                if (dup != null)
                {
                    list.Remove(dup);
                    dup.Replaced = true;
                    dup.Close(1008, "重复登录");
                    Console.WriteLine("[im {0}] 重复登录，关闭先前的连接", s.ContactId);
                }
                bool typeOnline = list.Any(x => x.ClientType == s.ClientType);
                list.Add(s);
                Console.WriteLine("[im {0}] {1}（{2}）已连接", s.ContactId, s.Name, s.Client);
                if (dup == null && !typeOnline) Presence(s, 1);
                Flush(s);
            }
        }

        private void Closed(WsSession s)
        {
            lock (sync)
            {
                if (s.Replaced) return;
                List<WsSession> list = Sessions(s.ContactId);
                list.Remove(s);
                if (list.Count == 0) online.Remove(s.ContactId);
                Console.WriteLine("[im {0}] 连接断开", s.ContactId);
                if (!list.Any(x => x.ClientType == s.ClientType)) Presence(s, 0);
            }
        }

        /// <summary>260：告诉同企业在线的人此人上线/下线</summary>
        private void Presence(WsSession s, int status)
        {
            object push = new { cmd = 260, seq = (int)NextSeq(), contactId = s.ContactId, status, type = s.ClientType };
            foreach (WsSession x in online.Values.SelectMany(l => l).Where(x => x.EntId == s.EntId && x.ContactId != s.ContactId))
            {
                x.Send(push);
            }
        }

        /// <summary>
        /// 上线时：置顶表(326)、固定群(327)、讨论组(328)、离线消息(313/314)、攒下的推送、离线撤回(331)、离线已读询问(316)。
        /// 离线消息先于攒下的推送：讨论组在他离线时升级成固定群(321)，消息须先落进原讨论组，再随它搬到群里
        /// </summary>
        private void Flush(WsSession s)
        {
            long me = s.ContactId;
            Mailbox box = st.Box(me);
            if (box.Tops.Count > 0)
            {
                s.Send(new { cmd = 326, seq = (int)NextSeq(), conversationTopList = box.Tops.Select(kv => new { conversationId = kv.Key, conSort = kv.Value.ConSort, reminedStatus = kv.Value.RemindStatus }).ToArray() });
            }
            List<FixedGroup> groups = st.Groups.Values.Where(g => g.Members.Contains(me)).ToList();
            if (groups.Count > 0)
            {
                s.Send(new
                {
                    cmd = 327, seq = (int)NextSeq(),
                    groupList = groups.Select(g => new { groupId = g.Id, groupName = g.Name, managerId = g.ManagerId, createTime = g.Created.ToString("yyyyMMddHHmmss"), memberList = g.Members.ToArray() }).ToArray()
                });
            }
            List<Discussion> ds = st.Discussions.Values.Where(d => d.Members.Contains(me)).ToList();
            if (ds.Count > 0)
            {
                s.Send(new
                {
                    cmd = 328, seq = (int)NextSeq(), count = ds.Count,
                    groupList = ds.Select(d => new { groupId = d.Id, groupName = d.NameType == 2 ? d.Name : "", count = d.Members.Count, memberList = d.Members.ToArray(), createTime = d.Created.ToString("yyyyMMddHHmmss"), managerId = d.ManagerId }).ToArray()
                });
            }
            foreach (IGrouping<string, ChatItem> conv in box.Outbox.Where(c => c.GroupItem == null).GroupBy(c => c.ConversationId))
            {
                List<ChatItem> items = conv.ToList();
                MediaImServerOfflineReq r = new MediaImServerOfflineReq { cmd = 313, seq = NextSeq(), ConversationId = conv.Key, ManagerId = items[0].ManagerId, Seqs = items.Select(c => (int)c.Seq).ToArray() };
                r.LstOfflineMessages = items.Select(c => new MediaImServerBase { seq = c.Seq, type = c.Type, SenderId = c.SenderId, RecipientIds = c.RecipientIds, Second = c.Second, SendTime = c.SendTime, Content = c.Content, Msgid = c.Msgid, Model = c.Model }).ToList();
                s.SendBinary(r.writeBody());
            }
            foreach (IGrouping<long, ChatItem> g in box.Outbox.Where(c => c.GroupItem != null).GroupBy(c => c.GroupId))
            {
                s.SendBinary(GroupFrame(g.Key, g.Select(c => c.GroupItem).ToList()));
            }
            foreach (object p in box.Pending)
            {
                SendRaw(s, p);
            }
            box.Pending.Clear();
            if (box.Recalls.Count > 0)
            {
                s.Send(new { cmd = 331, seq = (int)NextSeq(), msgBackList = box.Recalls.ToArray() });
                box.Recalls.Clear();
            }
            if (box.ReadQueries.Count > 0)
            {
                s.Send(new { cmd = 316, seq = (int)NextSeq(), msgReadedList = box.ReadQueries.ToArray() });
                box.ReadQueries.Clear();
            }
        }

        public string Kick(long contactId, int code, string reason)
        {
            lock (sync)
            {
                List<WsSession> list = Sessions(contactId);
                foreach (WsSession s in list) s.Close(code, reason);
                return "已按关闭码 " + code + " 断开 " + list.Count + " 个连接";
            }
        }

        public void Shutdown()
        {
            lock (sync)
            {
                foreach (WsSession s in online.Values.SelectMany(l => l)) s.Close(1002, "服务器重启");
            }
        }

        /// <summary>种子文件改动（企业数据版本变了）时向该企业在线的人推 261，utype 0 = 联系人、部门、部门关系都重新同步</summary>
        private void WatchContacts()
        {
            lock (sync)
            {
                foreach (EntState e in store.Ents.Values)
                {
                    long v;
                    bool had = entVersions.TryGetValue(e.Seed.entId, out v);
                    entVersions[e.Seed.entId] = e.Version;
                    if (!had || v == e.Version) continue;
                    object push = new { cmd = 261, seq = (int)NextSeq(), utype = 0 };
                    foreach (WsSession s in online.Values.SelectMany(l => l).Where(x => x.EntId == e.Seed.entId)) s.Send(push);
                }
            }
        }

        // ---------- 投递 ----------

        private static void SendRaw(WsSession s, object p)
        {
            byte[] bin = p as byte[];
            if (bin != null) s.SendBinary(bin);
            else s.Send(p);
        }

        /// <summary>在线就发给他的每个连接，否则攒着上线再发</summary>
        private void PushOrQueue(long to, object p)
        {
            List<WsSession> list = Sessions(to);
            if (list.Count == 0) st.Box(to).Pending.Add(p);
            foreach (WsSession s in list) SendRaw(s, p);
        }

        /// <summary>聊天消息进收件人发件箱（回执后销账），在线就立即推</summary>
        private void Deliver(long to, ChatItem c)
        {
            st.Box(to).Outbox.Add(c);
            foreach (WsSession s in Sessions(to))
            {
                if (c.GroupItem != null)
                {
                    s.SendBinary(GroupFrame(c.GroupId, new List<GroupChatReqMsg> { c.GroupItem }));
                }
                else if (c.Json && c.Type == 0)
                {
                    s.Send(new { cmd = 265, seq = (int)c.Seq, content = c.Text, conversationId = c.ConversationId, senderId = c.SenderId, managerId = c.ManagerId, recipientIds = c.RecipientIds, msgId = c.Msgid, model = (int)c.Model });
                }
                else
                {
                    s.SendBinary(new MediaImServerReq { cmd = 312, Seq = c.Seq, SenderId = c.SenderId, ConversationId = c.ConversationId, RecipientIds = c.RecipientIds, Type = c.Type, Second = c.Second, Content = c.Content, Msgid = c.Msgid, Model = c.Model }.writeBody());
                }
            }
        }

        private byte[] GroupFrame(long groupId, List<GroupChatReqMsg> items)
        {
            return new SendStaticGroupMsgReq { cmd = 314, seq = NextSeq(), groupId = groupId, imCount = items.Count, list = items }.writeBody();
        }

        private void Ack(long contactId, IEnumerable<long> seqs)
        {
            HashSet<long> set = new HashSet<long>(seqs);
            st.Box(contactId).Outbox.RemoveAll(c => set.Contains(c.Seq));
        }

        /// <summary>279：群的当前名称、群主、成员；请求者的那份带请求的 seq（客户端据此销掉待应答的 276/280）</summary>
        private void Push279(FixedGroup g, IEnumerable<long> to, WsSession requester, long reqSeq)
        {
            Func<long, object> make = sq => new { cmd = 279, seq = (int)sq, groupId = g.Id, groupName = g.Name, managerId = g.ManagerId, members = g.Members.ToArray() };
            object p = make(NextSeq());
            foreach (long t in to.Distinct())
            {
                if (t != requester.ContactId)
                {
                    PushOrQueue(t, p);
                    continue;
                }
                requester.Send(make(reqSeq));
                foreach (WsSession x in Sessions(t).Where(x => x != requester)) x.Send(p);
            }
        }

        /// <summary>281：固定群系统通知（type 4 显示在群里）</summary>
        private void Notice281(FixedGroup g, long actor, string text, IEnumerable<long> to)
        {
            StaticGroupXTReqMsg m = new StaticGroupXTReqMsg { cmd = 281, seq = NextSeq(), groupId = g.Id, imCount = 1 };
            m.list.Add(new StaticGroupXT { seq = NextSeq(), type = 4, senderId = actor, content = Encoding.UTF8.GetBytes(text) });
            byte[] frame = m.writeBody();
            foreach (long t in to.Distinct()) PushOrQueue(t, frame);
        }

        // ---------- 数据 ----------

        private string NameOf(long id)
        {
            foreach (EntState e in store.Ents.Values)
            {
                Versioned<SeedContact> v;
                if (e.Contacts.TryGetValue(id, out v)) return v.Item.name;
            }
            return id.ToString();
        }

        private string Names(IEnumerable<long> ids)
        {
            return string.Join("、", ids.Select(NameOf));
        }

        /// <summary>联系人ID列表：数字或 "3_数字"，去重</summary>
        private static List<long> Ids(IEnumerable<string> items)
        {
            List<long> r = new List<long>();
            foreach (string x in items ?? new string[0])
            {
                string v = (x ?? "").Trim();
                if (v.StartsWith("3_")) v = v.Substring(2);
                long id;
                if (long.TryParse(v, out id) && id > 0 && !r.Contains(id)) r.Add(id);
            }
            return r;
        }

        private static List<long> Ids(JToken t)
        {
            JArray a = t as JArray;
            return Ids(a == null ? null : a.Select(x => x.Type == JTokenType.Null ? "" : x.ToString()));
        }

        private static string[] Ids3(IEnumerable<long> ids)
        {
            return ids.Select(x => "3_" + x).ToArray();
        }

        /// <summary>不含 "_"、又不是固定群号的会话是讨论组：不认识就按这次的成员登记</summary>
        private Discussion NoteDiscussion(string conv, List<long> members, long sender)
        {
            long gid;
            if (string.IsNullOrEmpty(conv) || conv.Contains("_") || (long.TryParse(conv, out gid) && st.Groups.ContainsKey(gid))) return null;
            Discussion d;
            if (!st.Discussions.TryGetValue(conv, out d))
            {
                st.Discussions[conv] = d = new Discussion { Id = conv, ManagerId = sender, Members = members.ToList() };
                if (!d.Members.Contains(sender)) d.Members.Insert(0, sender);
            }
            return d;
        }

        private static JObject ParseJson(string text)
        {
            using (JsonTextReader r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(r);
            }
        }

        // ---------- 处理 ----------

        private void HandleBinary(WsSession s, byte[] data)
        {
            if (data.Length < 4) throw new InvalidDataException("二进制帧不足4字节");
            int cmd = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
            if (cmd != 289) Console.WriteLine("[im {0}] → {1}（二进制 {2} 字节）", s.ContactId, cmd, data.Length);
            switch (cmd)
            {
                case 289:
                    HeartBeatReq hb = new HeartBeatReq();
                    hb.readBody(data);
                    s.Send(new { cmd = 33057, seq = hb.seq });
                    break;
                case 311:
                    Media(s, data);
                    break;
                case 314:
                    GroupMessage(s, data);
                    break;
                default:
                    Console.WriteLine("[im {0}] 未知的二进制命令 {1}", s.ContactId, cmd);
                    break;
            }
        }

        /// <summary>311 图片/语音/经文件服务器的临时文件：回 33079，以 312 推给其余收件人</summary>
        private void Media(WsSession s, byte[] data)
        {
            MediaImClientReq q = new MediaImClientReq();
            q.readBody(data);
            long me = s.ContactId;
            List<long> rec = Ids(q.recipientIds);
            bool ok = !string.IsNullOrEmpty(q.conversationId) && rec.Any(x => x != me);
            if (ok)
            {
                Discussion d = NoteDiscussion(q.conversationId, rec, me);
                ChatItem c = new ChatItem
                {
                    Seq = NextSeq(), SenderId = me, ManagerId = d != null ? d.ManagerId : q.managerId, ConversationId = q.conversationId, RecipientIds = Ids3(rec),
                    Type = q.type, Second = q.second, Model = q.model, Content = q.content ?? new byte[0], Msgid = q.msgid ?? ""
                };
                foreach (long r in rec.Where(x => x != me)) Deliver(r, c);
            }
            s.Send(new { cmd = 33079, seq = (int)q.seq, result = ok ? 1 : 0 });
        }

        /// <summary>314 固定群消息：回 33082（seq 与 seqs 为各条目的 seq），以 314 推给其余成员（条目 seq 换成服务器序号）</summary>
        private void GroupMessage(WsSession s, byte[] data)
        {
            SendStaticGroupMsgReq q = new SendStaticGroupMsgReq();
            q.readBody(data);
            long me = s.ContactId;
            FixedGroup g;
            st.Groups.TryGetValue(q.groupId, out g);
            bool ok = g != null && g.Members.Contains(me) && q.list.Count > 0;
            int[] seqs = q.list.Select(x => (int)x.seq).ToArray();
            if (ok)
            {
                foreach (GroupChatReqMsg it in q.list)
                {
                    uint sq = NextSeq();
                    GroupChatReqMsg copy = new GroupChatReqMsg { seq = sq, type = it.type, senderId = (uint)me, sendTime = it.sendTime, imgType = it.imgType, second = it.second, count = it.count, content = it.content, msgid = it.msgid, model = it.model };
                    ChatItem c = new ChatItem { Seq = sq, SenderId = me, ConversationId = g.Id.ToString(), GroupId = g.Id, GroupItem = copy, Type = it.type, Msgid = it.msgid };
                    foreach (long m in g.Members.Where(x => x != me)) Deliver(m, c);
                }
            }
            s.Send(new { cmd = 33082, seq = seqs.Length > 0 ? seqs[0] : 0, seqs, groupId = q.groupId.ToString(), result = ok ? 1 : 0 });
        }

        private void HandleText(WsSession s, string text)
        {
            JObject j = ParseJson(text);
            int cmd = (int)j["cmd"];
            long seq = (long?)j["seq"] ?? 0;
            long me = s.ContactId;
            if (cmd < 32768 && cmd != 289)
            {
                Console.WriteLine("[im {0}] → {1} {2}", me, cmd, text.Length > 300 ? text.Substring(0, 300) + "…" : text);
            }
            switch (cmd)
            {
                case 289:
                    s.Send(new { cmd = 33057, seq });
                    break;
                case 298:
                    s.Send(new { cmd = 33066, seq, contactStatusList = StatusList(s.EntId) });
                    break;
                case 605:
                    s.Send(new { cmd = 33373, seq, token = store.NewUrlToken(s.Login) });
                    break;
                case 264:
                    Text(s, j, seq);
                    break;
                case 263:
                    Radiate(s, j, seq);
                    break;
                case 315:
                    ReadStatus(s, j);
                    break;
                case 329:
                    Recall(s, j, seq);
                    break;
                case 324:
                    Top(s, j, seq);
                    break;
                case 275:
                    DiscussionChange(s, j, seq);
                    break;
                case 294:
                    DiscussionRename(s, j, seq);
                    break;
                case 321:
                    Upgrade(s, j, seq);
                    break;
                case 276:
                    CreateGroup(s, j, seq);
                    break;
                case 280:
                    ChangeGroup(s, j, seq);
                    break;
                case 291:
                    FileOffer(s, j, seq);
                    break;
                case 292:
                    {
                        long sourceid = (long?)j["sourceid"] ?? 0;
                        long to = (long?)j["recipientId"] ?? 0;
                        bool ok = sourceid != 0 && to > 0;
                        if (ok) PushOrQueue(to, new { cmd = 292, seq = (int)NextSeq(), sourceid, recipientId = to });
                        s.Send(new { cmd = 33060, seq, result = ok ? 1 : 0, filesourceid = sourceid });
                        break;
                    }
                case 293:
                    s.Send(new { cmd = 33061, seq, result = 1, sourceid = st.NewId() });
                    break;
                case 301:
                    {
                        // 视频通话邀请（手机发起）：原样（换 seq）转给 recipientId
                        JObject push = (JObject)j.DeepClone();
                        push["seq"] = (int)NextSeq();
                        PushOrQueue((long?)j["recipientId"] ?? 0, push);
                        break;
                    }
                case 33033:
                case 33080:
                    Ack(me, new[] { seq });
                    break;
                case 33081:
                case 33082:
                    Ack(me, Ids(j["seqs"]));
                    break;
                default:
                    // 其余 33xxx 都是客户端对推送的回执，不需要处理
                    if (cmd < 32768) Console.WriteLine("[im {0}] 未知命令 {1}", me, cmd);
                    break;
            }
        }

        /// <summary>33066：企业里每个人每种在线客户端一条 status 1，不在线的一条 type 2 status 0</summary>
        private object[] StatusList(long entId)
        {
            EntState e = store.Ent(entId);
            List<object> r = new List<object>();
            foreach (long id in e == null ? new List<long>() : e.Contacts.Keys.ToList())
            {
                List<int> types = Sessions(id).Select(x => x.ClientType).Distinct().ToList();
                if (types.Count == 0) r.Add(new { contactId = id, type = 2, status = 0 });
                foreach (int t in types) r.Add(new { contactId = id, type = t, status = 1 });
            }
            return r.ToArray();
        }

        /// <summary>264 文字（单聊、讨论组）：回 33032，以 265 推给其余收件人</summary>
        private void Text(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            string conv = (string)j["conversationId"] ?? "";
            string content = (string)j["content"] ?? "";
            List<long> rec = Ids(j["recipientIds"]);
            bool ok = conv != "" && rec.Any(x => x != me);
            if (ok)
            {
                Discussion d = NoteDiscussion(conv, rec, me);
                ChatItem c = new ChatItem
                {
                    Seq = NextSeq(), SenderId = me, ManagerId = d != null ? d.ManagerId : ((long?)j["managerId"] ?? me), ConversationId = conv, RecipientIds = Ids3(rec),
                    Type = 0, Json = true, Text = content, Content = Encoding.UTF8.GetBytes(content), Msgid = (string)j["msgid"] ?? "", Model = (uint)((int?)j["model"] ?? 0)
                };
                foreach (long r in rec.Where(x => x != me)) Deliver(r, c);
            }
            s.Send(new { cmd = 33032, seq, result = ok ? 1 : 0 });
        }

        /// <summary>263 广播：recipientIds 为空则发给本企业所有人；回 33031，以 268 推给收件人</summary>
        private void Radiate(WsSession s, JObject j, long seq)
        {
            JToken ids = j["recipientIds"];
            List<long> to = ids == null || ids.Type == JTokenType.Null
                ? (store.Ent(s.EntId) == null ? new List<long>() : store.Ent(s.EntId).Contacts.Keys.ToList())
                : Ids(ids);
            string content = (string)j["content"] ?? "";
            object push = new { cmd = 268, seq = (int)NextSeq(), content, senderId = s.ContactId, sendTime = DateTime.Now.ToString("yyyyMMddHHmmss"), type = (int?)j["type"] ?? 0 };
            if (content != "")
            {
                foreach (long t in to.Where(x => x != s.ContactId)) PushOrQueue(t, push);
            }
            s.Send(new { cmd = 33031, seq, result = content != "" ? 1 : 0 });
        }

        /// <summary>315 已读询问(type 0)/回答(type 1)：转给收件人；不在线的询问攒进 316，回答攒着上线再推</summary>
        private void ReadStatus(WsSession s, JObject j)
        {
            int type = (int?)j["type"] ?? 0;
            foreach (long r in Ids(j["recipientIds"]).Where(x => x != s.ContactId))
            {
                JObject push = (JObject)j.DeepClone();
                push["seq"] = (int)NextSeq();
                push.Remove("token");
                if (Sessions(r).Count > 0 || type != 0)
                {
                    PushOrQueue(r, push);
                }
                else
                {
                    st.Box(r).ReadQueries.Add(new { seq = (int)NextSeq(), type, msgId = (string)j["msgId"] ?? "", conversationId = (string)j["conversationId"] ?? "", sendId = (string)j["sendId"] ?? s.ContactId.ToString(), isReaded = 0, grouptype = (int?)j["grouptype"] ?? 0 });
                }
            }
        }

        /// <summary>
        /// 329 撤回：回 33097。每个成员：还没送到的消息在发件箱里改成撤回提示（313 type 11；固定群的直接删掉），
        /// 在线的推 330，不在线且已收到的攒进 331
        /// </summary>
        private void Recall(WsSession s, JObject j, long seq)
        {
            string msgId = (string)j["msgId"] ?? "";
            string conv = (string)j["conversationId"] ?? "";
            string note = s.Name + "撤回了一条消息";
            foreach (long m in Ids(j["members"]).Where(x => x != s.ContactId))
            {
                Mailbox b = st.Box(m);
                ChatItem queued = msgId == "" ? null : b.Outbox.FirstOrDefault(c => c.Msgid == msgId && c.SenderId == s.ContactId);
                if (queued != null && queued.GroupItem != null)
                {
                    b.Outbox.Remove(queued);
                }
                else if (queued != null)
                {
                    queued.Type = 11;
                    queued.Json = false;
                    queued.Model = 0;
                    queued.Text = note;
                    queued.Content = Encoding.UTF8.GetBytes(note);
                }
                if (Sessions(m).Count > 0)
                {
                    PushOrQueue(m, new { cmd = 330, seq = (int)NextSeq(), senderId = s.ContactId, msgId, conversationId = conv });
                }
                else if (queued == null)
                {
                    b.Recalls.Add(new { msgId, senderId = s.ContactId, seq = (int)NextSeq(), conversationId = conv });
                }
            }
            s.Send(new { cmd = 33097, seq, result = 1 });
        }

        /// <summary>324 置顶(topType 0/1)或免打扰(topType 2 + reminedStatus)：记下，回 33092，同账号的其它终端收 325；上线时以 326 下发</summary>
        private void Top(WsSession s, JObject j, long seq)
        {
            string conv = (string)j["conversationId"] ?? "";
            int topType = (int?)j["topType"] ?? 0;
            int remind = (int?)j["reminedStatus"] ?? 0;
            Mailbox box = st.Box(s.ContactId);
            TopState t;
            if (!box.Tops.TryGetValue(conv, out t)) box.Tops[conv] = t = new TopState();
            if (topType == 2) t.RemindStatus = remind;
            else t.ConSort = topType;
            s.Send(new { cmd = 33092, seq, result = 1 });
            foreach (WsSession x in Sessions(s.ContactId).Where(x => x != s))
            {
                x.Send(new { cmd = 325, seq = (int)NextSeq(), conversationId = conv, topType, reminedStatus = remind });
            }
        }

        /// <summary>275 讨论组加人(1/5)、移除(2)、退出(3)：改成员，回 33043，以 275 推给变更后的成员（移除时也推给被移除的人）</summary>
        private void DiscussionChange(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            JArray list = j["list"] as JArray;
            bool any = false;
            foreach (JObject it in list == null ? new List<JObject>() : list.OfType<JObject>().ToList())
            {
                string cid = (string)it["conversationId"] ?? "";
                int type = (int?)it["type"] ?? 0;
                List<long> targets = Ids(it["targetId"]);
                List<long> rec = Ids(it["recipientIds"]);
                Discussion d = NoteDiscussion(cid, rec.Union(type == 1 || type == 5 ? targets : new List<long>()).ToList(), me);
                if (d == null || targets.Count == 0) continue;
                any = true;
                if (type == 2) d.Members = d.Members.Union(rec).Where(x => !targets.Contains(x)).ToList();
                else if (type == 3) d.Members.Remove(me);
                else d.Members = d.Members.Union(rec).Union(targets).ToList();
                string name = (string)it["imGroupName"] ?? "";
                int nameType = (int?)it["imGroupNameType"] ?? 1;
                if (nameType == 2 && name != "")
                {
                    d.Name = name;
                    d.NameType = 2;
                }
                if (d.Members.Count == 0)
                {
                    st.Discussions.Remove(cid);
                    continue;
                }
                if (!d.Members.Contains(d.ManagerId)) d.ManagerId = d.Members[0];
                object push = new
                {
                    cmd = 275, seq = (int)NextSeq(),
                    list = new[] { new { conversationId = cid, seq = (long?)it["seq"] ?? 0, type, senderId = me, targetId = targets.ToArray(), recipientIds = Ids3(d.Members), imGroupName = name, imGroupNameType = nameType.ToString() } }
                };
                foreach (long t in d.Members.Union(type == 2 ? targets : new List<long>()).Where(x => x != me)) PushOrQueue(t, push);
            }
            s.Send(new { cmd = 33043, seq, result = any ? 1 : 0 });
        }

        /// <summary>294 讨论组改名：回 33062，以 294 推给其余成员</summary>
        private void DiscussionRename(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            JArray list = j["list"] as JArray;
            bool any = false;
            foreach (JObject it in list == null ? new List<JObject>() : list.OfType<JObject>().ToList())
            {
                string cid = (string)it["conversationId"] ?? "";
                List<long> rec = Ids(it["recipientIds"]);
                string name = (string)it["imGroupName"] ?? "";
                Discussion d = NoteDiscussion(cid, rec, me);
                if (d == null) continue;
                any = true;
                d.Name = name;
                d.NameType = 2;
                object push = new
                {
                    cmd = 294, seq = (int)NextSeq(),
                    list = new[] { new { seq = (long?)it["seq"] ?? 0, conversationId = cid, senderId = me, sendTime = (string)it["sendTime"] ?? DateTime.Now.ToString("yyMMddHHmmss"), recipientIds = Ids3(d.Members), imGroupName = name, imGroupNameType = "2" } }
                };
                foreach (long t in d.Members.Union(rec).Where(x => x != me)) PushOrQueue(t, push);
            }
            s.Send(new { cmd = 33062, seq, result = any ? 1 : 0 });
        }

        /// <summary>321 讨论组升级为固定群：新群沿用讨论组成员，回 33089 {groupId}，其余成员收 321</summary>
        private void Upgrade(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            string tempId = (string)j["tempGroupId"] ?? "";
            string name = (string)j["tempGroupName"] ?? "";
            Discussion d;
            st.Discussions.TryGetValue(tempId, out d);
            FixedGroup g = new FixedGroup { Id = st.NewId(), Name = name, ManagerId = me, Members = d == null ? new List<long>() : d.Members.ToList() };
            if (!g.Members.Contains(me)) g.Members.Insert(0, me);
            st.Groups[g.Id] = g;
            st.Discussions.Remove(tempId);
            s.Send(new { cmd = 33089, seq, groupId = g.Id, result = 1 });
            object push = new { cmd = 321, seq = (int)NextSeq(), groupId = g.Id, managerId = me, tempGroupId = tempId, tempGroupName = name };
            foreach (long m in g.Members.Where(x => x != me)) PushOrQueue(m, push);
        }

        /// <summary>276 建固定群：各成员收 279（建群者那份带请求的 seq），并收 281 通知</summary>
        private void CreateGroup(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            FixedGroup g = new FixedGroup { Id = st.NewId(), Name = (string)j["groupName"] ?? "", ManagerId = me, Members = Ids(j["members"]) };
            if (!g.Members.Contains(me)) g.Members.Insert(0, me);
            st.Groups[g.Id] = g;
            Push279(g, g.Members, s, seq);
            Notice281(g, me, s.Name + "创建了群" + g.Name, g.Members);
        }

        /// <summary>
        /// 280 固定群变更：type 0 改名，1 加人，2 移人（群主），3 退出，4 解散（群主）。
        /// 变更前后的成员都收 279（被移出/解散的成员列表里没有自己，客户端删群），留下的成员收 281 通知（解散时发给原成员）。
        /// 不允许的变更回 33048 result 0
        /// </summary>
        private void ChangeGroup(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            long gid = (long?)j["groupId"] ?? 0;
            int type = (int?)j["type"] ?? -1;
            List<long> targets = Ids(j["targetId"]);
            FixedGroup g;
            st.Groups.TryGetValue(gid, out g);
            bool ok = g != null && g.Members.Contains(me)
                && (type == 0 || type == 1 || type == 3 || ((type == 2 || type == 4) && me == g.ManagerId));
            if (!ok)
            {
                s.Send(new { cmd = 33048, seq, result = 0 });
                return;
            }
            List<long> before = g.Members.ToList();
            string text;
            switch (type)
            {
                case 0:
                    g.Name = (string)j["groupName"] ?? g.Name;
                    text = s.Name + "修改群名为" + g.Name;
                    break;
                case 1:
                    targets = targets.Where(x => !g.Members.Contains(x)).ToList();
                    g.Members.AddRange(targets);
                    text = s.Name + "邀请" + Names(targets) + "加入群";
                    break;
                case 2:
                    g.Members.RemoveAll(targets.Contains);
                    text = Names(targets) + "被" + s.Name + "移出群";
                    break;
                case 3:
                    g.Members.Remove(me);
                    text = s.Name + "退出了群";
                    break;
                default:
                    g.Members.Clear();
                    text = s.Name + "解散了群" + g.Name;
                    break;
            }
            if (g.Members.Count == 0) st.Groups.Remove(gid);
            else if (!g.Members.Contains(g.ManagerId)) g.ManagerId = g.Members[0];
            Push279(g, before.Union(g.Members), s, seq);
            Notice281(g, me, text, type == 4 ? before : g.Members);
        }

        /// <summary>
        /// 291 点对点文件：opttype 0 发出邀约（服务器发 sourceid），1 接收（serverInfo 为接收方的文件服务）、2 收完、3 拒收/取消。
        /// 回 33059 {result 1, sourceid}，原样（换 seq）转给其余收件人；1/2/3 时同账号的其它终端收 290
        /// </summary>
        private void FileOffer(WsSession s, JObject j, long seq)
        {
            long me = s.ContactId;
            int opttype = (int?)j["opttype"] ?? 0;
            long sourceid = opttype == 0 ? st.NewId() : ((long?)j["sourceid"] ?? 0);
            List<long> rec = Ids(j["recipientIds"]).Where(x => x != me).ToList();
            bool ok = rec.Count > 0 && sourceid != 0;
            if (ok)
            {
                JObject push = (JObject)j.DeepClone();
                push["seq"] = (int)NextSeq();
                push["sourceid"] = sourceid;
                push.Remove("token");
                foreach (long r in rec) PushOrQueue(r, push);
                if (opttype != 0)
                {
                    foreach (WsSession x in Sessions(me).Where(x => x != s)) x.Send(new { cmd = 290, seq = (int)NextSeq(), sourceid });
                }
            }
            s.Send(new { cmd = 33059, seq, result = ok ? 1 : 0, sourceid, opttype });
        }
    }
}
