/*
 * All tests share one Session, which logs the first user in through the real client once, runs
 * MainForm on its own STA thread and keeps raw WebSocket peers. The tests call the page-facing
 * bound methods or have peers send frames. They then wait for page lines in PageLog, for frames at
 * a peer, or for rows in the DAL, using polling helpers that give up after a timeout. The session
 * and its database last across the tests of the class, so ids, texts and group numbers are made
 * unique per test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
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
    /// 置顶 / 免打扰 / 托盘闪烁、历史与搜索、讨论组、固定群、广播。种子里另加一个企业 1003（互不打扰别的测试）：
    /// 孙明(301) 走程序自己的登录、MainForm、网页的 getHeard/firstLoad 与各接收器；周强(302)、吴敏(303)、郑洁(304)
    /// 和孙明的手机端是原始 WebSocket 客户端；王磊(305) 从不上线。技术部 = 301、302，销售部 = 303、304、305。
    /// </summary>
    [Collection("stub server")]
    public class GroupTests : IClassFixture<GroupTests.Session>
    {
        /// <summary>
        /// The contact id of the user the client logs in as.
        /// </summary>
        private const long Me = 301;
        private readonly Session s;

        public GroupTests(StubServer server, Session session)
        {
            s = session;
            // xUnit makes a new instance for every test, but Start does its work only on the first
            // call.
            s.Start(server);
        }

        private static string Id(string tag)
        {
            // 12 hex characters of a GUID after the tag.
            return tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Polls every 200 ms, 75 times for the default 15 seconds. The last value is returned even
        /// when ok never held, and the caller's assertion then fails.
        /// </summary>
        private static T Until<T>(Func<T> get, Func<T, bool> ok, int ms = 15000)
        {
            T v = get();
            for (int i = 0; i < ms / 200 && !ok(v); i++)
            {
                Thread.Sleep(200);
                v = get();
            }
            return v;
        }

        private static MsgRecord Row(string conv, Func<MsgRecord, bool> match)
        {
            // A null list counts as empty and gives null, so Until keeps polling.
            return Until(() => (MsgRecordsDAL.GetRecordsByConId(conv, Me) ?? new List<MsgRecord>()).FirstOrDefault(match), r => r != null);
        }

        /// <summary>对方的消息已入库并推给了网页（接收线程做完了）</summary>
        private MsgRecord Arrived(string conv, string msgid)
        {
            // The push line carries the msgid and is written once the receive thread is done. The
            // row is looked up only after that.
            Assert.NotNull(s.Page.Wait("pushContactMessage(", msgid));
            return Row(conv, r => r.msgid == msgid);
        }

        private JObject Chat(string conv)
        {
            // Gives null when the page's conversation list has no entry for conv.
            return JArray.Parse(s.Form.bound.conversationList()).OfType<JObject>().FirstOrDefault(c => (string)c["ConversationId"] == conv);
        }

        /// <summary>对方发来一条文字后托盘图标闪不闪（闪烁时每 400 毫秒切换一次可见）</summary>
        private bool TwinklesAfter(Peer from, string conv, long peer)
        {
            // The form lives on the session's UI thread, so every touch of the icon goes through
            // Invoke.
            s.Form.Invoke(new Action(() => s.Form.twinkleNotifyIcon1.StopTwinkle()));
            string m = Id("t");
            from.Text(conv, "提醒" + m, m, Me, peer);
            Arrived(conv, m);
            // Watches for 1.5 seconds, long enough for a 400 ms blink to hide the icon at least
            // once.
            for (int i = 0; i < 15; i++)
            {
                if (!(bool)s.Form.Invoke(new Func<bool>(() => s.Form.twinkleNotifyIcon1.notifyIcon1.Visible))) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void PinMuteAndTrayFlashFollowThePageAndTheOtherDevice()
        {
            const string conv = "301_302";
            string m1 = Id("p");
            s.Zhou.Text(conv, "在吗", m1, 301, 302);
            Arrived(conv, m1);

            s.Form.bound.setTop(conv, "1");
            s.Form.bound.openOrCloseDisturb("1", conv);
            // Pinning and muting each send a 325 to the other device, with topType 1 and 2 as
            // asserted here.
            s.Mobile.Next(j => (int)j["cmd"] == 325 && (string)j["conversationId"] == conv && (int)j["topType"] == 1);
            JObject mute = s.Mobile.Next(j => (int)j["cmd"] == 325 && (string)j["conversationId"] == conv && (int)j["topType"] == 2);
            Assert.Equal(1, (int)mute["reminedStatus"]);
            Assert.Equal("1", s.Form.bound.getIsTop(conv));
            Assert.Equal("1", s.Form.bound.searchDisturbStatus(conv));
            Assert.Equal(1, (int)Chat(conv)["IsTop"]);

            // 免打扰的会话来消息不闪；解除免打扰后按会话的闪烁开关
            Assert.False(TwinklesAfter(s.Zhou, conv, 302));
            s.Form.bound.openOrCloseDisturb("0", conv);
            s.Form.bound.openOrCloseFlash("0", conv);
            Assert.Equal("0", s.Form.bound.searchFalshStatus(conv));
            // With mute off but flashing off for this conversation, the icon still stays steady.
            Assert.False(TwinklesAfter(s.Zhou, conv, 302));
            s.Form.bound.openOrCloseFlash("1", conv);
            Assert.True(TwinklesAfter(s.Zhou, conv, 302));
            s.Form.Invoke(new Action(() => s.Form.twinkleNotifyIcon1.StopTwinkle()));

            // 手机端取消置顶（324）→ 这里收到 325
            s.Mobile.Send(new { cmd = 324, seq = s.Mobile.NextSeq(), conversationId = conv, topType = 0, reminedStatus = 0 });
            Assert.Equal("0", Until(() => s.Form.bound.getIsTop(conv), v => v == "0"));
            Assert.NotNull(s.Page.Wait("sendIsTopSucc(", conv + "',IsTop:'0'"));
        }

        [Fact]
        public void PinFromAnotherDeviceForAConversationNotYetHereIsKept()
        {
            const string conv = "301_304";
            // Both conversation tables are cleared so the pin arrives for a conversation that does
            // not exist locally.
            MsgChatDAL.DeleteMsgChatByConversationId(conv, Me);
            MsgChatDAL.DeleteMsgChatReByConversationId(conv, Me);
            s.Mobile.Send(new { cmd = 324, seq = s.Mobile.NextSeq(), conversationId = conv, topType = 1, reminedStatus = 0 });
            Assert.NotNull(s.Page.Wait("sendIsTopSucc(", conv));

            string m = Id("z");
            s.Zheng.Text(conv, "第一次找你", m, 301, 304);
            Arrived(conv, m);

            // The conversation made by the first message keeps the pin that arrived before it.
            Assert.Equal(1, (int)Until(() => Chat(conv), c => c != null)["IsTop"]);
        }

        [Fact]
        public void HistorySearchDraftsCopyAndDelete()
        {
            const string conv = "301_303";
            // The unique word makes exactly one message match the search.
            string a = Id("h"), b = Id("h"), word = Id("词");
            s.Wu.Text(conv, "周报已发", a, 301, 303);
            s.Wu.Text(conv, "请看" + word, b, 301, 303);
            Arrived(conv, b);

            JObject opened = JObject.Parse(s.Form.bound.historyNoRead(conv, "1", "", "301,303"));
            // At least 2, because earlier runs may have left unread messages in this conversation.
            // Opening the history marks them read.
            Assert.True((int)opened["unread"] >= 2);
            Assert.Contains(opened["list"], x => (string)x["msgid"] == a);
            Assert.Equal("1", Row(conv, r => r.msgid == a).IsRead);
            Assert.Equal("1", s.Form.bound.getNum(conv, "1", word, "all"));
            JObject found = JObject.Parse(s.Form.bound.historyMessage(conv, "0", "1", word, "301,303", "all"));
            Assert.Equal(b, (string)found["list"].Single()["msgid"]);
            // Looks up the conversation by the pinyin initials of the peer's name. Content holds
            // its latest message.
            JObject byPinyin = JArray.Parse(s.Form.bound.getConversationIdByPY("wm")).OfType<JObject>().Single();
            Assert.Equal(conv, (string)byPinyin["ConversationId"]);
            Assert.Equal("请看" + word, (string)byPinyin["Content"]);

            s.Form.bound.saveText("还没写完", conv);
            Assert.Equal("还没写完", s.Form.bound.getText(conv));
            Assert.Equal("还没写完", (string)JObject.Parse(s.Form.bound.listText())[conv]);
            s.Form.bound.deleteText(conv);
            Assert.Equal("", s.Form.bound.getText(conv));

            s.Form.bound.copyMsg("周报已发", "0");
            // Clipboard is read on the form's STA thread through Invoke.
            Assert.Equal("周报已发", Until(() => (string)s.Form.Invoke(new Func<string>(Clipboard.GetText)), t => t == "周报已发"));

            s.Form.bound.deleteRecords(conv);
            // Deleting the records empties the history and clears the chat's Text but keeps the
            // chat. deleteConList then removes the chat itself.
            Assert.Empty(JObject.Parse(s.Form.bound.historyMessage(conv, "0", "0", "", "301,303", "all"))["list"]);
            Assert.Equal("", (string)Chat(conv)["Text"]);
            Assert.Equal("{result:'true'}", s.Form.bound.deleteConList(conv));
            Assert.Null(Chat(conv));
        }

        [Fact]
        public void DiscussionGroupFromFirstMessageToFixedGroup()
        {
            string guid = Id("g"), first = Id("g");
            // An empty conversation id makes the client create one. The peer reads it from the 265
            // frame for the first message.
            s.Form.bound.sendMethodGroup("", guid, "讨论一下", "301,302,303", "301", "孙明,周强,吴敏", first, "0");
            string cid = (string)s.Zhou.Next(j => (int)j["cmd"] == 265 && (string)j["msgId"] == first)["conversationId"];
            Assert.Equal(32, cid.Length);
            Assert.NotNull(s.Page.Wait("sendSuccess(", guid));
            Assert.Equal("孙明,周强,吴敏", (string)Chat(cid)["Name"]);

            // 加人（275 → 33043），别的成员收到 275
            s.Form.bound.onAddGroupItems(cid, "305", "301", "301,302,303,305", "", "1");
            JObject added = s.Wu.Next(j => (int)j["cmd"] == 275 && (string)j["list"][0]["conversationId"] == cid);
            Assert.Equal(1, (int)added["list"][0]["type"]);
            Assert.Contains("您邀请王磊加入讨论组", s.Page.Wait("tempGroupChangeRsp(", cid));
            Assert.Contains("305", MsgChatDAL.SelectChatReMembers(cid, Me));

            // 移除别人是 type 2
            s.Form.bound.onQuitGroupItems(cid, "303", "301", "301,302,303,305", "", "1");
            s.Wu.Next(j => (int)j["cmd"] == 275 && (string)j["list"][0]["conversationId"] == cid && (int)j["list"][0]["type"] == 2);
            Assert.Contains("吴敏被管理员移除了讨论组", s.Page.Wait("tempGroupChangeRsp(", "吴敏被管理员移除"));
            // 成员 id 带 "3_" 前缀时同样去掉被移除的人
            s.Form.bound.onQuitGroupItems(cid, "305", "301", "3_301,3_302,3_305", "", "1");
            Assert.NotNull(s.Page.Wait("tempGroupChangeRsp(", "王磊被管理员移除"));
            Assert.Equal("301,302", Sorted(MsgChatDAL.SelectChatReMembers(cid, Me)));

            // 周强改名（294）→ 这里收到 294 推送
            s.Zhou.Send(new
            {
                cmd = 294, seq = s.Zhou.NextSeq(),
                list = new[] { new { seq = s.Zhou.NextSeq(), conversationId = cid, senderId = 302, sendTime = DateTime.Now.ToString("yyMMddHHmmss"), recipientIds = new[] { "3_301", "3_302", "3_305" }, imGroupName = "周末加班", imGroupNameType = "2" } }
            });
            Assert.NotNull(s.Page.Wait("updateGroSuccess(", cid));
            Assert.Equal("周末加班", MsgChatDAL.GetName(Me, cid));
            Assert.Equal("周强修改讨论组名为周末加班", NetBitsText(Row(cid, r => r.Type == "4" && r.SpeakerId == "302")));

            // 升级成固定群（321 → 33089）：会话、记录都搬到新群号
            s.Form.bound.upGroOnTem(cid, "周末加班");
            // The 321 frame carries the new fixed group id. Afterwards the discussion's chat is
            // gone and its records are found under that id.
            JObject up = s.Zhou.Next(j => (int)j["cmd"] == 321 && (string)j["tempGroupId"] == cid);
            string gid = ((long)up["groupId"]).ToString();
            Assert.NotNull(s.Page.Wait("callbackGoupOnTem(", gid));
            JObject g = Until(() => JArray.Parse(s.Form.bound.groupList()).OfType<JObject>().FirstOrDefault(x => (string)x["groupId"] == gid), x => x != null);
            Assert.Equal("周末加班", (string)g["groupName"]);
            Assert.Null(Chat(cid));
            Assert.Contains(MsgRecordsDAL.GetRecordsByConId(gid, Me), r => r.msgid == first);
        }

        [Fact]
        public void RenamePushForADiscussionNotYetHereCreatesItWithSearchRows()
        {
            // An id that no earlier test can have used.
            string cid = "v6" + Guid.NewGuid().ToString("N").Substring(2);
            s.Zhou.Send(new
            {
                cmd = 294, seq = s.Zhou.NextSeq(),
                list = new[] { new { seq = s.Zhou.NextSeq(), conversationId = cid, senderId = 302, sendTime = DateTime.Now.ToString("yyMMddHHmmss"), recipientIds = new[] { "3_301", "3_302", "3_303" }, imGroupName = "新讨论组", imGroupNameType = "2" } }
            });

            // The rename creates the missing conversation and a search row for every member listed
            // in recipientIds.
            Assert.NotNull(s.Page.Wait("updateGroSuccess(", cid));
            Assert.Equal("新讨论组", MsgChatDAL.GetName(Me, cid));
            List<ConModel> rows = ChatContactsDAL.SearchGroTemPeoID(cid, Me);
            Assert.Equal(new[] { "301", "302", "303" }, rows.Select(r => r.ConID.ToString()).OrderBy(x => x));
            s.Form.bound.getConversationIdByPY("xtlz");
            Assert.Contains(JArray.Parse(s.Form.bound.getGroupMsg("xtlz")), x => (string)x["ConversationId"] == cid);
        }

        /// <summary>服务器推来的文本帧，经程序自己的接收队列分发</summary>
        private void Push(object frame)
        {
            // Skips the server. The anonymous frame is turned into JSON and fed to the client's
            // receive dispatch.
            s.Form.msgManager.wsm.doMsgDeliver(JObject.Parse(JsonConvert.SerializeObject(frame)));
        }

        [Fact]
        public void DiscussionNoticesUseEachEntryAndWholeIds()
        {
            string a = Id("r"), b = Id("r"), c = Id("x"), d = Id("x"), e = Id("x"), now = DateTime.Now.ToString("yyMMddHHmmss");
            string[] us = { "3_301", "3_302", "3_303" };
            // 一次改名推送里两条、两个改名人：各记各的
            Push(new { cmd = 294, seq = 1700000001, list = new[] {
                new { seq = 1, conversationId = a, senderId = 302, sendTime = now, recipientIds = us, imGroupName = "甲组", imGroupNameType = "2" },
                new { seq = 2, conversationId = b, senderId = 303, sendTime = now, recipientIds = us, imGroupName = "乙组", imGroupNameType = "2" } } });
            Assert.NotNull(s.Page.Wait("updateGroSuccess(", b));
            MsgRecord renamed = Row(b, r => r.Type == "4");
            Assert.Equal("303", renamed.SpeakerId);
            Assert.Equal("吴敏修改讨论组名为乙组", NetBitsText(renamed));

            // 周强移除 3011（含我的 id 301）：被移除的不是我
            s.Zhou.Send(new { cmd = 275, seq = s.Zhou.NextSeq(), list = new[] { new { seq = s.Zhou.NextSeq(), type = 2, conversationId = c, sendTime = now, senderId = 302,
                targetId = new[] { 3011 }, recipientIds = new[] { "3_301", "3_302", "3_3011" }, imGroupName = "", imGroupNameType = 1 } } });
            Assert.Contains("被管理员移除了讨论组", s.Page.Wait("tempGroupChange(", c));

            // 没带名称类型的邀请照样建会话；成员里只有 3011 而没有我的通知不建会话
            Push(new { cmd = 275, seq = 1700000002, list = new[] {
                new { seq = 3, type = 1, conversationId = d, senderId = 302, targetId = new[] { 303 }, recipientIds = us, imGroupName = "", imGroupNameType = "" },
                new { seq = 4, type = 3, conversationId = e, senderId = 304, targetId = new[] { 304 }, recipientIds = new[] { "3_302", "3_3011" }, imGroupName = "", imGroupNameType = "1" } } });
            Assert.NotNull(s.Page.Wait("tempGroupChange(", e));
            Assert.True(MsgChatDAL.GetISConversation(d, Me));
            Assert.False(MsgChatDAL.GetISConversation(e, Me));
        }

        [Fact]
        public void FullListsWithAnEmptyGroupStillStoreTheOthers()
        {
            string empty = Id("e"), fresh = Id("e"), t = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The empty group comes first in the list. The second group, unknown locally, must
            // still get its search rows.
            Push(new { cmd = 328, seq = 1700000003, count = 2, groupList = new[] {
                new { groupId = empty, groupName = "", count = 0, memberList = new long[0], createTime = t, managerId = 302 },
                new { groupId = fresh, groupName = "", count = 3, memberList = new long[] { 301, 302, 303 }, createTime = t, managerId = 302 } } });
            // 服务器列出、本地还没有的讨论组也有搜索行
            Assert.Equal("301,302,303", Until(() => string.Join(",", ChatContactsDAL.SearchGroTemPeoID(fresh, Me).Select(r => r.ConID).OrderBy(x => x)), v => v == "301,302,303"));

            // Ticks keep group ids distinct between runs: 990000000000 plus at most 99999999. The
            // empty group gid+1 is listed first.
            long gid = 990000000000 + DateTime.Now.Ticks % 100000000;
            Push(new { cmd = 327, seq = 1700000004, groupList = new[] {
                new { groupId = gid + 1, groupName = "空群", managerId = 302, createTime = t, memberList = new long[0] },
                new { groupId = gid, groupName = "全量群", managerId = 302, createTime = t, memberList = new long[] { 301, 302 } } } });
            Assert.Equal("301,302", Until(() => Sorted(GroupDAL.GetMembersById(Me, gid.ToString())), m => m == "301,302"));
        }

        [Fact]
        public void FixedGroupBatchGoesOnPastAPictureItCannotRead()
        {
            string pic = Id("w"), clip = Id("w"), text = Id("w");
            const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
            // Another group number made from ticks. No local members exist for it.
            SendStaticGroupMsgReq q = new SendStaticGroupMsgReq { cmd = 314, seq = 1, groupId = 980000000000 + DateTime.Now.Ticks % 100000000, imCount = 3 };
            // WebP 图片读不出；小视频所在的群本地没有成员
            byte[][] bodies = { Convert.FromBase64String("UklGRhoAAABXRUJQVlA4TA0AAAAvAAAAEAcQERGIiP4HAA=="),
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { fileName = "clip.mp4", contant = png, sourceid = 7, fileLength = 10, blockLength = 10 })), Encoding.UTF8.GetBytes("还在") };
            // Types pair by index with bodies and ids: picture, clip, text.
            uint[] types = { 2, 12, 0 };
            string[] ids = { pic, clip, text };
            for (int i = 0; i < 3; i++)
                q.list.Add(new GroupChatReqMsg { seq = (uint)(i + 1), type = types[i], senderId = 302, sendTime = "", imgType = "", content = bodies[i], count = bodies[i].Length, msgid = ids[i] });
            // The request body goes through the binary receive path. The clip and text reaching
            // the page shows the batch went on after the unreadable first item.
            s.Form.msgManager.wsm.doDeliver(q.writeBody());
            Assert.NotNull(s.Page.Wait("pushContactMessage(", clip));
            Assert.NotNull(s.Page.Wait("pushContactMessage(", text));
        }

        [Fact]
        public void FixedGroupCreateMessagesChangesAndFullListOnReconnect()
        {
            string name = "群" + Id("f");
            s.Form.bound.createGroup(name, "301,302,303", "301");
            // The server announces the new group to members with 279, carrying its groupId.
            JObject made = s.Zhou.Next(j => (int)j["cmd"] == 279 && (string)j["groupName"] == name);
            string gid = ((long)made["groupId"]).ToString();
            Assert.NotNull(s.Page.Wait("groupCreateRsp(", gid));
            Assert.Equal("301,302,303", Until(() => Sorted(GroupDAL.GetMembersById(Me, gid)), m => m == "301,302,303"));
            // The creation notice sent to members names the creator and the group.
            Assert.Equal("孙明创建了群" + name, Encoding.UTF8.GetString(s.Zhou.Notice(long.Parse(gid)).content));

            // 我发（314 → 33082），对方收到 314；对方发，我收到
            string mine = Id("s"), theirs = Id("s");
            s.Form.bound.sendStaticTempGroMsg(gid, "0", "大家好", mine, "0", "0", "0");
            GroupChatReqMsg got = s.Zhou.GroupItem(long.Parse(gid), mine);
            Assert.Equal("大家好", Encoding.UTF8.GetString(got.content));
            Assert.Equal(301u, got.senderId);
            Assert.NotNull(s.Page.Wait("sendSuccess(", mine));
            Assert.Equal("大家好", Row(gid, r => r.msgid == mine).Text);
            s.Zhou.GroupText(long.Parse(gid), "收到", theirs);
            Assert.Equal("302", Row(gid, r => r.msgid == theirs).SpeakerId);
            // The page line holds escaped JSON, so quotes are unescaped before matching.
            Assert.Contains("\"IsStaticGroup\":\"1\"", s.Page.Wait("pushContactMessage(", theirs).Replace("\\\"", "\""));

            // 改名（280 type 0）、移人（type 2）：279 更新本地，281 通知进群记录
            s.Form.bound.changeStaticGro(gid, name + "二期", "", "0");
            Assert.Equal(name + "二期", Until(() => GroupDAL.GetIsStaticGroup(Me, gid), n => n == name + "二期"));
            s.Form.bound.changeStaticGro(gid, name + "二期", "303", "2");
            Assert.Equal("301,302", Until(() => Sorted(GroupDAL.GetMembersById(Me, gid)), m => m == "301,302"));
            Assert.NotNull(Row(gid, r => r.Type == "4" && NetBitsText(r).Contains("吴敏被孙明移出群")));
            // The removed member still sees a 279 listing the remaining members.
            Assert.Contains("301,302", Until(() => s.Wu.Seen279(gid), v => v.Contains("301,302")));

            // 断线重连（关闭码 1002，5 秒后重连）：服务器以 327 下发全部固定群；手机端也被断开，重新登录
            GroupDAL.DeleteGroupSql(Me, gid);
            GroupDAL.DeleteGroupPeoSql(Me, gid);
            s.Server.Get("/im/kick?contactId=" + Me + "&code=1002");
            s.Mobile.Dispose();
            // The replaced Mobile peer is the one later tests and Dispose use.
            s.Mobile = Peer.Login(s.Server, "13900006001", "sun301", "mobile", 1003);
            // 30 seconds, to cover the 5-second reconnect delay and the full list.
            Assert.Equal(name + "二期", Until(() => GroupDAL.GetIsStaticGroup(Me, gid), n => n == name + "二期", 30000));
            Assert.Equal("301,302", Until(() => Sorted(GroupDAL.GetMembersById(Me, gid)), m => m == "301,302"));
        }

        private static string Sorted(string csv)
        {
            // null becomes empty, empty items are dropped, and ids sort as text.
            return string.Join(",", (csv ?? "").Split(',').Where(x => x != "").OrderBy(x => x));
        }

        private static string NetBitsText(MsgRecord r)
        {
            // A record whose content is not a ChatBoxContent gives "".
            IPILib.Controls.ChatBoxContent cb = IPIUtility.NetBits.BytesToObject(r.Content) as IPILib.Controls.ChatBoxContent;
            return cb != null && cb.Text != null ? cb.Text : "";
        }

        [Fact]
        public void BroadcastToADepartmentAndFromTheEnterprise()
        {
            string toSales = "销售部开会 " + Id("b"), toAll = "全体通知 " + Id("b");
            // Department 3 holds two online members and one who is never online. Both online
            // members get 268, and the member from department 2 must get none within 2 seconds.
            s.Form.bound.sendRadiate("3", "1", toSales);
            Assert.Equal(toSales, (string)s.Wu.Next(j => (int)j["cmd"] == 268 && ((string)j["content"]).StartsWith("销售部开会"))["content"]);
            Assert.Equal(toSales, (string)s.Zheng.Next(j => (int)j["cmd"] == 268 && ((string)j["content"]).StartsWith("销售部开会"))["content"]);
            Assert.NotNull(s.Page.Wait("WEBRadiateSuccess(", "1"));
            Assert.Throws<TimeoutException>(() => s.Zhou.Next(j => (int)j["cmd"] == 268 && (string)j["content"] == toSales, 2000));

            // 周强发给全企业（recipientIds 为 null），我收到 268：进系统会话 "-1"
            s.Zhou.Send(new { cmd = 263, seq = s.Zhou.NextSeq(), recipientIds = (string[])null, content = toAll, type = 0, token = 0, senderId = 302 });
            Assert.NotNull(s.Page.Wait("sendRadiateSuccess(", toAll));
            MsgRecord r = Row("-1", x => x.Text == toAll);
            Assert.Equal("5", r.Type);
            Assert.Equal("302", r.SpeakerId);
            Assert.Equal("系统消息", (string)Chat("-1")["Name"]);

            // A department with no members makes the page show a message instead of sending.
            s.Form.bound.sendRadiate("99", "1", "没人");
            Assert.NotNull(s.Page.Wait("propBoxShow(", "此企业部门下没有开户人员"));
        }

        // ---------- 规则 ----------

        [Fact]
        public void SystemConversationsGoOutAndComeBackUnderTheServerCodes()
        {
            // The local id "-3" goes out as conversation "1". An incoming "13" is stored under
            // "-1".
            s.Form.bound.setTop("-3", "1");
            Assert.Equal(1, (int)s.Mobile.Next(j => (int)j["cmd"] == 325 && (string)j["conversationId"] == "1")["topType"]);

            s.Mobile.Send(new { cmd = 324, seq = s.Mobile.NextSeq(), conversationId = "13", topType = 2, reminedStatus = 1 });
            Assert.NotNull(s.Page.Wait("callbackOpenDis(", "ConversationId:'-1'"));
            Assert.Equal("1", Until(() => s.Form.bound.searchDisturbStatus("-1"), v => v == "1"));
            s.Mobile.Send(new { cmd = 324, seq = s.Mobile.NextSeq(), conversationId = "13", topType = 2, reminedStatus = 0 });
            Assert.Equal("0", Until(() => s.Form.bound.searchDisturbStatus("-1"), v => v == "0"));
            s.Form.bound.setTop("-3", "0");
        }

        [Fact]
        public void QuittingMyselfIsType3AndEveryEmptyConversationGetsItsOwnId()
        {
            // An empty id makes a new id on every call. A given id is returned unchanged.
            string cid = s.Form.msgManager.GetConversationId("", "w1");
            Thread.Sleep(2);
            Assert.NotEqual(cid, s.Form.msgManager.GetConversationId("", "w2"));
            Assert.Equal("given", s.Form.msgManager.GetConversationId("given", "w3"));

            string first = Id("q");
            s.Form.bound.sendMethodGroup(cid, Id("g"), "要走了", "301,302,303", "301", "", first, "0");
            s.Zhou.Next(j => (int)j["cmd"] == 265 && (string)j["msgId"] == first);
            // Removing oneself goes out as type 3, not 2.
            s.Form.bound.onQuitGroupItems(cid, "301", "301", "302,303", "", "1");

            JObject left = s.Zhou.Next(j => (int)j["cmd"] == 275 && (string)j["list"][0]["conversationId"] == cid);
            Assert.Equal(3, (int)left["list"][0]["type"]);
            Assert.Contains("孙明退出讨论组", s.Page.Wait("tempGroupChangeRsp(", cid));
        }

        [Fact]
        public void BroadcastGoesOutInBatchesOfAThousand()
        {
            // 1001 recipients must leave as two 263 frames, 1000 plus 1.
            List<Contract> many = Enumerable.Range(1, 1001).Select(i => new Contract { ContactId = 900000 + i }).ToList();
            int before = Count263();

            s.Form.msgManager.sendRadiateS(many, "1", "分批");

            Assert.Equal(before + 2, Until(Count263, n => n >= before + 2));
        }

        private int Count263()
        {
            // Counts this user's outgoing 263 frames in the server log.
            return s.Server.Log.Split('\n').Count(l => l.Contains("[im 301]") && l.Contains(" 263 {"));
        }

        /// <summary>一次登录供本类各测试共用</summary>
        public sealed class Session : IDisposable
        {
            public StubServer Server;
            public MainForm Form;
            public Peer Zhou, Wu, Zheng, Mobile;
            public readonly PageLog Page = new PageLog();
            private Thread ui;
            /// <summary>
            /// Set on the UI thread when the form is disposed, and read by its loop, hence
            /// volatile.
            /// </summary>
            private volatile bool closed;

            public void Start(StubServer server)
            {
                if (Server != null) return;
                Server = server;
                // The enterprise must exist before any of its users log in.
                AddEnterprise(server.SeedFile, server.TxlPort);
                Trace.Listeners.Add(Page);
                Zhou = Peer.Login(server, "13900006002", "zhou302", "pc", 1003);
                Wu = Peer.Login(server, "13900006003", "wu303", "pc", 1003);
                Zheng = Peer.Login(server, "13900006004", "zheng304", "pc", 1003);
                Mobile = Peer.Login(server, "13900006001", "sun301", "mobile", 1003);
                // The client's own login, with the password hashed as the login window hashes it.
                Assert.Equal(1, TxlNetManager.getInstance().login("127.0.0.1", server.TxlPort, "13900006001", Md5Hex("sun301")));
                TxlConstants.UserName = "孙明";
                CommonTxlManager cm = new CommonTxlManager(TxlNetManager.getInstance());
                Assert.True(cm.InitMsgToken());
                ContactManager contactM = new ContactManager(TxlNetManager.getInstance());
                contactM.SyncContact();
                // Department 3 must hold its three contacts, which shows the contact sync has
                // finished.
                Until(() => ContactDAL.GetAllContractsByDepId1(DepartmentDAL.GetAllDepartmentsId(Me, "3"), Me).Count, n => n == 3);
                ManualResetEvent made = new ManualResetEvent(false);
                // MainForm is created and pumped on this thread. Test threads reach it through
                // Invoke or the bound methods.
                ui = new Thread(() =>
                {
                    Form = new MainForm(contactM, cm, "1", "1", null, null);
                    made.Set();
                    // 消息循环转到 Dispose 关了窗口为止：Mono 的 Application.ExitThread 把退出消息投给最先建界面的线程，不一定是这一个。
                    // Mono 的 X11 驱动在几个界面线程之间偶有竞态（集合被改），抛出后接着转
                    while (!closed) { try { Application.DoEvents(); } catch (InvalidOperationException) { } Thread.Sleep(20); }
                }) { IsBackground = true };
                // STA is needed for the form and for Clipboard on this thread.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                made.WaitOne();
                // Called in the order the page would call them. Another member seeing a 260 with
                // status 1 for this user shows the client is online.
                Form.bound.getHeard();
                Form.bound.firstLoad();
                Zhou.Next(j => (int)j["cmd"] == 260 && (long)j["contactId"] == Me && (int)j["status"] == 1);
            }

            /// <summary>种子里加企业 1003 和它的用户，等服务器重读</summary>
            private static void AddEnterprise(string seedFile, int txlPort)
            {
                JObject seed = JObject.Parse(File.ReadAllText(seedFile));
                string[] names = { "孙明", "周强", "吴敏", "郑洁", "王磊" };
                string[] pws = { "sun301", "zhou302", "wu303", "zheng304", "wang305" };
                JArray contacts = new JArray();
                // Users get mobiles ending 6001 to 6005 and contact ids 301 to 305. The first two
                // go to department 2 and the rest to department 3.
                for (int i = 0; i < 5; i++)
                {
                    ((JArray)seed["users"]).Add(new JObject { ["mobile"] = "1390000600" + (i + 1), ["password"] = pws[i] });
                    contacts.Add(new JObject
                    {
                        ["id"] = 301 + i, ["mobile"] = "1390000600" + (i + 1), ["name"] = names[i], ["sex"] = "1", ["position"] = "职员",
                        ["depts"] = new JArray(i < 2 ? 2 : 3), ["sort"] = i + 1
                    });
                }
                ((JArray)seed["enterprises"]).Add(new JObject
                {
                    ["entId"] = 1003, ["code"] = "QIMING", ["name"] = "启明测试有限公司", ["shortName"] = "启明测试",
                    ["departments"] = JArray.FromObject(new[] { new { id = 1, parentId = 0, name = "启明测试", sort = 1 }, new { id = 2, parentId = 1, name = "技术部", sort = 1 }, new { id = 3, parentId = 1, name = "销售部", sort = 2 } }),
                    ["contacts"] = contacts
                });
                File.WriteAllText(seedFile, seed.ToString());
                TxlConstants.EntId = 1003;
                // Login keeps failing until the server has reloaded the seed. The probe connection
                // is then closed.
                Until(() => TxlNetManager.getInstance().login("127.0.0.1", txlPort, "13900006005", Md5Hex("wang305")), r => r == 1);
                TxlNetManager.getInstance().closeConnection();
            }

            public void Dispose()
            {
                // Nothing to undo if Start never ran.
                if (Server == null) return;
                if (Form.msgManager != null)
                {
                    // 程序没有主动断开的路径：不再重连（status 1），再让服务器关掉连接。心跳线程停不下来：
                    // 拿走它的等待表，它就只记错误日志，不再改静态的心跳间隔、也不再碰已关闭的窗口（免得影响后面的测试）
                    WSConnection conn = (WSConnection)typeof(WSManager).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form.msgManager.wsm);
                    conn.status = 1;
                    Form.msgManager.wsm.LoginStatus = 1;
                    typeof(WSManager).GetField("dicReqheat", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form.msgManager.wsm, null);
                    Server.Get("/im/kick?contactId=" + Me + "&code=1000");
                }
                // The peers close before the form, then the form is disposed on its own thread.
                // Setting closed ends the loop, and Join waits up to 5 seconds.
                foreach (Peer p in new[] { Zhou, Wu, Zheng, Mobile }) p.Dispose();
                Form.Invoke(new Action(() =>
                {
                    Form.Dispose();
                    closed = true;
                }));
                ui.Join(5000);
                Trace.Listeners.Remove(Page);
                TxlNetManager.getInstance().closeConnection();
                // The static login state is cleared so later tests do not run as this user.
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
                // Keeps only lines for the page, without the 6-character "page: " prefix.
                if (message != null && message.StartsWith("page: ")) lock (lines) lines.Add(message.Substring(6));
            }

            public string Wait(string fn, string part, int ms = 20000)
            {
                // Checks ms/100 + 1 times, every 100 ms, and returns the latest matching line. It
                // returns null on timeout, which callers assert against.
                for (int i = 0; i <= ms / 100; i++)
                {
                    lock (lines)
                    {
                        string l = lines.LastOrDefault(x => x.StartsWith(fn) && x.Contains(part));
                        if (l != null) return l;
                    }
                    Thread.Sleep(100);
                }
                return null;
            }
        }
    }
}
