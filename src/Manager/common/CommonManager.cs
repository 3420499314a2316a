/*
 * Backs the pages shown in the embedded browser. Query methods read the local database
 * (departments, contacts, groups, conversations, message records) and return JSON strings to the
 * page. Action methods run on worker threads and push results back into the page through Page,
 * which calls ExecuteScriptAsync. Thread entry methods take their inputs from the public fields,
 * which must be set before the thread starts. Dialogs run through Ui on the UI thread of form.
 * Contact ids travel as comma lists with an optional "3_" prefix: Ids strips it and Prefix
 * restores it. A received file goes through Offer, ReceiveDir and Prepare, then either an agree
 * reply or a file-server download. Photos are fetched with request 257 into ImgHeard. A threading
 * timer polls the punch reminder settings every 20 seconds.
 */
namespace VELLENO.Manager.common
{
    using CefSharp;
    using IPILib.Controls;
    using IPIProtocol;
    using IPIProtocol.msg;
    using IPIProtocol.txl;
    using IPIUtility;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using VELLENO.DAL;
    using VELLENO.Forms;
    using VELLENO.Helper;
    using VELLENO.Manager.FileTransfer;
    using VELLENO.Model;

    /// <summary>
    /// 页面（bound）背后的公共业务：组织架构与会话查询、文件收发、图片、截屏、头像、打卡提醒。
    /// 页面调用在绑定线程上执行；要弹对话框或动剪贴板的都放到界面线程去做。
    /// </summary>
    public class CommonManager
    {
        // 线程入口用到的参数，由 BoundObject 在启动线程前设置
        public MainForm form;
        /// <summary>
        /// Read by ComskipURL and ComskipRaURL: either an OA model that is opened through single
        /// sign-on, or an absolute http(s) address that ComskipRaURL opens directly.
        /// </summary>
        public string skipUrl;
        /// <summary>
        /// Only written to the log by the link methods; it does not change which way a link opens.
        /// </summary>
        public string skipType;
        /// <summary>
        /// Target conversation for ComCheckFile and ComTempCheckFile.
        /// </summary>
        public string conversationId;
        /// <summary>
        /// Comma list of receiver ids, with or without the "3_" prefix; Ids normalizes it before
        /// sending.
        /// </summary>
        public string members;
        /// <summary>
        /// Message id passed unchanged to the file send calls.
        /// </summary>
        public string msgid;
        /// <summary>
        /// Passed unchanged to selectSendTempFile together with Name.
        /// </summary>
        public string IsStaticGroup;
        public string Name;
        /// <summary>
        /// Path of the original picture for ComsavePicture; if the file does not exist, the method
        /// returns without showing anything.
        /// </summary>
        public string Tpath;
        /// <summary>
        /// Suggested save name; when null, the leaf of Tpath is used instead.
        /// </summary>
        public string Tfilename;
        /// <summary>
        /// Turl and Ttype are copied to locals in picView before its UI-thread work is queued.
        /// </summary>
        public string Turl;
        public string Ttype;

        /// <summary>打卡提醒设置（表 Punch 的一行）</summary>
        public class PunchInfo
        {
            /// <summary>
            /// Stored as "HH:mm" text and compared by string equality with the clock in CheckPunch,
            /// so a value like "9:00" would never match "09:00".
            /// </summary>
            public string oneStartTime { get; set; }
            public string twoEndTime { get; set; }
            /// <summary>
            /// "1" turns the matching reminder on; any other value, including the default "0",
            /// leaves it off.
            /// </summary>
            public string TXBeginStatus { get; set; }
            public string TXEndStatus { get; set; }
        }

        /// <summary>
        /// Filled lazily by lisp and then reused; it is null until the first read after login.
        /// </summary>
        private List<PunchInfo> punch;
        /// <summary>
        /// Created once by StartPunch; later calls only replace form.
        /// </summary>
        private System.Threading.Timer punchTimer;
        /// <summary>
        /// Holds the date-and-minute key of the last reminder shown. The timer fires about three
        /// times in each minute, so this key keeps each reminder to one showing.
        /// </summary>
        private string lastPunch = "";

        /// <summary>
        /// Current user's contact id; lisp treats 0 as not logged in and returns null.
        /// </summary>
        private static long Me { get { return TxlConstants.ContactId; } }

        /// <summary>
        /// 当前用户的打卡提醒设置；登录前为 null。第一次读时从库里取，没有设置时为 09:00/18:00、提醒关。
        /// </summary>
        public List<PunchInfo> lisp
        {
            get
            {
                // Loads only when nothing is cached and a user is logged in; after that the same
                // list object is returned on every call.
                if (punch == null && Me != 0)
                {
                    List<PunchInfo> list = punchDAL.GetPunch<PunchInfo>(Me);
                    // When the user has no row, a blank one is added so that list[0] is always
                    // present below.
                    if (list.Count == 0)
                    {
                        list.Add(new PunchInfo());
                    }
                    PunchInfo p = list[0];
                    // Empty or null times fall back to 09:00 and 18:00. The statuses use ??
                    // instead, so an empty string is kept, but it still counts as off because only
                    // "1" is on.
                    p.oneStartTime = string.IsNullOrEmpty(p.oneStartTime) ? "09:00" : p.oneStartTime;
                    p.twoEndTime = string.IsNullOrEmpty(p.twoEndTime) ? "18:00" : p.twoEndTime;
                    p.TXBeginStatus = p.TXBeginStatus ?? "0";
                    p.TXEndStatus = p.TXEndStatus ?? "0";
                    punch = list;
                }
                return punch;
            }
        }

        #region 公用小工具

        /// <summary>本地页面的地址（程序目录下 html\）</summary>
        public static string PageUrl(string page)
        {
            // For example, PageUrl("chat.html") gives StartupPath\html\chat.html.
            return Path.Combine(Path.Combine(Application.StartupPath, "html"), page);
        }

        /// <summary>在控件所在的界面线程上执行（已在界面线程时直接执行）</summary>
        public static void OnUI(Control c, Action a)
        {
            // BeginInvoke only queues the action, so when called from a worker thread this returns
            // before a has run.
            if (c.InvokeRequired)
            {
                c.BeginInvoke(a);
            }
            else
            {
                a();
            }
        }

        private static void Page(MainForm f, string fn, string arg)
        {
            try
            {
                // arg is passed as the single script argument. Failures are only logged, so worker
                // threads that call this never see the exception.
                f.webBrower.ExecuteScriptAsync(fn, new object[] { arg });
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("页面调用失败：" + fn, ex);
            }
        }

        /// <summary>对话框等放到界面线程上同步执行（没有窗体时就地执行）</summary>
        private T Ui<T>(Func<T> fn)
        {
            // Falls back to the first open form while form is still unset; with no forms open, fn
            // runs on the calling thread.
            Control c = form;
            if (c == null && Application.OpenForms.Count > 0)
            {
                c = Application.OpenForms[0];
            }
            // Invoke blocks the worker until fn has finished on the UI thread and hands back its
            // return value as object, hence the cast.
            return c != null && c.InvokeRequired ? (T)c.Invoke(fn) : fn();
        }

        /// <summary>交给页面的本地路径用 Windows 写法（其余代码按 "\\" 拆路径；Mono 下由 MONO_IOMAP 映射）</summary>
        private static string Win(string path)
        {
            return path.Replace('/', '\\');
        }

        private static string Leaf(string path)
        {
            // Cuts after whichever separator comes last. With no separator, both indexes are -1,
            // the start becomes 0, and the whole string is returned; for example, "C:\d/x.txt"
            // gives "x.txt".
            return path.Substring(Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/')) + 1);
        }

        /// <summary>"3_1,2" → ["1","2"]</summary>
        private static string[] Ids(string csv)
        {
            // Null is treated as empty. Each token is trimmed, has "3_" removed, and empty tokens
            // are dropped; for example, "3_1, 3_2,," gives ["1","2"].
            return (csv ?? "").Split(',').Select(s => s.Trim().Replace("3_", "")).Where(s => s != "").ToArray();
        }

        private static string[] Prefix(string[] ids)
        {
            // Inverse of Ids for the target lists of the send calls; for example, ["1","2"] gives
            // ["3_1","3_2"].
            return ids.Select(s => "3_" + s).ToArray();
        }

        /// <summary>单聊会话 "小_大" 中对方的 id；不是单聊时为 ""</summary>
        private static string OtherId(string conversation)
        {
            // Single-chat ids have exactly two parts around "_". Group ids (no underscore) and
            // anything with more parts give "".
            string[] p = (conversation ?? "").Split('_');
            if (p.Length != 2)
            {
                return "";
            }
            // With Me = 5, "5_12" gives "12" and "12_5" gives "5"; if neither part is Me, the
            // first part is returned.
            return p[0] == Me.ToString() ? p[1] : p[0];
        }

        private static string PhotoFile(string id)
        {
            // The same ImgHeard\id.jpg path is checked by HasPhoto and written by DownPhoto.
            return Path.Combine(Path.Combine(Application.StartupPath, "ImgHeard"), id + ".jpg");
        }

        private static string HasPhoto(string id)
        {
            // Returned as the text "true" or "false" because it goes straight into page JSON.
            return File.Exists(PhotoFile(id)) ? "true" : "false";
        }

        private static string FileSize(long n)
        {
            // Uses 1024-based steps, always with two decimals; for example, 500 gives "500.00 B",
            // 1536 gives "1.50 K" and 3145728 gives "3.00 M".
            if (n < 1024) return n.ToString("F2") + " B";
            if (n < 1048576) return (n / 1024.0).ToString("F2") + " K";
            if (n < 1073741824) return (n / 1048576.0).ToString("F2") + " M";
            return (n / 1073741824.0).ToString("F2") + " G";
        }

        /// <summary>联系人在线：任一端的状态不是离线</summary>
        private static string Online(string contactId)
        {
            // ContactStatus holds one entry per endpoint, keyed "contactId_…". Matching on id plus
            // "_" keeps id 1 from matching the key "12_x". Any single non-offline endpoint counts
            // as online.
            foreach (KeyValuePair<string, int> kv in Global.ContactStatus)
            {
                if (kv.Key.StartsWith(contactId + "_") && kv.Value != (int)IPIProtocol.Status.OFFLINE)
                {
                    return "1";
                }
            }
            return "0";
        }

        /// <summary>
        /// A non-null position, taken from the department link, overrides the contact's own
        /// Position.
        /// </summary>
        private static object Person(Contract c, string position)
        {
            string id = c.ContactId.ToString();
            return new
            {
                ContactId = id,
                c.Name,
                c.Phone,
                Position = position ?? c.Position,
                c.FirstNamePy,
                IsPhoto = HasPhoto(id),
                Status = Online(id)
            };
        }

        private static string People(string idsCsv)
        {
            // Normalizes the list first; an empty list skips the database and serializes as "[]".
            string ids = string.Join(",", Ids(idsCsv));
            List<Contract> list = ids == "" ? new List<Contract>() : ContactDAL.GetAllById(Me, ids);
            return JsonConvert.SerializeObject(list.Select(c => Person(c, null)));
        }

        #endregion

        #region 组织架构与联系人

        /// <summary>
        /// HasChild is "1" when any department names this one as its parent. Count is the number of
        /// link rows for this department, so a contact linked twice is counted twice.
        /// </summary>
        private static object Dept(Department d, List<Department> all, List<DepartWithContactModel> links)
        {
            return new
            {
                Id = d.Id.ToString(),
                ParentId = d.ParentId.ToString(),
                d.DeptName,
                HasChild = all.Any(x => x.ParentId == d.Id) ? "1" : "0",
                Count = links.Count(l => l.deptId == d.Id)
            };
        }

        /// <summary>顶级部门（上级不在本企业部门里的）</summary>
        public string ComGetDep()
        {
            List<Department> all = DepartmentDAL.GetAllDepartments(Me);
            List<DepartWithContactModel> links = DeptsWithConDAL.GetAllDepartCons(Me);
            // A department is a root when its ParentId is 0 or points to a department that is not
            // in this enterprise's list. Roots are ordered by Sort.
            var roots = all.Where(d => d.ParentId == 0 || !all.Any(x => x.Id == d.ParentId)).OrderBy(d => d.Sort);
            return JsonConvert.SerializeObject(new { EntName = TxlConstants.EntShortName, list = roots.Select(d => Dept(d, all, links)) });
        }

        /// <summary>下级部门</summary>
        public string ComGetDepGroup(string id)
        {
            // Convert.ToInt64 throws on a non-numeric id, and the exception reaches the page
            // caller.
            long dept = Convert.ToInt64(id);
            List<Department> all = DepartmentDAL.GetAllDepartments(Me);
            List<DepartWithContactModel> links = DeptsWithConDAL.GetAllDepartCons(Me);
            // d.Id != dept keeps a department that names itself as its parent out of its own child
            // list.
            return JsonConvert.SerializeObject(all.Where(d => d.ParentId == dept && d.Id != dept).OrderBy(d => d.Sort).Select(d => Dept(d, all, links)));
        }

        /// <summary>当前部门的路径（从顶级到它自己）</summary>
        public string ComGetDepGroup1(string id)
        {
            List<Department> all = DepartmentDAL.GetAllDepartments(Me);
            List<object> path = new List<object>();
            // Walks up from the department; Insert(0) puts ancestors first, so a chain 3→2→1 gives
            // [1,2,3]. An unknown id gives "[]".
            Department d = all.FirstOrDefault(x => x.Id == Convert.ToInt64(id));
            while (d != null && path.Count < 64)
            {
                path.Insert(0, new { Id = d.Id.ToString(), d.DeptName });
                long parent = d.ParentId;
                d = parent == d.Id ? null : all.FirstOrDefault(x => x.Id == parent);
            }
            return JsonConvert.SerializeObject(path);
        }

        /// <summary>部门里的人（按部门内排序）</summary>
        public string ComGetPeo(string id, MainForm f)
        {
            long dept = Convert.ToInt64(id);
            // Keeps the links for this department only. GroupBy keeps the first link when a
            // contact is linked more than once, so the dictionary has one entry per contact.
            Dictionary<long, DepartWithContactModel> links = DeptsWithConDAL.GetAllDepartCons(Me)
                .Where(l => l.deptId == dept).GroupBy(l => l.contactId).ToDictionary(g => g.Key, g => g.First());
            List<Contract> list = ContactDAL.GetContractsByDepId1((int)dept, Me);
            // A contact with a department link is sorted by the link's sort value; one without is
            // sorted by the contact's own Sort.
            var sorted = list.OrderBy(c => links.ContainsKey(c.ContactId) ? links[c.ContactId].sort : c.Sort);
            // Starts ConPhotoTH with the department id as its argument and does not wait, so the
            // JSON is returned before that thread finishes.
            new Thread(f.contactM.ConPhotoTH) { IsBackground = true }.Start(id); // 后台取这些人的扩展信息（208）
            return JsonConvert.SerializeObject(sorted.Select(c => Person(c, links.ContainsKey(c.ContactId) ? links[c.ContactId].position : null)));
        }

        /// <summary>按姓名、拼音首字母或全拼搜联系人</summary>
        public string ComSearchConPeo(string name)
        {
            // Matching ignores case through ToLower on both sides; blank input returns "[]"
            // without reading contacts.
            string key = (name ?? "").Trim().ToLower();
            if (key == "")
            {
                return "[]";
            }
            // A contact matches when its name contains the key, its initials or full pinyin start
            // with the key, or its phone contains the key.
            var hits = ContactDAL.GetAllContracts(Me).Where(c => (c.Name ?? "").ToLower().Contains(key)
                || (c.FirstNamePy ?? "").ToLower().StartsWith(key) || (c.FullNamePy ?? "").ToLower().StartsWith(key)
                || (c.Phone ?? "").Contains(key));
            // Stops at the first 100 matches, in the order the data layer returned them.
            return JsonConvert.SerializeObject(hits.Take(100).Select(c => Person(c, null)));
        }

        /// <summary>个人名片</summary>
        public string ComPeoMsg(string myContactId, string contactId, MainForm f)
        {
            long id = Convert.ToInt64(contactId);
            Contract c = ContactDAL.GetContactById(id, Me);
            // An unknown contact returns an empty string, not JSON.
            if (c == null)
            {
                return "";
            }
            List<Department> depts = DepartmentDAL.GetAllDepartments(Me);
            var mine = DeptsWithConDAL.GetAllDepartCons(Me).Where(l => l.contactId == id).ToList();
            // When myContactId is empty, the current user is used.
            long my = Convert.ToInt64(string.IsNullOrEmpty(myContactId) ? Me.ToString() : myContactId);
            // Position is the first non-empty link position, otherwise the contact's own. Dept
            // joins the names of every linked department and skips links to unknown departments.
            // ConversationId puts the smaller id first; for example, my = 12 and id = 5 give
            // "5_12", the form OtherId splits.
            return JsonConvert.SerializeObject(new
            {
                ContactId = contactId,
                c.Name,
                c.Phone,
                c.Tel,
                c.Email,
                c.Sex,
                c.ExtInfo,
                CustomAttr = TxlConstants.EntContactCustomAttr,
                Position = mine.Select(l => l.position).FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? c.Position,
                Dept = string.Join(",", mine.Select(l => depts.Where(d => d.Id == l.deptId).Select(d => d.DeptName).FirstOrDefault()).Where(n => n != null)),
                IsPhoto = HasPhoto(contactId),
                Status = Online(contactId),
                ConversationId = Math.Min(my, id) + "_" + Math.Max(my, id)
            });
        }

        /// <summary>在线状态："1" 在线，"0" 离线</summary>
        public string ComWebGetStatus(string contactId)
        {
            return Online(contactId);
        }

        /// <summary>0 单聊，1 讨论组，2 固定群，3 系统会话</summary>
        public string ComIsGroupOrPeo(string id)
        {
            // Order matters: "_" means a single chat, a leading "-" means a system conversation,
            // and otherwise a non-empty static-group name means a fixed group, else a discussion
            // group.
            if (id.Contains("_")) return "0";
            if (id.StartsWith("-")) return "3";
            return string.IsNullOrEmpty(GroupDAL.GetIsStaticGroup(Me, id)) ? "1" : "2";
        }

        public string ComGetStaticGroupPeoMsg(string con, MainForm f)
        {
            // Built by hand: JsonConvert.ToString quotes and escapes each string, and members is
            // already a JSON array produced by People.
            return "{\"groupId\":" + JsonConvert.ToString(con) + ",\"groupName\":" + JsonConvert.ToString(GroupDAL.GetIsStaticGroup(Me, con))
                + ",\"managerId\":" + JsonConvert.ToString(GroupDAL.GetManagerId(Me, con)) + ",\"members\":" + People(GroupDAL.GetMembersById(Me, con)) + "}";
        }

        public string ComGetExitPeoMsg(string members, MainForm f)
        {
            return People(members);
        }

        #endregion

        #region 会话与记录

        /// <summary>会话的头像：单聊为对方，群为成员</summary>
        public string ComGetPhotoMsg(string con, MainForm f)
        {
            // For a single chat this is the other person. Otherwise it is the group's members, and
            // if those are empty, the member list stored on the conversation list row.
            string ids = OtherId(con);
            if (ids == "")
            {
                ids = GroupDAL.GetMembersById(Me, con);
                if (string.IsNullOrEmpty(ids))
                {
                    ids = MsgChatDAL.SelectChatReMembers(con, Me);
                }
            }
            return People(ids);
        }

        /// <summary>会话列表里每个单聊对方有没有头像</summary>
        public string ComWEBgetConversationPhoto(MainForm f)
        {
            List<object> list = new List<object>();
            // Only single chats produce entries; group conversations give "" from OtherId and are
            // skipped.
            foreach (ChatModelRe c in MsgChatDAL.GetAllConversations(Me))
            {
                string other = OtherId(c.ConversationId);
                if (other != "")
                {
                    list.Add(new { c.ConversationId, Id = other, IsPhoto = HasPhoto(other) });
                }
            }
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>从会话列表删掉（记录保留，来新消息时重新出现）</summary>
        public string ComDeleteConList(string conversationId, MainForm f)
        {
            // Only the conversation list row is removed; MsgRecords is not touched.
            MsgChatDAL.DeleteMsgChatReByConversationId(conversationId, Me);
            if (f.WEBConversationId == conversationId)
            {
                // Clears the form's current web conversation when it pointed at the removed one.
                f.WEBConversationId = "";
            }
            return "{result:'true'}";
        }

        private static ChatBoxContent Content(MsgRecord r)
        {
            try
            {
                // Returns null for empty content, for content that fails to deserialize, or for an
                // object that is not ChatBoxContent, so callers fall back to the record's own
                // fields.
                return r.Content == null || r.Content.Length == 0 ? null : NetBits.BytesToObject(r.Content) as ChatBoxContent;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 会话的记录（新的在前），条件同主窗口的历史消息：reachType "1" 时按关键字 m 搜文字；
        /// type 为空或 "all" 时不限类型，否则为逗号分隔的类型
        /// </summary>
        private static List<MsgRecord> Records(string conversation, string reachType, string m, string type)
        {
            // A null types array means no type filter; for example, "5,6" allows only types "5"
            // and "6".
            string[] types = string.IsNullOrEmpty(type) || type == "all" ? null : type.Split(',');
            // A null result from the data layer is treated as an empty list. The order the data
            // layer returns is kept.
            return (MsgRecordsDAL.GetRecordsByConId(conversation, Me) ?? new List<MsgRecord>()).Where(r =>
            {
                if (types != null && !types.Contains(r.Type)) return false;
                // The keyword applies only when reachType is "1" and m is non-empty. A record
                // matches when either its own Text or the deserialized content text contains m,
                // case-sensitively.
                if (reachType != "1" || string.IsNullOrEmpty(m)) return true;
                ChatBoxContent cb = Content(r);
                return (r.Text ?? "").Contains(m) || (cb != null && (cb.Text ?? "").Contains(m));
            }).ToList();
        }

        /// <summary>记录条数（分页、搜索用）</summary>
        public string ComGetNum(string conversationId, string reachType, string m, string type)
        {
            // Counts with exactly the same filters the page uses to list records, so pagination
            // lines up.
            return Records(conversationId, reachType, m, type).Count.ToString();
        }

        /// <summary>
        /// 打开会话时的记录：最近 rowNum 条，未读的更多时取到全部未读为止（旧的在前，字段同历史消息）；
        /// m 非空时只取含 m 的；取后整个会话记为已读
        /// </summary>
        public string getHisJsonNoRead(string conversationId, int rowNum, string m, string members, MainForm f)
        {
            // reachType "1" makes m filter the text, and the empty type means all types.
            List<MsgRecord> all = Records(conversationId, "1", m, "");
            string me = Me.ToString();
            int unread = 0;
            int take = rowNum;
            // all is newest first. Each unread message from someone else pushes take out to
            // include it; for example, rowNum 20 with the oldest unread at index 34 gives take =
            // 35.
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].IsRead == "0" && all[i].SpeakerId != me)
                {
                    unread++;
                    take = Math.Max(take, i + 1);
                }
            }
            Dictionary<string, string> names = new Dictionary<string, string>();
            // One lookup covers both the given members and every speaker in the records, with
            // duplicates and blanks removed.
            string ids = string.Join(",", Ids(members).Concat(all.Select(r => r.SpeakerId ?? "")).Where(s => s != "").Distinct());
            if (ids != "")
            {
                foreach (Contract c in ContactDAL.GetAllById(Me, ids))
                {
                    names[c.ContactId.ToString()] = c.Name;
                }
            }
            // Take picks the newest records, and Reverse then turns them oldest first for display.
            var list = all.Take(take).Reverse().Select(r =>
            {
                ChatBoxContent cb = Content(r);
                return new
                {
                    id = r.Id,
                    r.ConversationId,
                    r.SpeakerId,
                    UserName = cb != null && !string.IsNullOrEmpty(cb.UserName) ? cb.UserName : (names.ContainsKey(r.SpeakerId ?? "") ? names[r.SpeakerId] : ""),
                    r.Type,
                    Text = cb != null && !string.IsNullOrEmpty(cb.Text) ? cb.Text : r.Text,
                    OccureTime = r.OccureTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    r.msgid,
                    r.model,
                    r.sourceid,
                    r.AudioIsRead,
                    r.IsRead,
                    AudioTime = cb != null ? cb.AudioTime : "",
                    filename = cb != null ? cb.filename : "",
                    filesize = cb != null ? cb.filesize : "",
                    filePath = cb != null ? cb.filePath : "",
                    status = cb != null ? cb.status : 0,
                    ytimgAddress = cb != null ? cb.ytimgAddress : ""
                };
            }).ToList();
            // Runs after the list is built, and marks the whole conversation read, including
            // records not returned.
            MsgRecordsDAL.UpdateIsReadStatus(conversationId, Me);
            // unread is the count of unread messages from others across all filtered records, not
            // just the returned ones.
            return JsonConvert.SerializeObject(new { conversationId, unread, list });
        }

        #endregion

        #region 文件

        /// <summary>选文件发给在线的人（点对点）</summary>
        public void ComCheckFile()
        {
            try
            {
                string[] ids = Ids(members);
                // Ui runs the send call on the UI thread and blocks this worker until it returns;
                // only a non-empty result reaches the page callback.
                string result = Ui(() => form.fsManager.selectSendFile(conversationId, Prefix(ids), Convert.ToInt32(Me), msgid));
                if (!string.IsNullOrEmpty(result))
                {
                    Page(form, "checkFileCallBack", result);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComCheckFile:", ex);
            }
        }

        /// <summary>选文件经文件服务器发（离线、群）</summary>
        public void ComTempCheckFile()
        {
            try
            {
                string[] ids = Ids(members);
                // Receives both the prefixed target list and the bare ids, plus the IsStaticGroup
                // and Name fields.
                string result = Ui(() => form.fsManager.selectSendTempFile(conversationId, Prefix(ids), Convert.ToInt32(Me), msgid, IsStaticGroup, ids, Name));
                if (!string.IsNullOrEmpty(result))
                {
                    Page(form, "tempCheckFileCallBack", result);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComTempCheckFile:", ex);
            }
        }

        /// <summary>改本地记录里的文件内容（状态、目录等）</summary>
        private static MsgRecord UpdateContent(string sourceid, Action<ChatBoxContent> change)
        {
            // Only the first matching record is changed. When nothing matches, null is returned
            // and change is never called.
            List<MsgRecord> rs = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(sourceid), Me);
            if (rs == null || rs.Count == 0)
            {
                return null;
            }
            ChatBoxContent c = (ChatBoxContent)NetBits.BytesToObject(rs[0].Content);
            change(c);
            // The content is deserialized, changed in memory and written back whole, so fields the
            // change did not touch keep their stored values.
            MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(sourceid), Me, NetBits.ObjectToBytes(c));
            return rs[0];
        }

        /// <summary>对方发来的文件请求：内存里的，没有时按本地记录补一个</summary>
        private static FileTransmissionReq Offer(MainForm f, string sourceid)
        {
            // Lookup order is the form's dicFileMsg, then the receiver's receiveMap, then a
            // request rebuilt from the stored record; null if all three miss.
            if (f.dicFileMsg.ContainsKey(sourceid))
            {
                return f.dicFileMsg[sourceid];
            }
            FileTransmissionReq req = f.frManager.receiveMap.getValue(sourceid) as FileTransmissionReq;
            if (req == null)
            {
                List<MsgRecord> rs = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(sourceid), Me);
                if (rs != null && rs.Count > 0)
                {
                    ChatBoxContent c = (ChatBoxContent)NetBits.BytesToObject(rs[0].Content);
                    // Rebuilt only from stored content fields: length, block size, name,
                    // conversation, and ManagerId as the sender.
                    req = new FileTransmissionReq { fileLength = c.len, blockLength = c.blockLength, fileName = c.filename, conversationId = rs[0].ConversationId, senderId = c.ManagerId };
                }
            }
            return req;
        }

        /// <summary>
        /// 接收目录：type "5" 另存为（对话框选目录和文件名，取消返回 null），其余为设置的接收目录
        /// </summary>
        private string ReceiveDir(string type, string filename, out string name)
        {
            // name always starts as the leaf of filename; for any type but "5", the configured
            // receive directory is used as is.
            name = Leaf(filename ?? "");
            if (type != "5")
            {
                return ComGetFilePath();
            }
            string leaf = name;
            // The save dialog runs through Ui because this is called from the bound thread.
            string chosen = Ui(() =>
            {
                using (SaveFileDialog d = new SaveFileDialog { FileName = leaf, Filter = "所有文件(*.*)|*.*", RestoreDirectory = true })
                {
                    return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
                }
            });
            if (chosen == null)
            {
                return null;
            }
            name = Leaf(chosen);
            // Splits the chosen path into folder and name; for example, "D:\out\a.txt" gives name
            // "a.txt" and directory "D:\out".
            return chosen.Substring(0, chosen.Length - name.Length).TrimEnd('/', '\\');
        }

        /// <summary>记下接收目录（FileReceiverManager 按 sourceid 取）并把它写进记录</summary>
        private static void Prepare(MainForm f, string sourceid, string dir, string name)
        {
            // Creates missing parent folders and does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            // The three dictionaries are keyed by sourceid; fileId starts at 0 for the new
            // transfer.
            f.dicPath[sourceid] = dir;
            f.newFileName[sourceid] = name;
            f.fileId[sourceid] = 0;
            // The directory is stored in the content's Text; ComsendAgain later rebuilds file
            // paths as Text + "\" + name.
            UpdateContent(sourceid, c => c.Text = dir);
        }

        /// <summary>拒收：记录和页面标为 7</summary>
        private static void Refused(MainForm f, string sourceid)
        {
            // Status 7 with its description is written to the record, then the page gets status
            // "7" for this source id.
            UpdateContent(sourceid, c => { c.status = 7; c.statusdesc = "已拒绝"; });
            f.ThreadpWEBFileFail("7", "0", Convert.ToInt64(sourceid), "");
        }

        /// <summary>点对点文件：type "1" 接收，"5" 另存为，"2" 拒收</summary>
        public void ComReOrAgFile(string members, string sourceid, string type, string sendid, string filename, MainForm f)
        {
            try
            {
                // Fetched before branching so the refusal can carry the request details; it may be
                // null.
                FileTransmissionReq req = Offer(f, sourceid);
                if (type == "2")
                {
                    // The sender is told first, and then the local record and page are marked.
                    f.frManager.RefuseOrAgreeFile(members, sourceid, "2", sendid, req);
                    Refused(f, sourceid);
                    return;
                }
                string name;
                string dir = ReceiveDir(type, filename, out name);
                // A null directory means the save dialog was cancelled: nothing is recorded and
                // the sender gets no reply.
                if (dir == null)
                {
                    return;
                }
                // Prepare runs before the agree reply so the directory and name are already
                // recorded when data starts to arrive.
                Prepare(f, sourceid, dir, name);
                // 回复对方同意（带上本机监听地址），对方连上来后开始传
                f.frManager.RefuseOrAgreeFile(members, sourceid, "1", sendid, req);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComReOrAgFile:", ex);
                Page(f, "propBoxShow", "文件接收失败！");
            }
        }

        /// <summary>经文件服务器的文件：接收/另存为时从文件服务器下载，拒收只改本地</summary>
        public void TempComReOrAgFile(string members, string sourceid, string type, string sendid, string filename, MainForm f, string conversationid)
        {
            try
            {
                // A refusal here only marks the local record and page; unlike ComReOrAgFile,
                // nothing is sent to the sender.
                if (type == "2")
                {
                    Refused(f, sourceid);
                    return;
                }
                string name;
                string dir = ReceiveDir(type, filename, out name);
                if (dir == null)
                {
                    return;
                }
                Prepare(f, sourceid, dir, name);
                List<MsgRecord> rs = MsgRecordsDAL.SelectFileName(Convert.ToInt64(sourceid), Me);
                // The record type is passed to the download; it is "" when no record matches.
                string recType = rs != null && rs.Count > 0 ? rs[0].Type : "";
                long sid = Convert.ToInt64(sourceid);
                // The download runs on a background thread so the page call returns at once; a
                // failure there sets the page status to "0".
                new Thread(() =>
                {
                    try
                    {
                        f.frManager.downloadAcceptedFromFileServer(sid, conversationid, recType, filename);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ErrorLog("下载文件失败：", ex);
                        f.ThreadpWEBFileFail("0", "0", sid, "");
                    }
                }) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("TempComReOrAgFile:", ex);
                Page(f, "propBoxShow", "文件接收失败！");
            }
        }

        /// <summary>只凭 sourceid 拒收：通知发送方并标为已拒绝</summary>
        public void ComRefuseFile(string sourceid, MainForm f)
        {
            try
            {
                FileTransmissionReq req = Offer(f, sourceid);
                // The sender is notified only when a request with a non-zero sender id exists; the
                // local refusal always happens.
                if (req != null && req.senderId != 0)
                {
                    // Here the sender id goes in the members position and the current user in the
                    // sendid position.
                    f.frManager.RefuseOrAgreeFile(req.senderId.ToString(), sourceid, "2", Me.ToString(), req);
                }
                Refused(f, sourceid);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComRefuseFile:", ex);
            }
        }

        /// <summary>发送失败的文件重新发：按记录里的路径，沿用原消息 id</summary>
        public void ComsendAgain(string sourceid, string conversationId, string members, List<MsgRecord> failePath, MainForm f)
        {
            // failePath comes from the caller. This method has no try, so an empty list or
            // unreadable content throws to the caller.
            MsgRecord r = failePath[0];
            ChatBoxContent c = (ChatBoxContent)NetBits.BytesToObject(r.Content);
            string name = Leaf(c.filename);
            // The path is rebuilt from the directory stored in Text and the file's leaf name.
            string path = c.Text + "\\" + name;
            if (!File.Exists(path))
            {
                Page(f, "propBoxShow", "找不到指定文件！");
                return;
            }
            // Uses 1 MB blocks (1024 × 1024); the rest of the arguments are passed through.
            FileSendMemCache fsm = FileSendMemCache.calculateFileTempCache(path, name, 1024 * 1024, 5, "1");
            // The record is reset to status 10, "等待接收", with progress 0, before the new offer goes
            // out.
            UpdateContent(sourceid, x => { x.status = 10; x.statusdesc = "等待接收"; x.transper = 0; });
            string[] tar = Prefix(Ids(members));
            int sender = Convert.ToInt32(Me);
            // Type "5" records go point to point. Everything else goes through the file server,
            // with isStatic set to 1 when the conversation has a static-group name.
            if (r.Type == "5")
            {
                f.fsManager.sendFileTransmissionMsg(conversationId, tar, sender, fsm.blocksize, fsm.filesize, fsm.filename, 0, r.msgid);
            }
            else
            {
                int isStatic = string.IsNullOrEmpty(GroupDAL.GetIsStaticGroup(Me, conversationId)) ? 0 : 1;
                f.fsManager.sendTempFileTransmissionMsg(conversationId, tar, sender, fsm.blocksize, fsm.filesize, fsm.filename, 0, r.msgid, path, r.Type, "0", "", isStatic);
            }
            // The page is told status 10 for this source with the original msgid.
            f.ThreadpWEBFileFail("10", "0", Convert.ToInt64(sourceid), r.msgid);
        }

        /// <summary>已收文件另存一份</summary>
        public void ComSaveFileOther(string oldPath, MainForm f)
        {
            try
            {
                if (!File.Exists(oldPath))
                {
                    Page(f, "propBoxShow", "文件不存在!");
                    return;
                }
                // Shows the dialog on the calling thread directly, unlike ReceiveDir, which goes
                // through Ui.
                using (SaveFileDialog d = new SaveFileDialog { FileName = Leaf(oldPath), Filter = "所有文件(*.*)|*.*", RestoreDirectory = true })
                {
                    if (d.ShowDialog() == DialogResult.OK)
                    {
                        // Overwrites an existing target file.
                        File.Copy(oldPath, d.FileName, true);
                        Page(f, "propBoxShow", "保存成功！");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComSaveFileOther:", ex);
                Page(f, "propBoxShow", "保存失败！");
            }
        }

        /// <summary>文件放到剪贴板（界面线程）</summary>
        public void ComCopyFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // When form is unset, the message goes to the first open MainForm.
                    Page(form ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault(), "propBoxShow", "文件不存在!");
                    return;
                }
                StringCollection files = new StringCollection();
                files.Add(path);
                // Clipboard calls need an STA thread, which is why the summary asks for the UI
                // thread.
                Clipboard.SetFileDropList(files);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComCopyFile:", ex);
            }
        }

        /// <summary>粘贴：剪贴板里的文件、图片（存到 img\）或文字交给页面</summary>
        public void ComPastFile(MainForm f)
        {
            try
            {
                List<object> list = new List<object>();
                // Only one kind is taken per paste, in this order: file list, then image, then
                // text. Paths that no longer exist are skipped.
                if (Clipboard.ContainsFileDropList())
                {
                    foreach (string p in Clipboard.GetFileDropList())
                    {
                        if (File.Exists(p))
                        {
                            list.Add(new { type = "file", filename = Leaf(p), filepathname = Win(p), filelength = FileSize(new FileInfo(p).Length) });
                        }
                    }
                }
                else if (Clipboard.ContainsImage())
                {
                    // Names the file with a timestamp to the millisecond. The img folder must
                    // already exist, since nothing here creates it.
                    string file = Path.Combine(Path.Combine(Application.StartupPath, "img"), DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg");
                    using (Image img = Clipboard.GetImage())
                    {
                        img.Save(file, ImageFormat.Jpeg);
                    }
                    list.Add(new { type = "img", filename = Leaf(file), filepathname = Win(file), filelength = FileSize(new FileInfo(file).Length) });
                }
                else if (Clipboard.ContainsText())
                {
                    list.Add(new { type = "text", text = Clipboard.GetText() });
                }
                // The page is always called; with nothing usable on the clipboard it receives
                // "[]".
                Page(f, "pastFileCallBack", JsonConvert.SerializeObject(list));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComPastFile:", ex);
            }
        }

        /// <summary>接收文件的目录：设置过的，否则程序目录下 FileReceive</summary>
        public string ComGetFilePath()
        {
            string path = LoginDAL.GetFilePathById(Me);
            // For example, a BaseDirectory of "C:\App\" gives "C:\App\FileReceive"; this folder is
            // created later by Prepare.
            return string.IsNullOrEmpty(path) ? AppDomain.CurrentDomain.BaseDirectory + "FileReceive" : path;
        }

        /// <summary>设置页选接收目录（界面线程），保存后告诉设置页</summary>
        public void ComSaveFilePath(MainForm f, SysSetFrm s)
        {
            try
            {
                // The dialog starts at the current receive directory; cancelling or an empty
                // choice changes nothing.
                using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = ComGetFilePath() })
                {
                    if (d.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(d.SelectedPath))
                    {
                        return;
                    }
                    // The path is saved before the settings page is told; s is used when given,
                    // otherwise the form's sys window.
                    LoginDAL.UpdateFilePath(d.SelectedPath, Me);
                    ((IWebBrowser)(s ?? f.sys).webBrower).ExecuteScriptAsync("callBackFilePath", new object[] { d.SelectedPath });
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComSaveFilePath:", ex);
            }
        }

        #endregion

        #region 图片、截屏、剪贴板

        /// <summary>选图片（线程参数为 MainForm），把路径交给页面发送</summary>
        public void ComCheckImage(object o)
        {
            // The thread argument also replaces form, so later Ui calls and page callbacks use
            // this window.
            MainForm f = (o as MainForm) ?? form;
            form = f;
            try
            {
                string[] files = Ui(() =>
                {
                    using (OpenFileDialog d = new OpenFileDialog { Multiselect = true, Filter = "图片(*.jpg;*.jpeg;*.png;*.gif;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp" })
                    {
                        return d.ShowDialog() == DialogResult.OK ? d.FileNames : new string[0];
                    }
                });
                // Cancelling gives an empty array, and then the page is not called.
                if (files.Length > 0)
                {
                    Page(f, "checkImageCallBack", JsonConvert.SerializeObject(files.Select(p => new { filename = Leaf(p), filepathname = Win(p), filelength = FileSize(new FileInfo(p).Length) })));
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComCheckImage:", ex);
            }
        }

        /// <summary>截屏存到 img\，路径交给页面；设置了截屏时隐藏（cutImg "1"）就先把主窗口最小化</summary>
        public void ComPrintscreen(object o)
        {
            MainForm f = (o as MainForm) ?? form;
            // The hide setting is read on every capture.
            bool hide = LoginDAL.searchCutImg(Me) == "1";
            FormWindowState state = FormWindowState.Normal;
            try
            {
                if (hide)
                {
                    // Invoke waits until the window is minimized and its prior state saved; the
                    // 400 ms sleep lets it leave the screen before the capture.
                    f.Invoke(new Action(() => { state = f.WindowState; f.WindowState = FormWindowState.Minimized; }));
                    Thread.Sleep(400);
                }
                string file = Path.Combine(Path.Combine(Application.StartupPath, "img"), DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg");
                using (Bitmap bmp = global::DevCapture.ScreenCapture.CaptureScreen())
                {
                    bmp.Save(file, ImageFormat.Jpeg);
                }
                Page(f, "printscreenCallBack", Win(file));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComPrintscreen:", ex);
            }
            finally
            {
                // In finally, the window is restored even when the capture fails; BeginInvoke does
                // not wait for the restore.
                if (hide)
                {
                    f.BeginInvoke(new Action(() => f.WindowState = state));
                }
            }
        }

        /// <summary>图片另存为（Tpath 原图，Tfilename 建议的文件名）</summary>
        public void ComsavePicture()
        {
            try
            {
                if (!File.Exists(Tpath))
                {
                    return;
                }
                string target = Ui(() =>
                {
                    // The filter uses the source's extension; for example, a source "a.png" gives
                    // "图片|*.png" plus an all-files option.
                    using (SaveFileDialog d = new SaveFileDialog { FileName = Leaf(Tfilename ?? Tpath), Filter = "图片|*" + Path.GetExtension(Leaf(Tpath)) + "|所有文件(*.*)|*.*", RestoreDirectory = true })
                    {
                        return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
                    }
                });
                if (target != null)
                {
                    File.Copy(Tpath, target, true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComsavePicture:", ex);
            }
        }

        /// <summary>打开看图窗口；已经开着的就换成这张图</summary>
        public void picView()
        {
            // Copied to locals before queuing, so later writes to the fields do not change this
            // viewer call.
            string url = Turl;
            string type = Ttype;
            MainForm f = form;
            f.BeginInvoke(new Action(() =>
            {
                // Only one viewer is kept: an open one switches to the new picture instead of a
                // second window opening.
                PICView view = Application.OpenForms.OfType<PICView>().FirstOrDefault();
                if (view != null)
                {
                    view.ShowPic(url, type);
                }
                else
                {
                    new PICView(f, url, type).Show();
                }
            }));
        }

        /// <summary>复制消息：type "0" 文字，"1" 图片文件（界面线程）</summary>
        public void ComCopyMsg(string text, string type)
        {
            try
            {
                // For type "1", text is a file path. Reading the bytes into memory first means the
                // file itself is not held open by the image.
                if (type == "1")
                {
                    // 剪贴板持有这张图，不能释放
                    Clipboard.SetImage(Image.FromStream(new MemoryStream(File.ReadAllBytes(text))));
                }
                else if (!string.IsNullOrEmpty(text))
                {
                    // Empty text is skipped, because Clipboard.SetText throws on null or empty
                    // strings.
                    Clipboard.SetText(text);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ComCopyMsg:", ex);
            }
        }

        #endregion

        #region 链接

        private void OpenSso(string model)
        {
            // Without a token, nothing is opened and the page shows an error.
            string token = form.msgManager.getMsgToken();
            if (string.IsNullOrEmpty(token))
            {
                LogHelper.ErrorLog("获取URLTOKEN失败");
                Page(form, "propBoxShow", "获取登录凭证失败！");
                return;
            }
            // Only model is URL-encoded; the token is appended as returned.
            Open(TxlConstants.httpurl + "/sso.action?token=" + token + "&source=oapc&model=" + SystemUtil.encodeUrl(model));
        }

        private void Open(string url)
        {
            try
            {
                // Any failure to open is reported to the page as a missing default browser.
                SystemUtil.OpenUrl(url);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("打开链接失败：" + url, ex);
                Page(form, "propBoxShow", "请设置默认浏览器！");
            }
        }

        /// <summary>通知等业务链接：带单点登录凭证在浏览器打开（skipUrl 为 OA 的 model，skipType 业务类型）</summary>
        public void ComskipURL()
        {
            LogHelper.InfoLog("打开业务链接 " + skipType + "：" + skipUrl);
            OpenSso(skipUrl);
        }

        /// <summary>广播里的链接：完整的 http 地址直接打开，其余按 OA 页面单点登录打开</summary>
        public void ComskipRaURL()
        {
            LogHelper.InfoLog("打开广播链接 " + skipType + "：" + skipUrl);
            Uri uri;
            if (Uri.TryCreate(skipUrl, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Open(uri.AbsoluteUri);
            }
            else
            {
                OpenSso(skipUrl);
            }
        }

        #endregion

        #region 头像

        /// <summary>向通讯录服务器取头像(257)，存成 ImgHeard\id.jpg 并更新库</summary>
        private static bool DownPhoto(long id)
        {
            // The contact id is narrowed to int for the request.
            ContactPhotoReq req = new ContactPhotoReq { contactId = (int)id };
            // sendSync blocks this thread until the photo response (message 257, uncompressed)
            // arrives.
            MessageInfo rsp = TxlNetManager.getInstance().sendSync(new MessageInfo(new MessageHeader((ushort)257) { zip = (ushort)0 }, req));
            ContactPhotoRsp photo = rsp == null ? null : rsp.Mbody as ContactPhotoRsp;
            // No response or an empty photo gives false, and no file is written.
            if (photo == null || photo.Photo == null || photo.Photo.Length == 0)
            {
                return false;
            }
            // The image is re-encoded as JPEG on disk, while the database gets the bytes as
            // received.
            using (Image img = Image.FromStream(new MemoryStream(photo.Photo)))
            {
                img.Save(PhotoFile(id.ToString()), ImageFormat.Jpeg);
            }
            ContactDAL.UpdatePhoto(id, photo.Photo, Me);
            return true;
        }

        /// <summary>本地没有头像的人（且对方有头像）在后台下载，下好一个刷新一个</summary>
        public void ComSearchPeoPhoto(string idsCsv, MainForm f)
        {
            string ids = string.Join(",", Ids(idsCsv));
            if (ids == "")
            {
                return;
            }
            // The work runs in the background and the call returns at once; one exception stops
            // the rest of the loop.
            new Thread(() =>
            {
                try
                {
                    foreach (Contract c in ContactDAL.GetAllById(Me, ids))
                    {
                        string id = c.ContactId.ToString();
                        // A download is tried only for contacts flagged as having a photo and
                        // missing the local file; the page is refreshed after each one that
                        // succeeds.
                        if (c.IsExistsPhoto && !File.Exists(PhotoFile(id)) && DownPhoto(c.ContactId))
                        {
                            f.ThreadPhoto(id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("下载头像失败：", ex);
                }
            }) { IsBackground = true }.Start();
        }

        private static void MyPhoto(MainForm f, SysSetFrm s, bool reload)
        {
            new Thread(() =>
            {
                try
                {
                    string me = Me.ToString();
                    // reload forces a download even when a local file already exists.
                    if (reload || (f.CurrentUser.IsExistsPhoto && !File.Exists(PhotoFile(me))))
                    {
                        if (DownPhoto(Me))
                        {
                            // The saved JPEG is read back so CurrentUser.Photo and the picture box
                            // match the file on disk.
                            byte[] bytes = File.ReadAllBytes(PhotoFile(me));
                            f.CurrentUser.Photo = bytes;
                            f.CurrentUser.IsExistsPhoto = true;
                            // The picture box is set through BeginInvoke because this runs on a
                            // worker thread.
                            f.BeginInvoke(new Action(() => f.pbMyPhoto.Image = Image.FromStream(new MemoryStream(bytes))));
                            f.ThreadPhoto(me);
                        }
                    }
                    // 设置窗口建好句柄后才能刷新它的页面
                    for (int i = 0; i < 100 && s != null && !s.IsHandleCreated && !s.IsDisposed; i++)
                    {
                        // Waits up to 100 × 100 ms, about 10 seconds, for the settings window
                        // handle.
                        Thread.Sleep(100);
                    }
                    // The settings page refreshes only if its window has a handle and is not
                    // disposed, whether or not a download happened.
                    if (s != null && s.IsHandleCreated && !s.IsDisposed)
                    {
                        s.ThreadPhoto(me);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("刷新个人头像失败：", ex);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>设置页打开时显示自己的头像（本地没有就先下载）</summary>
        public void SysMyPhoto(MainForm f, SysSetFrm s)
        {
            // Uses the local photo when present and downloads only when it is missing.
            MyPhoto(f, s, false);
        }

        /// <summary>在设置页换了头像：重新下载，主窗口和页面都刷新</summary>
        public void SysMyPhoto1(MainForm f, SysSetFrm s)
        {
            // Always downloads again.
            MyPhoto(f, s, true);
        }

        #endregion

        #region 打卡提醒

        /// <summary>开始打卡提醒：每 20 秒看一次，到了开着的上/下班提醒时间就弹 punchForm（每个时间点一次）</summary>
        public void StartPunch(MainForm f)
        {
            // Every call updates form, but the timer is created only on the first call; it ticks
            // after 1 second and then every 20 seconds on a pool thread.
            form = f;
            if (punchTimer == null)
            {
                punchTimer = new System.Threading.Timer(s => CheckPunch(), null, 1000, 20000);
            }
        }

        private void CheckPunch()
        {
            try
            {
                // lisp is null before login, so no reminder can fire until a user is known.
                List<PunchInfo> list = lisp;
                if (list == null || list.Count == 0 || form == null || form.IsDisposed)
                {
                    return;
                }
                string now = DateTime.Now.ToString("HH:mm");
                PunchInfo p = list[0];
                // Compares minute-level "HH:mm" text; for example, with oneStartTime "09:00" and
                // the start reminder on, ticks at 09:00:05, 09:00:25 and 09:00:45 are all due.
                bool due = (p.TXBeginStatus == "1" && p.oneStartTime == now) || (p.TXEndStatus == "1" && p.twoEndTime == now);
                string key = DateTime.Now.ToString("yyyy-MM-dd ") + now;
                // The date-and-minute key lets only the first due tick in a minute through; the
                // same time on another day gives a new key.
                if (!due || lastPunch == key)
                {
                    return;
                }
                // The minute is marked as handled before the UI check, so it is used up even if a
                // punch window is already open.
                lastPunch = key;
                MainForm f = form;
                f.BeginInvoke(new Action(() =>
                {
                    // If a punch window is already open, no second one is shown.
                    if (Application.OpenForms.OfType<punchForm>().Any())
                    {
                        return;
                    }
                    punchForm w = new punchForm(f, now);
                    f.formPunch = w;
                    w.Show();
                }));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("打卡提醒：", ex);
            }
        }

        #endregion
    }
}
