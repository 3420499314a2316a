/*
 * Hosts the main chat page in an embedded Chromium browser, exposes a bound object to its script,
 * and is the point where incoming chat traffic is stored and forwarded. Socket threads call the
 * Push methods, which run SaveMessage to create the conversation when it is missing, write the
 * record and rebuild the recent-conversation row. Page then sends the page a JSON view, and Notify
 * plays a sound and blinks the tray icon. Page wraps ExecuteScriptAsync so script calls can come
 * from any thread, while OnUi marshals control changes with BeginInvoke and drops them once the
 * window is gone. Background threads poll pageLoaded before they touch the page or the database,
 * and closing the window only hides it unless ExitApp has set exiting first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using IPILib.Controls;
using IPIProtocol.msg;
using IPIUtility;
using Newtonsoft.Json;
using VELLENO.DAL;
using VELLENO.Forms;
using VELLENO.Helper;
using VELLENO.Manager;
using VELLENO.Manager.common;
using VELLENO.Manager.FileTransfer;
using VELLENO.Manager.msgmanager;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using VELLENO.Properties;

namespace VELLENO
{
    /// <summary>
    /// 主窗口：中间是内嵌网页（bound = BoundObject），左侧工具栏、顶栏、托盘图标。
    /// 收到的消息在这里入库（MsgRecord、会话、最近会话行）并推给网页；凡是告诉网页的成员都调用同名的网页函数。
    /// 这些成员多在 socket 工作线程上被调用：网页调用本身线程安全，动控件的部分自己 BeginInvoke。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// One fixed pattern for every time the page, history JSON and exported text see, so the
        /// page can compare and sort them as strings.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public ChromiumWebBrowser webBrower;
        /// <summary>
        /// Created at field initialisation so the constructor can set its formM and webBrower
        /// before registering it with the browser.
        /// </summary>
        public BoundObject bound = new BoundObject();
        public Contract CurrentUser;
        public ContactManager contactM;
        public CommonTxlManager ctm;
        public Login login;
        public CommonManager commonM = new CommonManager();
        public MsgSendManager msgManager;
        public FileSendManager fsManager;
        public FileReceiverManager frManager;
        public SysSetFrm sys;
        public punchForm formPunch;
        private EntForm entForm;

        // 文件传输：msgid 或 sourceid → 请求；sourceid → 待发的 311 帧；接收目录、另存名、开始标记
        public Dictionary<string, FileTransmissionReq> dicFileMsg = new Dictionary<string, FileTransmissionReq>();
        /// <summary>
        /// Keyed by the numeric sourceid of a transfer; the other transfer maps use string keys.
        /// </summary>
        public Dictionary<long, dicTempFileModel> dicTempFile = new Dictionary<long, dicTempFileModel>();
        public Dictionary<string, string> dicPath = new Dictionary<string, string>();
        public Dictionary<string, string> newFileName = new Dictionary<string, string>();
        public Dictionary<string, int> fileId = new Dictionary<string, int>();
        public string FileType = "";

        /// <summary>网页加载完成（bound.firstLoad 置 1），Login 与各接收线程都在等它</summary>
        public volatile int pageLoaded;
        public int VideoStatus;
        public int MapStatus;
        public int audioTime;
        public int formType;
        public int groupStatus;
        public string WEBid = "", WEBname = "", WEBphotoId = "", WEBgroupname = "";
        public string WEBgroupId = "", WEBgroupName = "", WEBmanagerId = "";
        /// <summary>
        /// The conversation the page has open: SaveMessage marks incoming records read when their
        /// ConversationId equals it, and Notify does not blink for it while the window is in front.
        /// </summary>
        public string WEBConversationId = "";
        public string ConHeardName = "";
        public string SavePicPath = "";
        public string pType = "";
        // 七类提醒开关（待办、邮件、公告、工作圈、日程、投票、活动），"1" = 开
        public string WEBDB, WEBYJ, WEBGG, WEBGZQ, WEBRC, WEBTP, WEBHD;
        // 消息 / 公告提示音，"1" = 开
        public string webIsCloseAudio, webIsCloseNoticeAudio;
        /// <summary>
        /// Stays at 96 only until the constructor reads the real DPI from the window's Graphics.
        /// </summary>
        public float dpiX = 96f, dpiY = 96f;

        private Point mPoint;
        /// <summary>
        /// Volatile because OpenOA sets it on the UI thread and its worker thread clears it.
        /// </summary>
        private volatile bool oaBusy;
        /// <summary>
        /// MinValue means no lock at first; ThTimer moves it three seconds ahead.
        /// </summary>
        private DateTime oaLockUntil = DateTime.MinValue;
        /// <summary>
        /// Must be true before Application.Exit, otherwise OnFormClosing cancels the close and only
        /// hides the window.
        /// </summary>
        private bool exiting;

        public MainForm(ContactManager contactM, CommonTxlManager cm, string isCloseAudio, string isCloseNoticeAudio, string reminder, Login login)
        {
            InitializeComponent();
            this.contactM = contactM;
            this.ctm = cm;
            this.login = login;
            // The managers get their back-references first, because their callbacks reach this
            // form.
            contactM.forms = this;
            cm.mForm = this;
            commonM.form = this;
            // A missing or empty sound setting counts as "1", meaning sounds are on.
            webIsCloseAudio = string.IsNullOrEmpty(isCloseAudio) ? "1" : isCloseAudio;
            webIsCloseNoticeAudio = string.IsNullOrEmpty(isCloseNoticeAudio) ? "1" : isCloseNoticeAudio;
            // A null reminder string becomes one empty field, so every flag falls back to "1".
            // Example: "1,0" gives WEBDB "1", WEBYJ "0", and the five others "1".
            string[] r = (reminder ?? "").Split(',');
            WEBDB = Flag(r, 0); WEBYJ = Flag(r, 1); WEBGG = Flag(r, 2); WEBGZQ = Flag(r, 3); WEBRC = Flag(r, 4); WEBTP = Flag(r, 5); WEBHD = Flag(r, 6);

            // 首次登录时通讯录还在后台同步，库里可能还没有自己
            CurrentUser = ContactDAL.GetAllById(TxlConstants.ContactId, TxlConstants.ContactId.ToString()).Count > 0
                ? ContactDAL.GetContactById(TxlConstants.ContactId, TxlConstants.ContactId)
                : new Contract { ContactId = TxlConstants.ContactId, Name = TxlConstants.UserName, Phone = TxlConstants.Mobile };
            // CreateDirectory does nothing when the folder already exists, so this is repeated on
            // every start.
            foreach (string dir in new[] { "Audio", "img", "ImgHeard", "FileReceive" })
            {
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, dir));
            }
            using (Graphics g = CreateGraphics())
            {
                dpiX = g.DpiX;
                dpiY = g.DpiY;
            }
            ShowTitle();
            // A skin colour passed in by the login window wins; otherwise the colour stored for
            // this user is read.
            ApplyPeeling(login != null && !string.IsNullOrEmpty(login.peeling) ? login.peeling : LoginDAL.searchPeeling(TxlConstants.ContactId));
            ShowMyPhoto();
            twinkleNotifyIcon1.notifyIcon1.Icon = Resources.logo16;
            twinkleNotifyIcon1.notifyIcon1.Visible = true;
            btnControl(btnNearby, true);

            bound.formM = this;
            // The page URL is built before the browser exists, and the browser is parented into
            // pnlBrowser to fill it.
            webBrower = new ChromiumWebBrowser(CommonManager.PageUrl("main.html"));
            webBrower.Dock = DockStyle.Fill;
            ((Control)webBrower).Parent = pnlBrowser;
            bound.webBrower = webBrower;
            ((IWebBrowser)webBrower).RegisterJsObject("bound", bound, (BindingOptions)null);
            // Started last, after the browser and bound object are wired, and it receives this
            // form.
            commonM.StartPunch(this);
        }

        /// <summary>提醒开关的第 i 项，缺省或为空时是 "1"</summary>
        private static string Flag(string[] r, int i)
        {
            // Reads one position of the split reminder string. Example: r = {"0", " "} gives "0"
            // for i=0, "1" for the blank i=1, and "1" for i=5, which is out of range.
            return i < r.Length && r[i].Trim() != "" ? r[i].Trim() : "1";
        }

        /// <summary>调用网页函数 fn(args)，网页还没准备好时只记日志</summary>
        private void Page(string fn, params object[] args)
        {
            try
            {
                // ExecuteScriptAsync turns fn and args into one script call. A failure is only
                // logged, so a caller on a socket thread never stops because the page could not be
                // reached.
                webBrower.ExecuteScriptAsync(fn, args);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("page " + fn + ":", ex);
            }
        }

        private void OnUi(Action action)
        {
            // The action is dropped rather than queued when the handle is not there yet or is
            // already gone.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke does not wait, so callers on worker threads go on before the
                // controls change.
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        #region 窗口、托盘、工具栏

        protected override void WndProc(ref Message m)
        {
            // 第二个实例发来 WM_COPYDATA，dwData 11 = 把已运行的主窗口调到前面
            if (m.Msg == 0x4A)
            {
                // Reads the COPYDATASTRUCT that lParam points to; the payload pointer inside it is
                // not read here.
                Login.CopyDataStruct cds = (Login.CopyDataStruct)m.GetLParam(typeof(Login.CopyDataStruct));
                if (cds.dwData == (IntPtr)11)
                {
                    ShowMain();
                }
            }
            // Every message, WM_COPYDATA included, still reaches the base handler.
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 关闭按钮 / Alt+F4 只隐藏到托盘，托盘菜单“退出”才真正退出
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        public void ShowMain()
        {
            OnUi(() =>
            {
                twinkleNotifyIcon1.StopTwinkle();
                Show();
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                // Full opacity is only forced once the page has loaded, so a window shown earlier
                // keeps whatever opacity it has.
                if (pageLoaded != 0)
                {
                    Opacity = 1.0;
                }
                // Turning TopMost on and straight off brings the window above others without
                // keeping it pinned there.
                TopMost = true;
                TopMost = false;
                Activate();
            });
        }

        private void ExitApp()
        {
            exiting = true;
            // The tray icon is hidden first so no stale icon stays in the notification area after
            // the process ends.
            twinkleNotifyIcon1.notifyIcon1.Visible = false;
            Application.Exit();
            // Ends the process at once, including background threads still sleeping in their
            // pageLoaded loops.
            Environment.Exit(0);
        }

        public void twinkleNotifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowMain();
            }
        }

        private void panel4_MouseDown(object sender, MouseEventArgs e)
        {
            // Remembers where inside panel4 the drag started.
            mPoint = new Point(e.X, e.Y);
        }

        private void panel4_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Moves the window by the cursor's offset from that start point. Example: pressed
                // at (10,5) and now at (30,8), so the window moves 20 right and 3 down.
                Location = new Point(Location.X + e.X - mPoint.X, Location.Y + e.Y - mPoint.Y);
            }
        }

        private void LayoutTitleButtons()
        {
            // Buttons are placed leftward from the right edge, 36 pixels apart. Example: panel
            // width 900 gives close at 856, button4 at 820 and minimise at 784.
            int right = panel4.Width - 44;
            btnClose.Left = right;
            button4.Left = right - 36;
            btnMinimized.Left = right - 72;
            pbSet.Top = panel5.Height - 56;
        }

        /// <summary>切换到 btn 对应的页签（消息 / 通讯录 / 群组），clicked=false 表示带着 keepMsg 交过来的会话</summary>
        public void btnControl(Control btn, bool clicked)
        {
            OnUi(() =>
            {
                // Only the chat tab sets formType to 1, and only then are pictureBox8 and
                // pictureBox9 shown.
                formType = btn == btnNearby ? 1 : 0;
                foreach (Control c in new Control[] { btnNearby, btnOrgPerson, button1 })
                {
                    c.BackColor = c == btn ? Color.FromArgb(222, 235, 252) : Color.White;
                }
                pictureBox8.Visible = pictureBox9.Visible = formType == 1;
                // Maps the button to the tab name the page expects; anything that is neither
                // btnNearby nor btnOrgPerson counts as "group".
                string tab = btn == btnNearby ? "chat" : btn == btnOrgPerson ? "org" : "group";
                // During construction the browser does not exist yet, so only the toolbar colours
                // can change.
                if (webBrower != null)
                {
                    Page("btnControl", tab, clicked ? "1" : "0");
                }
            });
        }

        /// <summary>OA 入口：0 首页、1 待办、2 邮件、3 云盘、4 工作圈。取令牌会阻塞，放到后台线程</summary>
        private void OpenOA(int which)
        {
            // Three guards: no IM connection yet, a token request still running, or the
            // three-second lock from ThTimer still active.
            if (msgManager == null || oaBusy || DateTime.Now < oaLockUntil)
            {
                return;
            }
            oaBusy = true;
            // Copied into a local so the worker keeps the same manager even if the field changes
            // meanwhile.
            MsgSendManager m = msgManager;
            new Thread(() =>
            {
                try
                {
                    switch (which)
                    {
                        case 0: OALinkUtil.openHome(m); break;
                        case 1: OALinkUtil.openWorkExamine(m, this); break;
                        case 2: OALinkUtil.openMail(m, this); break;
                        case 3: OALinkUtil.openCloudDisk(m); break;
                        default: OALinkUtil.openWorkCircle(m, this); break;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("OA:", ex);
                }
                finally
                {
                    // Cleared in finally, so a failing OA call still lets the next click through
                    // once any ThTimer lock has ended.
                    oaBusy = false;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>打开 OA 页面后 3 秒内不再响应 OA 按钮（防止连点开出多个浏览器窗口）</summary>
        public void ThTimer()
        {
            // Example: called at 10:00:00, clicks before 10:00:03 are ignored by OpenOA.
            oaLockUntil = DateTime.Now.AddSeconds(3);
        }

        private void OpenSet(string page, string type)
        {
            // An open, visible settings window is only brought forward instead of opening a second
            // one.
            if (sys != null && !sys.IsDisposed && sys.Visible)
            {
                sys.Activate();
                return;
            }
            // The page's shade is shown before the settings window opens over it.
            bound.showShadeDiv();
            SysSetFrm f = new SysSetFrm(CommonManager.PageUrl(page), type, 800, 600, this, CurrentUser.Name, CurrentUser.Phone, CurrentUser.IsExistsPhoto,
                ctm, CurrentUser.ContactId.ToString(), TxlConstants.httpurl);
            // The new window is held only in the local f and is not stored into sys.
            f.Show();
        }

        private void OpenEnt()
        {
            // EntForm 自己加遮罩，页面加载完才显示，取消时自己关闭
            if (entForm == null || entForm.IsDisposed)
            {
                entForm = new EntForm(this);
                entForm.Show();
            }
        }

        /// <summary>设置窗口关闭后：主窗口回到前面，头像换过就刷新</summary>
        public void setDisplay()
        {
            ShowMain();
            // "1" means the photo changed in settings; it is cleared before the refresh so a later
            // close does not refresh again.
            if (pType == "1")
            {
                pType = "";
                ThreadPhoto(CurrentUser.ContactId.ToString());
            }
        }

        private void ApplyPeeling(string rgb)
        {
            // With nothing stored the default "53,64,82" is used. A value with fewer than three
            // parts or a non-number throws, is logged, and leaves the colours as they were.
            string[] p = (string.IsNullOrEmpty(rgb) ? "53,64,82" : rgb).Split(',');
            try
            {
                panel4.BackColor = Color.FromArgb(Convert.ToInt32(p[0]), Convert.ToInt32(p[1]), Convert.ToInt32(p[2]));
                // Static fields, so these channels are shared with the page through BoundObject
                // rather than held per instance.
                BoundObject.R = p[0];
                BoundObject.G = p[1];
                BoundObject.B = p[2];
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("peeling " + rgb + ":", ex);
            }
        }

        /// <summary>标题：艾办、企业简称、自己的名字。二维码登录不经过 310，没有简称，用同步下来的顶级部门名</summary>
        private void ShowTitle()
        {
            string ent = TxlConstants.EntShortName;
            if (string.IsNullOrEmpty(ent))
            {
                // The top department is the one with ParentId 0; if there is none, EntName is
                // used.
                Department top = DepartmentDAL.GetAllDepartments(TxlConstants.ContactId).FirstOrDefault(d => d.ParentId == 0);
                ent = top != null ? top.DeptName : TxlConstants.EntName;
            }
            lblTitle.Text = "艾办  " + ent + "  " + CurrentUser.Name;
        }

        private void ShowMyPhoto()
        {
            try
            {
                // Null or empty photo bytes keep the image that is already shown.
                if (CurrentUser.Photo != null && CurrentUser.Photo.Length > 0)
                {
                    pbMyPhoto.Image = Image.FromStream(new MemoryStream(CurrentUser.Photo));
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("头像:", ex);
            }
        }

        #endregion

        #region 连接、头像、通讯录

        /// <summary>IM 连接断开：托盘变灰（WSManager 换图标）并告诉网页</summary>
        public void closeSocket()
        {
            // Only the tooltip changes here; the page is told through its own closeSocket
            // function.
            OnUi(() => twinkleNotifyIcon1.notifyIcon1.Text = "艾办(离线)");
            Page("closeSocket", "");
        }

        public void openSocket()
        {
            OnUi(() => twinkleNotifyIcon1.notifyIcon1.Text = "艾办");
            Page("openSocket", "");
            // Runs on the caller's thread and may block it for up to a minute while it waits for
            // the token.
            ConnectWebSocekt();
        }

        /// <summary>IM 登录拿到令牌后查询同事在线状态（298 → 33066）</summary>
        public void ConnectWebSocekt()
        {
            // 120 tries at 500 ms each wait at most 60 seconds; after that the status request is
            // sent whether or not a token arrived.
            for (int i = 0; i < 120 && TxlConstants.MsgServerToken == 0; i++)
            {
                Thread.Sleep(500);
            }
            try
            {
                // A failure, such as msgManager still being null, is only logged.
                msgManager.sendLineStatus();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("在线状态:", ex);
            }
        }

        /// <summary>第一次登录的用户：网页加载后显示新手提示</summary>
        public void NoviceTips()
        {
            // Blocks the calling thread with no time limit until the page reports that it has
            // loaded.
            while (pageLoaded == 0)
            {
                Thread.Sleep(500);
            }
            if (login != null && login.NoviceTips)
            {
                Page("noviceTips", "");
            }
        }

        /// <summary>下载自己和本地还没有头像文件的同事的头像（257），后台进行</summary>
        public void THgetPhotoMsg()
        {
            new Thread(() =>
            {
                try
                {
                    // 等网页加载完（getHeard 已关掉 TXL 连接、首次同步已入库）再取，自己的资料从库里重读
                    while (pageLoaded == 0) Thread.Sleep(500);
                    // Re-reads this user's own row because the copy taken in the constructor may
                    // have been a placeholder; the name changes only if a row is found.
                    List<Contract> mine = ContactDAL.GetAllById(CurrentUser.ContactId, CurrentUser.ContactId.ToString());
                    if (mine.Count > 0)
                    {
                        CurrentUser.Name = mine[0].Name;
                    }
                    // The title is rebuilt on the UI thread with the fresh name.
                    OnUi(ShowTitle);
                    contactM.SyncUserImages(ContactDAL.GetContactById(CurrentUser.ContactId, CurrentUser.ContactId));
                    string dir = Path.Combine(Application.StartupPath, "ImgHeard");
                    // Picks contacts that have a photo on the server, are not this user and have
                    // no ImgHeard file yet. Example: contact 42 with IsExistsPhoto true and no
                    // 42.jpg is included.
                    List<Contract> need = (ContactDAL.GetAllContracts(CurrentUser.ContactId) ?? new List<Contract>())
                        .Where(c => c.IsExistsPhoto && c.ContactId != CurrentUser.ContactId && !File.Exists(Path.Combine(dir, c.ContactId + ".jpg"))).ToList();
                    contactM.ConPhoto(need);
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("下载头像:", ex);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>某人的头像已更新</summary>
        public void ThreadPhoto(string contactId)
        {
            // The page refreshes every avatar of that contact; for this user the toolbar photo is
            // reloaded as well.
            Page("updateHeaderImg", contactId);
            if (contactId == CurrentUser.ContactId.ToString())
            {
                OnUi(ShowMyPhoto);
            }
        }

        /// <summary>通讯录变更通知（261）：1 联系人、2 部门、3 部门成员，其他值全部增量同步，然后让网页刷新</summary>
        public void UpdateCategory(object categoryId)
        {
            try
            {
                // A value that cannot be converted throws and is logged, and the page is not told.
                int id = Convert.ToInt32(categoryId);
                // Mapping: 1 syncs contacts only, 2 departments only, 3 department members only.
                // Any other value, such as 0, passes all three checks and syncs everything.
                if (id != 2 && id != 3)
                {
                    contactM.ContactIncre1();
                }
                if (id != 1 && id != 3)
                {
                    contactM.DepartmentIncre1();
                }
                if (id != 1 && id != 2)
                {
                    contactM.DeptConIncre1();
                }
                // Waits two seconds before the page reloads the lists from the database.
                Thread.Sleep(2000);
                Page("updateCategory", id.ToString());
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("通讯录更新:", ex);
            }
        }

        /// <summary>部门（含下级，逗号分隔）里的所有人</summary>
        public string GetDepAllPeo(string deptIds)
        {
            try
            {
                // deptIds is a comma-separated list and is passed unchanged to the query.
                List<Contract> list = ContactDAL.GetAllContractsByDepId1(deptIds, TxlConstants.ContactId);
                // Photo bytes are removed so the JSON sent to the page stays small; the photos are
                // loaded separately.
                list.ForEach(c => c.Photo = null);
                return JsonConvert.SerializeObject(list);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("GetDepAllPeo:", ex);
                // An empty string, not "[]", tells the page that the lookup failed.
                return "";
            }
        }

        public string GetDepAllPeoCount(string deptIds)
        {
            try
            {
                return ContactDAL.GetAllContractsByDepId1(deptIds, TxlConstants.ContactId).Count.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("GetDepAllPeoCount:", ex);
                return "0";
            }
        }

        public void MainFeedBack(string text)
        {
            // The network call runs on a background thread, and the page shows a thank-you or a
            // failure message afterward.
            new Thread(() =>
            {
                try
                {
                    contactM.ConFeedBack(text);
                    Page("propBoxShow", "感谢您的反馈！");
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("反馈:", ex);
                    Page("propBoxShow", "反馈发送失败！");
                }
            }) { IsBackground = true }.Start();
        }

        #endregion

        #region 会话列表、历史

        public string stringToJson(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>路径放进单引号 JS 字符串：只转义反斜杠和单引号</summary>
        public string stringToJson1(string s)
        {
            // Example: C:\a'b becomes C:\\a\'b; null becomes "".
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public bool IsExistConversation(string conversationId, out long flag, string[] members)
        {
            // Only passes through to MsgSessionHelper with CurrentUser; flag receives its out
            // value.
            return MsgSessionHelper.IsExistConversation(conversationId, out flag, members, CurrentUser);
        }

        /// <summary>最近会话列表（未删除的，置顶在前、新的在前）</summary>
        public string ConversationList1()
        {
            try
            {
                List<ChatModelRe> list = MsgChatDAL.GetAllConversations(CurrentUser.ContactId) ?? new List<ChatModelRe>();
                // Soft-deleted conversations are hidden; pinned ones come first and each group is
                // ordered newest first.
                list = list.Where(c => c.IsDeleteCon == 0).OrderByDescending(c => c.IsTop).ThenByDescending(c => c.OccureTime).ToList();
                return JsonConvert.SerializeObject(list, new JsonSerializerSettings { DateFormatString = TimeFormat });
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ConversationList1:", ex);
                return "";
            }
        }

        /// <summary>
        /// 历史消息一页（20 条，新的在前）：rowNum = 已显示的条数，reachType "1" 时按关键字 m 搜文字，
        /// msgType 为空或 "all" 时不限类型，否则为逗号分隔的类型。mode 1 = 网页的回调方式（callbachHis）。
        /// </summary>
        public string HistoryMessage1(string conversationId, string rowNum, string reachType, string m, string members, string msgType, int mode)
        {
            try
            {
                int skip;
                // A rowNum that is not a number leaves skip at 0, and a negative one is clamped to
                // 0 below.
                int.TryParse(rowNum, out skip);
                IEnumerable<MsgRecord> rows = MsgRecordsDAL.GetRecordsByConId(conversationId, TxlConstants.ContactId) ?? new List<MsgRecord>();
                if (!string.IsNullOrEmpty(msgType) && msgType != "all")
                {
                    // Types are compared as exact strings, so "1,2" matches Type "1" or "2" but
                    // not "12".
                    string[] types = msgType.Split(',');
                    rows = rows.Where(r => types.Contains(r.Type));
                }
                // Paging happens after the type and keyword filters. Example: rowNum "20" returns
                // matches 21 to 40. The keyword is searched in both the decoded content text and
                // the stored Text.
                List<object> page = rows.OrderByDescending(r => r.OccureTime).Select(r => new { r, cb = Content(r) })
                    .Where(x => reachType != "1" || string.IsNullOrEmpty(m) || (x.cb != null && (x.cb.Text ?? "").Contains(m)) || (x.r.Text ?? "").Contains(m))
                    .Skip(Math.Max(skip, 0)).Take(20).Select(x => View(x.r, x.cb)).ToList();
                // conversationId, members and mode are echoed back so the page can match the reply
                // to its request.
                string json = JsonConvert.SerializeObject(new { conversationId, members, mode, list = page });
                return json;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("HistoryMessage1:", ex);
                return "";
            }
        }

        /// <summary>把打开的会话的全部聊天记录导出为文本文件（UI 线程）</summary>
        public void exportHis()
        {
            // Shows a dialog, so it has to run on the UI thread. The conversation comes from
            // WEBConversationId, which the page keeps up to date.
            string cid = WEBConversationId;
            if (string.IsNullOrEmpty(cid))
            {
                Page("propBoxShow", "请先选择要导出的会话！");
                return;
            }
            try
            {
                // Exported oldest first, the reverse of the history view.
                List<MsgRecord> rows = (MsgRecordsDAL.GetRecordsByConId(cid, TxlConstants.ContactId) ?? new List<MsgRecord>()).OrderBy(r => r.OccureTime).ToList();
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "文本文件(*.txt)|*.txt", FileName = (string.IsNullOrEmpty(ConHeardName) ? cid : ConHeardName) + ".txt" })
                {
                    // Cancelling the dialog returns without any message to the page.
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    StringBuilder sb = new StringBuilder();
                    foreach (MsgRecord r in rows)
                    {
                        ChatBoxContent cb = Content(r);
                        // Falls back to the raw SpeakerId when the stored content has no user
                        // name.
                        string name = cb != null && !string.IsNullOrEmpty(cb.UserName) ? cb.UserName : r.SpeakerId;
                        sb.AppendLine(r.OccureTime.ToString(TimeFormat) + "  " + name);
                        sb.AppendLine(Describe(r, cb));
                        sb.AppendLine();
                    }
                    File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                }
                Page("propBoxShow", "导出记录成功！");
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("exportHis:", ex);
                Page("propBoxShow", "导出记录失败！");
            }
        }

        private static ChatBoxContent Content(MsgRecord r)
        {
            try
            {
                // Returns null for empty content, for bytes that fail to decode and for objects
                // that are not ChatBoxContent.
                return r.Content == null || r.Content.Length == 0 ? null : NetBits.BytesToObject(r.Content) as ChatBoxContent;
            }
            catch
            {
                return null;
            }
        }

        private static string Describe(MsgRecord r, ChatBoxContent cb)
        {
            // Decoded content text wins over the stored Text column, which is empty for most
            // non-text types.
            string text = cb != null && !string.IsNullOrEmpty(cb.Text) ? cb.Text : r.Text;
            switch (r.Type)
            {
                case "1": return "[语音]";
                case "2": case "12": return "[图片]";
                // Example: type "5" with filename a.pdf gives "[文件] a.pdf"; without content only
                // the label remains.
                case "5": case "10": return "[文件] " + (cb != null ? cb.filename : "");
                case "6": case "7": return "[视频通话]";
                case "8": return "[小视频]";
                default: return text ?? "";
            }
        }

        /// <summary>一条消息给网页的样子</summary>
        private static object View(MsgRecord r, ChatBoxContent cb)
        {
            // When cb is null every content-only field becomes an empty string and status becomes
            // 0, so the page always gets the same shape.
            return new
            {
                id = r.Id,
                r.ConversationId,
                SpeakerId = r.SpeakerId,
                UserName = cb != null ? cb.UserName : "",
                r.Type,
                Text = cb != null && !string.IsNullOrEmpty(cb.Text) ? cb.Text : r.Text,
                OccureTime = r.OccureTime.ToString(TimeFormat),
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
                ytimgAddress = cb != null ? cb.ytimgAddress : "",
                IsStaticGroup = cb != null ? cb.IsStaticGroup : "",
                GroupName = cb != null ? cb.LSgroup : ""
            };
        }

        #endregion

        #region 收到的消息：入库、推给网页、提醒

        /// <summary>
        /// 存一条消息：会话不存在就建（连同拼音搜索行），取消删除标记，写 MsgRecord，刷新最近会话行。
        /// members 可带 "3_" 前缀。
        /// </summary>
        private MsgRecord SaveMessage(string speakerId, ChatBoxContent cb, string[] members, long me, bool isStatic)
        {
            string cid = cb.ConversationId;
            // Normalises members. Example: {"3_12", "12", " 7", null} becomes {"12", "7"}.
            string[] ids = (members ?? new string[0]).Where(x => x != null).Select(x => x.Replace("3_", "").Trim()).Where(x => x != "").Distinct().ToArray();
            // A conversation id containing "_" is treated as a one-to-one chat; anything else is a
            // group.
            bool single = cid.Contains("_");
            bool mine = speakerId == me.ToString();
            bool open = WEBConversationId == cid;
            long manager;
            // ManagerId is glyID when it parses to a positive number, otherwise the speaker. A
            // non-numeric speakerId makes Convert throw, and the calling Push method logs it.
            MsgChat mc = new MsgChat
            {
                ConversationId = cid,
                ConversationIdNew = "",
                Members = string.Join(",", ids),
                Type = single ? 0 : 1,
                IsStaticGroup = isStatic,
                NameType = 1,
                MsgToken = (int)TxlConstants.MsgServerToken,
                ManagerId = long.TryParse(cb.glyID, out manager) && manager > 0 ? manager : Convert.ToInt64(speakerId)
            };
            // A name already stored for the conversation always wins over names worked out from
            // this message.
            string stored = MsgChatDAL.GetName(me, cid);
            if (!string.IsNullOrEmpty(stored))
            {
                mc.Name = stored;
            }
            else if (single)
            {
                string other = ids.FirstOrDefault(x => x != me.ToString());
                // For a message this user sent, the chat is named after the other member; for a
                // received one, after the sender's UserName.
                mc.Name = mine && other != null ? ContactDAL.GetNameById(me, other) : cb.UserName;
            }
            else if (isStatic)
            {
                mc.Name = !string.IsNullOrEmpty(cb.LSgroup) ? cb.LSgroup : GroupDAL.GetIsStaticGroup(me, cid);
            }
            else
            {
                mc.Name = !string.IsNullOrEmpty(cb.LSgroup) ? cb.LSgroup : ContactDAL.GetDiscussionGroupNameByIds(ids, me);
            }
            long exist;
            // A new conversation also gets its pinyin search rows, so search finds it right away.
            if (!IsExistConversation(cid, out exist, members ?? new string[0]))
            {
                MsgChatDAL.AddConversation(mc, me);
                AddChatContacts(mc, me);
            }
            // Called on every message, so a conversation deleted from the list comes back when a
            // new message arrives.
            MsgChatDAL.UpdateIsDeleteCon(me, cid);
            if (string.IsNullOrEmpty(cb.AudioIsRead))
            {
                // Own messages count as played. In the open conversation everything but voice
                // (type "1") counts as read, so a voice message stays unplayed until it is played.
                cb.AudioIsRead = mine || (open && cb.Type != "1") ? "1" : "0";
            }
            MsgRecord mr = new MsgRecord
            {
                Id = null,
                ConversationId = cid,
                SpeakerId = speakerId,
                Type = cb.Type,
                Content = NetBits.ObjectToBytes(cb),
                OccureTime = cb.SendTime == default(DateTime) ? DateTime.Now : cb.SendTime,
                Text = cb.Type == "0" || cb.Type == "3" || cb.Type == "4" || cb.Type == "11" ? cb.Text : "",
                msgid = cb.msgid ?? "",
                model = cb.model,
                AudioIsRead = cb.AudioIsRead,
                IsRead = mine || open ? "1" : "0",
                sourceid = cb.sourceid
            };
            MsgRecordsDAL.AddRecord(mr, me);
            // The pin and mute states are read before the recent row is deleted, then written into
            // the new row. This keeps exactly one recent row per conversation, carrying its latest
            // message.
            mc.IsTop = MsgChatDAL.GetIsTop(me, cid);
            string disturb = LoginDAL.GetDisturbStatus(me, cid);
            MsgChatDAL.DeleteMsgChatReByConversationId(cid, me);
            MsgChatDAL.AddChatRe(mr, mc, me, CurrentUser.Name, disturb);
            return mr;
        }

        private static void AddChatContacts(MsgChat mc, long me)
        {
            // Only members found in contacts get a search row; unknown ids are skipped.
            List<Contract> conts = ContactDAL.GetAllById(me, mc.Members) ?? new List<Contract>();
            getPYHelper py = new getPYHelper();
            // The chat's pinyin is computed once and copied into every member's row.
            string first = py.GetChineseSpell(mc.Name ?? "");
            string full = py.Convert(mc.Name ?? "");
            ChatContactsDAL.AddChatContacts(conts.Select(c => new ChatContacts
            {
                BelongContact = me,
                ConversationId = mc.ConversationId,
                ContactId = c.ContactId.ToString(),
                NamePyFirst = c.FirstNamePy,
                NamePyFull = c.FullNamePy,
                ChatPyFirstName = first,
                ChatPyFullName = full,
                Type = mc.IsStaticGroup ? "2" : mc.Type.ToString(),
                ChineseName = c.Name,
                ChineseGroupName = mc.Name
            }).ToList());
        }

        private static bool Disturbed(string cid)
        {
            // Only the value "1" means the conversation is muted; any other value allows alerts.
            return LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cid) == "1";
        }

        /// <summary>提示音和托盘闪烁：免打扰的会话不提醒；窗口在前台且正开着这个会话时不闪</summary>
        private void Notify(string cid, bool notice)
        {
            if (Disturbed(cid))
            {
                return;
            }
            // Notices use the notice-sound setting and ordinary messages the message-sound
            // setting, and "1" means play.
            if ((notice ? webIsCloseNoticeAudio : webIsCloseAudio) == "1")
            {
                SystemSounds.Asterisk.Play();
            }
            // Read on the calling thread before marshalling, so the UI thread does no database
            // work.
            string flash = LoginDAL.GetFlashStatus(TxlConstants.ContactId, cid);
            OnUi(() =>
            {
                // The user counts as looking only when the window is visible, not minimised,
                // active and showing this same conversation.
                bool looking = Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this && WEBConversationId == cid;
                if (flash != "0" && !looking)
                {
                    twinkleNotifyIcon1.StartTwinkle();
                }
            });
        }

        /// <summary>收到一条消息（单聊、讨论组 isStaticGroup "0"，固定群 "1"）；kind 不可靠，按 cb.Type 处理</summary>
        public void PushContactMessage(string senderId, int kind, byte[] content, ChatBoxContent cb, string[] members, long me, string isStaticGroup)
        {
            try
            {
                // A conversation is treated as a static group only when isStaticGroup is exactly
                // "1".
                MsgRecord mr = SaveMessage(senderId, cb, members, me, isStaticGroup == "1");
                Page("pushContactMessage", JsonConvert.SerializeObject(View(mr, cb)));
                // Type "4" messages alert with the notice sound setting; all others use the
                // message setting.
                Notify(cb.ConversationId, cb.Type == "4");
            }
            catch (Exception ex)
            {
                // On failure the page is not told, so the message does not appear until the
                // history is reloaded.
                LogHelper.ErrorLog("PushContactMessage:", ex);
            }
        }

        /// <summary>一个会话的一批离线消息</summary>
        public void PushOffLineMessage(int kind, List<ChatBoxContent> items, long me, string isStaticGroup)
        {
            try
            {
                if (items == null || items.Count == 0)
                {
                    return;
                }
                List<object> views = new List<object>();
                // Stored oldest first, so the recent row ends on the newest message of the batch.
                foreach (ChatBoxContent cb in items.OrderBy(c => c.SendTime))
                {
                    // In offline items the speaker comes from ManagerId and the members from
                    // RecipientIds.
                    views.Add(View(SaveMessage(cb.ManagerId.ToString(), cb, cb.RecipientIds, me, isStaticGroup == "1"), cb));
                }
                Page("pushOffLineMessage", JsonConvert.SerializeObject(views));
                // One alert per batch, using the first item's conversation.
                Notify(items[0].ConversationId, false);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("PushOffLineMessage:", ex);
            }
        }

        /// <summary>服务器确认了我发到固定群的消息：入库并告诉网页发送成功</summary>
        public void PushContactMessage2(string senderId, int kind, byte[] content, ChatBoxContent cb, string[] members, long me, IMWaitReq req)
        {
            try
            {
                if (string.IsNullOrEmpty(cb.msgid))
                {
                    // The server reply may lack a msgid, so the one from the pending request is
                    // used.
                    cb.msgid = req.msgid;
                }
                MsgRecord mr = SaveMessage(senderId, cb, members, me, true);
                // WEBguid is the page's temporary id for the bubble, so it can swap in the real
                // time and msgid.
                ThreadpSendSuccess(req.WEBguid, cb.ConversationId, mr.OccureTime.ToString(TimeFormat), mr.msgid);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("PushContactMessage2:", ex);
                ThreadpSendFail(null, null, null, req.msgid);
            }
        }

        /// <summary>收到文件邀请（记录已由接收方存好）：只做提醒</summary>
        public void PushContactFileMessage(string senderId, MessageType type, ChatBoxContent cb)
        {
            Notify(cb.ConversationId, false);
        }

        public void flashTime(string msgid, string seconds)
        {
            Page("flashTime", msgid, seconds);
        }

        #endregion

        #region 告诉网页

        public void ThreadpSendSuccess(string oldId, string conversationId, string occureTime, string msgid)
        {
            // A null oldId is sent as "", so the page always gets a string.
            Page("sendSuccess", oldId ?? "", conversationId, occureTime, msgid);
        }

        public void ThreadpSendFail(string oldId, string conversationId, string occureTime, string msgid)
        {
            // The page is given only msgid.
            Page("sendFail", msgid);
        }

        /// <summary>文件状态 / 进度；msgid 非空时按 msgid 找气泡，否则按 sourceid</summary>
        public void ThreadpWEBFileFail(string status, string progress, long sourceid, string msgid)
        {
            // msgid is sent as "" when null, so the page falls back to matching by sourceid.
            Page("WEBFileFail", status, progress, sourceid.ToString(), msgid ?? "");
        }

        public void ThreadpWEBFileFail(string status, string progress, object sourceid, string msgid)
        {
            // Example: "123" or the number 123 both become 123; a null or non-numeric value
            // throws.
            ThreadpWEBFileFail(status, progress, Convert.ToInt64(sourceid.ToString()), msgid);
        }

        public void ThreadpWEBFileID(long sourceid, string msgid)
        {
            Page("WEBFileID", sourceid.ToString(), msgid);
        }

        public void ThreadpWEBFileMsg(string fileName, string size, string conversationId, long senderId, long sourceid, DateTime time, string folder, string msgId)
        {
            // The sender's display name is looked up in the contacts instead of being passed in.
            Page("WEBFileMsg", JsonConvert.SerializeObject(new
            {
                filename = fileName,
                filesize = size,
                conversationId,
                senderId,
                UserName = ContactDAL.GetNameById(TxlConstants.ContactId, senderId.ToString()),
                sourceid,
                OccureTime = time.ToString(TimeFormat),
                filePath = folder,
                msgid = msgId
            }));
        }

        public void ThreadpFileName(string json)
        {
            Page("WEBFileName", json);
        }

        public void ThreadpLineStatus(string sendId)
        {
            Page("lineStatus", sendId);
        }

        public void ThreadpUpdateGroSuccess(string groupName, string conversationId, string senderId, string memberIds, string managerId)
        {
            Page("updateGroSuccess", groupName, conversationId, senderId, memberIds, managerId);
        }

        public void ThreadpSendRadiateSuccess(string conversationId, string text, string time, string a, string b, string c, string d)
        {
            Page("sendRadiateSuccess", conversationId, text, time, a, b, c, d);
            // Broadcasts also alert, using the notice-sound setting.
            Notify(conversationId, true);
        }

        public void WEBRadiateSuccess(string result)
        {
            Page("WEBRadiateSuccess", result);
        }

        public void sendIsTopSucc(string js)
        {
            Page("sendIsTopSucc", js);
        }

        public void CallbackOpenDis(string js)
        {
            Page("callbackOpenDis", js);
        }

        public void CallbackOpenDisTB(string json)
        {
            Page("callbackOpenDisTB", json);
        }

        public void callbackTop(string json)
        {
            Page("callbackTop", json);
        }

        public void callbackRecall(string json)
        {
            Page("callbackRecall", json);
        }

        public void callbackGoupOnTem(string groupId, string managerId, string tempGroupId)
        {
            Page("callbackGoupOnTem", groupId, managerId, tempGroupId);
        }

        public void GroupCreateRsp(int result, string groupId, string groupName, string managerId)
        {
            Page("groupCreateRsp", result.ToString(), groupId, groupName, managerId);
        }

        public void ChangeStaticGroupMsg(string groupId, string groupName, string managerId)
        {
            Page("changeStaticGroupMsg", groupId, groupName, managerId);
        }

        public void TempGroupChange(string targetNames, string conversationId, string type, string conversationId2, string targetIds,
            string managerId, string groupName, string removedIds, string nameType, string text)
        {
            // Text can be null and is sent as "", so the page's argument count and types stay the
            // same.
            Page("tempGroupChange", targetNames, conversationId, type, conversationId2, targetIds, managerId, groupName, removedIds, nameType, text ?? "");
        }

        public void TempGroupChangeRsp(string targetNames, string conversationId, string type, string conversationId2, string targetIds,
            string managerId, string groupName, string nameType, string text)
        {
            // Same as TempGroupChange but without removedIds, with the same empty-string fallback
            // for text.
            Page("tempGroupChangeRsp", targetNames, conversationId, type, conversationId2, targetIds, managerId, groupName, nameType, text ?? "");
        }

        #endregion

        /// <summary>托盘图标：notifyIcon1 + 有新消息时闪烁（点击托盘图标停止）</summary>
        public class TwinkleNotifyIcon : Component
        {
            public NotifyIcon notifyIcon1;
            private readonly System.Windows.Forms.Timer timer;

            public TwinkleNotifyIcon(IContainer container)
            {
                // Added to the container so it is disposed together with the form.
                container.Add(this);
                notifyIcon1 = new NotifyIcon(container);
                timer = new System.Windows.Forms.Timer(container) { Interval = 400 };
                // Every 400 ms the icon's visibility is flipped, which makes it blink.
                timer.Tick += (s, e) => notifyIcon1.Visible = !notifyIcon1.Visible;
            }

            public event MouseEventHandler MouseClick
            {
                // Forwards subscribers straight to the inner NotifyIcon, so MainForm can wire its
                // click handler here.
                add { notifyIcon1.MouseClick += value; }
                remove { notifyIcon1.MouseClick -= value; }
            }

            public void StartTwinkle()
            {
                // Calling it again while the timer is already running changes nothing.
                timer.Start();
            }

            public void StopTwinkle()
            {
                timer.Stop();
                // The timer may stop on a hidden tick, so the icon is made visible again here.
                notifyIcon1.Visible = true;
            }
        }
    }
}
