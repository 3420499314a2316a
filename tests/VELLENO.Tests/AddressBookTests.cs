/*
 * Each test signs the real client in to the shared stub server, or acts as a made-up user by
 * setting TxlConstants.ContactId. It then triggers a sync, or hands the client a push frame, and
 * polls the local tables and the trace output until they match one expected string. Tests that
 * pose as a fixed user id save and restore TxlConstants.ContactId and wipe that user's rows before
 * and after. Tests that change the server's data rewrite its seed file and wait for the server log
 * to report a reload. They restore the original text in finally, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IPIProtocol;
using IPIProtocol.txl;
using Newtonsoft.Json.Linq;
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Manager.msgmanager;
using VELLENO.Model;
using Xunit;
using static VELLENO.Tests.Helpers;

namespace VELLENO.Tests
{
    /// <summary>通讯录：登录后的同步、变更通知与在线状态、意见反馈，以及它们依赖的规则</summary>
    [Collection("stub server")]
    public class AddressBookTests
    {
        /// <summary>
        /// The collection fixture shared by every test in the "stub server" collection.
        /// </summary>
        private readonly StubServer server;

        public AddressBookTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void LoginSyncStoresTheAddressBookAndTheNextLoginTakesSeedChanges()
        {
            // The seed text is kept before any edit so finally can put it back. RestoreSeed does
            // nothing when the file is unchanged.
            string seed = File.ReadAllText(server.SeedFile);
            try
            {
                long me = Login("13800000004", "zhao123");
                // Wiping first means the state afterwards comes from this sync alone.
                Wipe(me);
                new ContactManager(TxlNetManager.getInstance()).SyncContact();
                // Contact 104 belongs to departments 2 and 3, so it gives two links. The -1
                // department appears even though the seed does not list it. The three LoginInfo
                // sync flags must each read 2 after this full sync.
                WaitFor("101张伟,102李娜,103王芳,104赵磊|-1未分配,1星河科技,2研发部,3市场部|101@2,102@2,103@3,104@2,104@3|2,2,2", () => State(me) + "|" + Flags(me));

                EditSeed(e =>
                {
                    e["contacts"].First(c => (int)c["id"] == 103)["name"] = "王芳芳";
                    e["contacts"].First(c => (int)c["id"] == 101).Remove();
                    ((JArray)e["contacts"]).Add(JObject.Parse("{id:108,mobile:'13800000008',name:'孙丽',depts:[3],sort:3}"));
                    e["departments"].First(d => (int)d["id"] == 3)["name"] = "市场营销部";
                });
                // This second login is not followed by Wipe, so the sync starts from the stored
                // book. Its result shows 101 gone together with its 101@2 link, 103 and department
                // 3 renamed, and 108 added with the link 108@3.
                me = Login("13800000004", "zhao123");
                new ContactManager(TxlNetManager.getInstance()).SyncContact();
                WaitFor("102李娜,103王芳芳,104赵磊,108孙丽|-1未分配,1星河科技,2研发部,3市场营销部|102@2,103@3,104@2,104@3,108@3", () => State(me));
            }
            finally
            {
                RestoreSeed(seed);
                // The connection is closed so the next test logs in fresh on the same
                // TxlNetManager instance.
                TxlNetManager.getInstance().closeConnection();
            }
        }

        [Fact]
        public void ContactNoticeResyncsAndPresenceReachesThePage()
        {
            string seed = File.ReadAllText(server.SeedFile);
            PageLines page = new PageLines();
            // Lines the page would receive reach Trace, so this listener sees them. It is removed
            // in finally.
            Trace.Listeners.Add(page);
            MainForm form = null;
            try
            {
                long me = Login("13800000003", "wang123");
                Wipe(me);
                ContactManager cm = new ContactManager(TxlNetManager.getInstance());
                cm.SyncContact();
                WaitFor("101张伟,102李娜,103王芳,104赵磊", () => State(me).Split('|')[0]);
                form = new MainForm(cm, new CommonTxlManager(TxlNetManager.getInstance()), "1", "1", "1,1,1,1,1,1,1", null);
                // This is only used for its wsm, which takes the injected frames through the
                // normal receive path.
                MsgSendManager msg = new MsgSendManager(form, form.ctm, form.CurrentUser);

                // 261：服务器说通讯录变了，客户端增量同步后让网页刷新
                EditSeed(e => e["contacts"].First(c => (int)c["id"] == 102)["name"] = "李娜娜");
                // The frame goes straight into the receive dispatch without a socket. The client
                // must re-sync to see the new name and tell the page updateCategory("0").
                msg.wsm.doMsgDeliver(JObject.Parse("{cmd:261,seq:70001,utype:0}"));
                WaitFor("101张伟,102李娜娜,103王芳,104赵磊|True", () => State(me).Split('|')[0] + "|" + page.Has("page: updateCategory(\"0\")"));

                // 33066 批量状态、260 上下线，网页用 webGetStatus 读
                ClearStatus();
                msg.wsm.doMsgDeliver(JObject.Parse("{cmd:33066,seq:70002,contactStatusList:[{contactId:101,type:2,status:1}]}"));
                msg.wsm.doMsgDeliver(JObject.Parse("{cmd:260,seq:70003,contactId:102,status:1,type:1}"));
                // 101 comes from the batch frame and 102 from the single 260 frame, both with
                // status 1. 999 was never reported, so webGetStatus gives 0.
                WaitFor("1,1,0", () => form.bound.webGetStatus("101") + "," + form.bound.webGetStatus("102") + "," + form.bound.webGetStatus("999"));
                msg.wsm.doMsgDeliver(JObject.Parse("{cmd:260,seq:70004,contactId:102,status:0,type:1}"));
                WaitFor("0", () => form.bound.webGetStatus("102"));
            }
            finally
            {
                Trace.Listeners.Remove(page);
                ClearStatus();
                RestoreSeed(seed);
                if (form != null) form.Dispose();
                TxlNetManager.getInstance().closeConnection();
            }
        }

        [Fact]
        public void FeedbackReachesTheServer()
        {
            try
            {
                Login("13800000002", "li123");
                // The random 8-character suffix makes the text unique, so an earlier run's line in
                // the server log cannot match.
                string text = "建议" + Guid.NewGuid().ToString("N").Substring(0, 8);
                new ContactManager(TxlNetManager.getInstance()).ConFeedBack(text);
                // The server logs feedback as name(mobile), then the client type and OS version in
                // brackets, then the text.
                WaitFor("True", () => server.Log.Contains("李娜(13800000002) [pc " + Environment.OSVersion + "] " + text).ToString());
            }
            finally
            {
                TxlNetManager.getInstance().closeConnection();
            }
        }

        [Fact]
        public void OpeningADepartmentFetchesExtendedInfoAndPhotosArriveAfterPageLoad()
        {
            PageLines page = new PageLines();
            Trace.Listeners.Add(page);
            MainForm form = null;
            // Photos are written as <id>.jpg here. Deleting them before and after means
            // File.Exists can only pass on a fresh download.
            string dir = Path.Combine(Application.StartupPath, "ImgHeard");
            string[] ids = { "101", "102", "103", "104" };
            try
            {
                long me = Login("13800000002", "li123");
                Wipe(me);
                ContactManager cm = new ContactManager(TxlNetManager.getInstance());
                cm.SyncContact();
                WaitFor("101张伟,102李娜,103王芳,104赵磊", () => State(me).Split('|')[0]);
                form = new MainForm(cm, new CommonTxlManager(TxlNetManager.getInstance()), "1", "1", "1,1,1,1,1,1,1", null);
                foreach (string id in ids) File.Delete(Path.Combine(dir, id + ".jpg"));

                form.bound.getDepPeo("3");
                // Only contacts 103 and 104 are linked to department 3 in the seed, so only they
                // gain ExtInfo.
                WaitFor("103{\"empNo\":\"XH003\"},104{\"empNo\":\"XH004\"}", () => string.Join(",", ContactDAL.GetAllContracts(me).Where(c => c.ExtInfo != null).Select(c => c.ContactId + c.ExtInfo)));

                // 排在最前的 100 服务器上没有头像：跳过他，其余照取
                ContactDAL.AddContactFull(me, new List<Contract> { new Contract { ContactId = 100, Name = "无头像", IsExistsPhoto = true } });
                form.THgetPhotoMsg();
                // The page-load flag is raised after the fetch starts. The wait needs both the
                // files on disk with the Photo column set and an updateHeaderImg call for 102.
                form.pageLoaded = 1;
                WaitFor("True,True,True,True|True", () => string.Join(",", ids.Select(id => File.Exists(Path.Combine(dir, id + ".jpg")) && ContactDAL.GetContactById(long.Parse(id), me).Photo != null))
                    + "|" + page.Has("page: updateHeaderImg(\"102\")"));
            }
            finally
            {
                Trace.Listeners.Remove(page);
                foreach (string id in ids) File.Delete(Path.Combine(dir, id + ".jpg"));
                if (form != null) form.Dispose();
                TxlNetManager.getInstance().closeConnection();
            }
        }

        [Fact]
        public void IncrementalRenameIsStoredEvenWhenAChatTitleCannotTakeIt()
        {
            // The handlers here read TxlConstants.ContactId rather than a login, so the test poses
            // as user 9018 and restores the old value in finally.
            long saved = TxlConstants.ContactId;
            const long me = 9018;
            try
            {
                TxlConstants.ContactId = me;
                Wipe(me);
                // 7 本地还没有名字：讨论组标题里找不到他的旧名字
                ContactDAL.AddContactFull(me, new List<Contract> { new Contract { ContactId = 7 } });
                MsgChatDAL.AddConversation(new MsgChat { ConversationId = "9002", Name = "讨论组", Members = "7,15", Type = 1 }, me);
                new ContactManager(TxlNetManager.getInstance());
                // Contact 7 has no name yet, so the rename cannot be found in the title of
                // conversation 9002. The state still shows 7 renamed, with no departments or
                // links.
                Deliver(32987, new ContactAddRsp { LstUpdateContact = new List<UpdateContactInfo> { new UpdateContactInfo { ContactId = 7, Name = "甲" } }, DataVersion = 9 });
                WaitFor("7甲||", () => State(me));
            }
            finally
            {
                MsgChatDAL.DeleteMsgChatByConversationId("9002", me);
                Wipe(me);
                TxlConstants.ContactId = saved;
            }
        }

        [Fact]
        public void FullGroupListWithAnEmptyGroupStoresEveryGroup()
        {
            long saved = TxlConstants.ContactId;
            const long me = 9019;
            try
            {
                TxlConstants.ContactId = me;
                ContactDAL.AddContactFull(me, new List<Contract> { new Contract { ContactId = 7, Name = "甲" } });
                // The handler is called directly with an unencrypted message. The empty group 501
                // comes first, and it must not stop 502 from being stored.
                new StaticGroupFullHandler().doProcess(new MessageInfo(new MessageHeader((ushort)32983), new StaticGroupSyncRsp { TempGroupMsg = new List<TempGroupMsg>
                {
                    new TempGroupMsg { groupId = 501, groupName = "空群", createTime = "20240131093000", TempMembers = new List<long>() },
                    new TempGroupMsg { groupId = 502, groupName = "项目群", createTime = "20240131093000", TempMembers = new List<long> { 7 } }
                } }));
                // An empty group is stored with an empty member string, which gives "501:".
                Assert.Equal("501:,502:7", string.Join(",", GroupDAL.GetAllGroup(me).OrderBy(g => g.groupId).Select(g => g.groupId + ":" + g.members)));
            }
            finally
            {
                GroupDAL.DeleteGroupSql(me);
                GroupDAL.DeleteGroupPeoSql(me);
                // Wipe does not touch groups or temp chat contacts, so these are cleared
                // separately.
                ChatContactsDAL.DeleteChatContactsTemp(me);
                Wipe(me);
                TxlConstants.ContactId = saved;
            }
        }

        [Fact]
        public void IncrementalDeletionDropsContactsLinksAndTheirOneToOneConversations()
        {
            long saved = TxlConstants.ContactId;
            const long me = 15;
            // One-to-one ids put the smaller number first by value. That makes 15_120 rather than
            // 120_15, even though "120" sorts before "15" as text. 9001 is not in that form, so it
            // is kept.
            string[] convs = { "7_15", "15_120", "15_16", "9001" };
            try
            {
                TxlConstants.ContactId = me;
                Wipe(me);
                ContactDAL.AddContactFull(me, new List<Contract> { new Contract { ContactId = 7, Name = "甲" }, new Contract { ContactId = 120, Name = "乙" }, new Contract { ContactId = 16, Name = "丙" } });
                DeptsWithConDAL.AddDeptContactFull(new[] { 7L, 120L, 16L }.Select(id => new DepartWithContactModel { BelongContact = me, contactId = id, deptId = 2 }).ToList());
                foreach (string conv in convs)
                {
                    MsgChatDAL.AddChatReS(new ConModel { ConversationId = conv, Name = conv, Type = "0", Content = "hi" }, me, "我", "0");
                    // Every conversation gets a record, so the last part of the wait can tell
                    // which records were deleted.
                    MsgRecordsDAL.AddRecord(new MsgRecord { ConversationId = conv, SpeakerId = "16", Type = "0", Text = "hi", OccureTime = DateTime.Now }, me);
                }

                new ContactManager(TxlNetManager.getInstance());
                // Deleting 7 and 120 leaves contact 16 and its 16@2 link. Because no departments
                // were stored, the middle part is empty. Both the conversations and the records of
                // 15_16 and 9001 remain.
                Deliver(32987, new ContactAddRsp
                {
                    LstDeleteContact = new List<DeleteContactInfo> { new DeleteContactInfo { ContactId = 7 }, new DeleteContactInfo { ContactId = 120 } },
                    DataVersion = 9
                });

                // 单聊会话 id 是 "小_大"（按数值比较）：7_15、15_120 随联系人一起删掉
                WaitFor("16丙||16@2|15_16,9001|15_16,9001", () => State(me)
                    + "|" + string.Join(",", MsgChatDAL.GetAllConversations(me).Select(c => c.ConversationId).OrderBy(c => c))
                    + "|" + string.Join(",", convs.Where(c => MsgRecordsDAL.GetRecordsByConId(c, me).Count > 0)));
            }
            finally
            {
                foreach (string conv in convs) MsgChatDAL.DeleteMsgChatReByConversationId(conv, me);
                // Records are deleted by conversation id, wrapped in the message type this DAL
                // call takes.
                MsgRecordsDAL.DeleteRecordbyConid(convs.Select(c => new IPIProtocol.msg.StaticGroupFullMsg { ConversationId = c }).ToList(), me);
                Wipe(me);
                TxlConstants.ContactId = saved;
            }
        }

        [Fact]
        public void FullDepartmentSyncAddsTheUnassignedDepartmentOnceAndItHoldsContactsWithoutLinks()
        {
            long saved = TxlConstants.ContactId;
            const long me = 9016;
            try
            {
                TxlConstants.ContactId = me;
                Wipe(me);
                new ContactManager(TxlNetManager.getInstance());
                // A full department list of 1 and 2 stores them plus an added -1 department.
                Deliver(32979, new GroupDeptALLRsp { DeptList = new List<DeptBase> { Dept(1, 0, "总部"), Dept(2, 1, "研发") }, DataVersion = 5 });
                WaitFor("|-1未分配,1总部,2研发|", () => State(me));
                Deliver(32979, new GroupDeptALLRsp { DeptList = new List<DeptBase> { Dept(1, 0, "总部"), Dept(2, 1, "研发"), Dept(3, 1, "市场") }, DataVersion = 6 });
                // After a second full sync with department 3 added, -1 still appears once.
                WaitFor("|-1未分配,1总部,2研发,3市场|", () => State(me));
                // The -1 department hangs under department 1 here.
                Assert.Equal(1L, DepartmentDAL.GetAllDepartments(me).Single(d => d.Id == -1).ParentId);

                ContactDAL.AddContactFull(me, new List<Contract> { new Contract { ContactId = 30, Name = "无部门" }, new Contract { ContactId = 31, Name = "有部门" } });
                DeptsWithConDAL.AddDeptContactFull(new List<DepartWithContactModel> { new DepartWithContactModel { BelongContact = me, contactId = 31, deptId = 2 } });
                // Contact 30 has no link and is listed under -1. Contact 31 is linked to
                // department 2, so it is not.
                Assert.Equal("30", string.Join(",", ContactDAL.GetContractsByDepId1(-1, me).Select(c => c.ContactId)));
            }
            finally
            {
                Wipe(me);
                TxlConstants.ContactId = saved;
            }
        }

        [Fact]
        public void IncrementalLinksReplaceAContactsDepartmentsAndDeletedDepartmentsGo()
        {
            long saved = TxlConstants.ContactId;
            const long me = 9017;
            try
            {
                TxlConstants.ContactId = me;
                Wipe(me);
                // Department 1 is the root with parent 0, and 2 and 3 sit under it.
                DepartmentDAL.DepartmentFull(new[] { 1, 2, 3 }.Select(i => Department.createFrom(Dept(i, i == 1 ? 0 : 1, "部" + i))).ToList(), me);
                DeptsWithConDAL.AddDeptContactFull(new[] { new[] { 7L, 2 }, new[] { 7L, 3 }, new[] { 8L, 2 } }.Select(p => new DepartWithContactModel { BelongContact = me, contactId = p[0], deptId = p[1] }).ToList());

                ContactManager cm = new ContactManager(TxlNetManager.getInstance());
                cm.DataVersion = 5; // 已同步过：209 的应答按人替换
                // The response carries only 7@3, so contact 7's links 7@2 and 7@3 become just 7@3.
                // Contact 8 is not in it and keeps 8@2.
                Deliver(32977, new DeptsWithConRsp { contactRelationList = new List<DeptConsInfo> { new DeptConsInfo { contactId = 7, deptId = 3, position = "经理", sort = 1 } }, dataVersion = 6 });
                Deliver(32980, new DepartmentAddRsp { DeptList = new List<DeptBase> { Dept(3, 1, "市场营销部"), Dept(4, 1, "新部门") }, DeletedDeptId = new long[] { 2 }, DataVersion = 6 });
                // Department 2 is deleted, 3 renamed and 4 added, which leaves 1, 3 and 4. The 8@2
                // link is not removed with department 2, and no -1 department appears without a
                // full sync.
                WaitFor("|1部1,3市场营销部,4新部门|7@3,8@2", () => State(me));
            }
            finally
            {
                Wipe(me);
                TxlConstants.ContactId = saved;
            }
        }

        #region 帮助

        /// <summary>像登录窗口那样登录：口令框里的字先 MD5 一次；并备好本地基础信息行</summary>
        private long Login(string mobile, string pwd)
        {
            // EntId must be set before login. login returns 1 on success.
            TxlConstants.EntId = 1001;
            Assert.Equal(1, TxlNetManager.getInstance().login("127.0.0.1", server.TxlPort, mobile, Md5Hex(pwd)));
            long me = TxlConstants.ContactId;
            // Flags reads this base-info row, so it is created when this user has none yet.
            if (!LoginDAL.IsExistBaseInfo(me))
            {
                LoginDAL.AddBaseInfo(new LoginInfo { BelongContact = me, Mobile = mobile, LoginTime = DateTime.Now });
            }
            return me;
        }

        /// <summary>
        /// Clears only contacts, departments and links of this user. Conversations, records and
        /// groups stay.
        /// </summary>
        private static void Wipe(long me)
        {
            ContactDAL.DeleteContact(me);
            DepartmentDAL.DeleteDepartments(me);
            DeptsWithConDAL.DeleteDepartmentCons(me);
        }

        /// <summary>联系人|部门|部门关系（都按 id 排）</summary>
        private static string State(long me)
        {
            // Each part is sorted by id, so the order the DAL returns rows in does not matter. An
            // empty table gives an empty part, as in "7甲||".
            return string.Join(",", ContactDAL.GetAllContracts(me).OrderBy(c => c.ContactId).Select(c => c.ContactId + c.Name))
                + "|" + string.Join(",", DepartmentDAL.GetAllDepartments(me).OrderBy(d => d.Id).Select(d => d.Id + d.DeptName))
                + "|" + string.Join(",", DeptsWithConDAL.GetAllDepartCons(me).OrderBy(l => l.contactId).ThenBy(l => l.deptId).Select(l => l.contactId + "@" + l.deptId));
        }

        private static void ClearStatus()
        {
            int gone;
            // The keys are copied with ToList before any removal, so entries are not removed while
            // the query is still reading the dictionary.
            foreach (string key in Global.ContactStatus.Keys.Where(k => k.StartsWith("101_") || k.StartsWith("102_")).ToList())
            {
                Global.ContactStatus.TryRemove(key, out gone);
            }
        }

        private static string Flags(long me)
        {
            LoginInfo i = LoginDAL.GetBaseInfoByMobile(me);
            return i.SyncFlag_Con + "," + i.SyncFlag_Dept + "," + i.SyncFlag_DeptCon;
        }

        private static DeptBase Dept(long id, long parent, string name)
        {
            return new DeptBase { DeptId = id, ParentId = parent, DeptName = name, DeptAllName = name };
        }

        /// <summary>把一帧推送当作 TXL 服务器发来的交给 TxlNetManager（按命令字找处理者）</summary>
        private static void Deliver(int id, object body)
        {
            // The frame is encoded with the client's current encrypt factor and then decoded again
            // through doDeliver's normal path, as if it came off the socket.
            MessageInfo m = new MessageInfo(new MessageHeader((ushort)id) { status = 1, zip = 1, Sequence_Id = 0x7FFF0000 }, body) { EncryptFactor = (ulong)Global.Encrypt_Factor };
            TxlNetManager.getInstance().doDeliver(m.writeObject());
        }

        private static void WaitFor(string expected, Func<string> actual)
        {
            // Polls up to 100 times every 200 ms, about 20 seconds. It then asserts once more so a
            // failure shows the last actual value.
            for (int i = 0; i < 100 && actual() != expected; i++)
            {
                Thread.Sleep(200);
            }
            Assert.Equal(expected, actual());
        }

        private int Loads()
        {
            string log = server.Log;
            int n = 0;
            // Counts every occurrence of the reload line in the server log.
            for (int i = log.IndexOf("种子数据已载入"); i >= 0; i = log.IndexOf("种子数据已载入", i + 1)) n++;
            return n;
        }

        /// <summary>改种子文件里的企业 1001，等服务器重新载入</summary>
        private void EditSeed(Action<JObject> edit)
        {
            JObject seed = JObject.Parse(File.ReadAllText(server.SeedFile));
            // The edit is applied to the first enterprise in the seed.
            edit((JObject)seed["enterprises"][0]);
            RestoreSeed(seed.ToString());
        }

        private void RestoreSeed(string text)
        {
            // If the text is unchanged the server will not reload, so waiting would only time out.
            if (File.ReadAllText(server.SeedFile) == text) return;
            // The count is taken before writing so a reload that happened earlier is not counted.
            int loads = Loads();
            File.WriteAllText(server.SeedFile, text);
            WaitFor("True", () => (Loads() > loads).ToString());
        }

        /// <summary>收集浏览器替身打印的 "page: ..." 行</summary>
        private sealed class PageLines : TraceListener
        {
            private readonly List<string> lines = new List<string>();

            /// <summary>
            /// Only whole lines are collected.
            /// </summary>
            public override void Write(string message) { }

            public override void WriteLine(string message)
            {
                lock (lines) lines.Add(message);
            }

            public string Has(string line)
            {
                // Exact match, returned as "True" or "False" for WaitFor's string comparison.
                lock (lines) return lines.Contains(line).ToString();
            }
        }

        #endregion
    }
}
