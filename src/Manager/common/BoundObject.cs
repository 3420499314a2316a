/*
 * Connects a web page hosted in a CefSharp browser to the desktop chat client. The page script
 * calls these public methods. Most of them either read the local database through the DAL classes
 * and return JSON or JavaScript object literals, or hand the request to the main form's message,
 * file-send and file-receive managers. Results also go back to the page through ExecuteScriptAsync
 * calls such as DeleteSuccessBank, callbachHis and propBoxShow. Work that touches WinForms
 * controls is moved onto formM with BeginInvoke or Invoke, and slow or blocking work runs on new
 * threads, some of them STA. Several methods pass data to each other through instance fields (the
 * delete fields, objFileName and objMsgId, filename and path, listConvert, R1/G1/B1), so those
 * methods must be called in a set order.
 */
namespace VELLENO.Manager.common
{
    using CefSharp;
    using CefSharp.WinForms;
    using DevCapture;
    using VELLENO.DAL;
    using VELLENO.Forms;
    using VELLENO.Helper;
    using VELLENO.Manager;
    using VELLENO.Manager.FileTransfer;
    using VELLENO.Manager.msgmanager;
    using VELLENO.Model;
    using ESBasic;
    using IPILib.Controls;
    using IPIProtocol;
    using IPIProtocol.txl;
    using IPIUtility;
    using Microsoft.CSharp.RuntimeBinder;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    using ThoughtWorks.QRCode.Codec;
    using WavConvertAmr;

    /// <summary>
    /// Whoever creates an instance sets the window references (formM, Sfrom, entForm, choseForm,
    /// lgForm, webBrower). Methods dereference these without null checks, so each method only works
    /// in an instance whose matching field has been set.
    /// </summary>
    public class BoundObject
    {
        /// <summary>
        /// Enterprise chooser window that getDeptId closes once the chosen enterprise's details are
        /// stored in TxlConstants.
        /// </summary>
        public ChoseEntForm choseForm;
        public delegate string MethodCaller(string conversationId, string members, string msgid, MainForm formM);
        /// <summary>
        /// Unsent draft text keyed by conversation id. saveText, getText, deleteText and listText
        /// maintain it, and it lives only in memory for as long as this object does.
        /// </summary>
        public Dictionary<string, string> dicText = new Dictionary<string, string>();
        /// <summary>
        /// One CommonManager shared by every picView call, so its Turl, Ttype and form fields
        /// always hold the latest request. Most other methods that start CommonManager work create
        /// a fresh instance per call instead.
        /// </summary>
        private CommonManager com = new CommonManager();
        /// <summary>
        /// Enterprise lookup result that getEntMsg serializes to the page as JSON.
        /// </summary>
        public GetDeptIdRsp rsp;
        /// <summary>
        /// This object's own browser reference. getEntMsg and the failure path of exportHisFunc use
        /// it; nearly every other callback goes through formM.webBrower.
        /// </summary>
        public ChromiumWebBrowser webBrower;
        /// <summary>
        /// Main form that owns the managers, the page browser and the UI controls. Almost every
        /// method uses it without a null check.
        /// </summary>
        public MainForm formM;
        public List<EntMsgModel> entList = new List<EntMsgModel>();
        /// <summary>
        /// Conversation summaries cached by getConversationIdByPY and then read by getGroupMsg.
        /// getGroupMsg therefore needs a previous getConversationIdByPY call, or it fails on null
        /// and returns an empty string.
        /// </summary>
        public List<ChatModelRe> listConvert;
        /// <summary>
        /// Hand-off values that senderCancelFile stores for thSenderFile. The worker thread reads
        /// them from here, not from parameters.
        /// </summary>
        public string Members;
        public string Sourceid;
        /// <summary>
        /// Inputs for ThreadDeleteFile. deleteFile writes all four inside deleteLock immediately
        /// before calling it.
        /// </summary>
        public string deletePath;
        public string deleteMsgId;
        public string deleteSourceid;
        public string deleteConid;
        /// <summary>
        /// Serializes the delete workers so that each deletion's four field values stay intact
        /// until ThreadDeleteFile finishes with them.
        /// </summary>
        private readonly object deleteLock = new object();
        /// <summary>
        /// Last opened video window. openVideoSys closes and replaces it when formM.VideoStatus is
        /// not 0.
        /// </summary>
        private Video video;
        public int LoginNum;
        public int LoginNum1;
        public string WEBisTop;
        /// <summary>
        /// Web view window that webPlaceSys reopens with the same close-then-create pattern as the
        /// video window.
        /// </summary>
        public WebView frmP;
        public string WEBdeptmsg;
        /// <summary>
        /// Latest flash setting, written by openOrCloseFlash and by searchFalshStatus after a
        /// successful read.
        /// </summary>
        public string JLflashstatus;
        /// <summary>
        /// File name and message id of a pending resend. tempSendAgain stores them, and
        /// dragDropAgain reads them after the page answers the ConMsg callback.
        /// </summary>
        public string objFileName;
        public string objMsgId;
        /// <summary>
        /// Name and source path that savePictureView stores for TsavePic, which runs on its own
        /// dialog thread.
        /// </summary>
        public string filename;
        public string path;
        public string picurl;
        /// <summary>
        /// Settings window. webparameter, setFormType, getToken, getFilePath, saveFilePath,
        /// setAutoStart, removeAutoStart and returnFrm all dereference it.
        /// </summary>
        public SysSetFrm Sfrom;
        /// <summary>
        /// Enterprise form that cancelForm and backLogin hide by setting its opacity to zero
        /// instead of closing it.
        /// </summary>
        public EntForm entForm;
        /// <summary>
        /// Login chooser passed in through setEntForm. getEntMsg flags it with showSta = 1 when it
        /// is present.
        /// </summary>
        public ChoseEntForm lgForm;
        /// <summary>
        /// Full path of the wave file being recorded. openAudio sets it and stopAudio saves the
        /// recording to it.
        /// </summary>
        private string wavfile;
        /// <summary>
        /// Reminder time that delayWarn compares with the stored start and end times, and that
        /// changePunchOP sends to the punch page.
        /// </summary>
        public string TXtime;
        // 已确定的皮肤颜色：皮肤窗口和主窗口各有一个 BoundObject，共用这一份
        public static string R;
        public static string G;
        public static string B;
        /// <summary>
        /// Colour being previewed by peeling. surePeeling is the only method that copies it into
        /// the shared static R, G and B.
        /// </summary>
        public string R1;
        public string G1;
        public string B1;

        /// <summary>
        /// Windows MCI string command interface. openAudio and stopAudio send it recording commands
        /// for a device opened under the alias movie.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        public static extern int mciSendString(string lpstrCommand, string lpstrReturnString, int uReturnLength, int hwndCallback);

        /// <summary>
        /// Stores the chosen enterprise in the global TxlConstants and closes the chooser. An empty
        /// shortName falls back to the full enterprise name. Every failure is swallowed. Because
        /// entId is converted first, a non-numeric id leaves all values unchanged and the chooser
        /// stays open.
        /// </summary>
        public void getDeptId(string entName, string entId, string username, string shortName)
        {
            try
            {
                TxlConstants.EntId = Convert.ToInt64(entId);
                if (shortName == "")
                {
                    TxlConstants.EntShortName = entName;
                }
                else
                {
                    TxlConstants.EntShortName = shortName;
                }

                TxlConstants.UserName = username;
                TxlConstants.EntName = entName;
                choseForm.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the page overlay and unlocks the main window, then hides the enterprise form by
        /// making it fully transparent. The form stays alive so it can be shown again.
        /// </summary>
        public void cancelForm()
        {
            hideShadeDiv();
            entForm.Opacity = 0;
        }

        public void getEntMsg()
        {
            try
            {
                // lgForm is optional here because only setEntForm assigns it.
                if (lgForm != null)
                {
                    lgForm.showSta = 1;
                }
                // Pushes the enterprise lookup result to the page's entIdCallBack as JSON. If rsp
                // is unset it serializes as null. Script errors are logged rather than thrown.
                webBrower.ExecuteScriptAsync("entIdCallBack", new object[] { JsonConvert.SerializeObject(rsp) });
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("getEntMsg:", ex);
            }
        }

        /// <summary>
        /// Locks ("1") or unlocks ("0") the main window's panel colour, menus, buttons and tray
        /// icon while a page overlay is shown; any other value changes nothing. Calls must
        /// alternate. Each "1" detaches the tray MouseClick handler and each "0" attaches it again,
        /// and removing an absent handler is a no-op while adding one twice makes it fire twice.
        /// </summary>
        public void changeStyle(string type)
        {
            if (type == "1")
            {
                formM.panel5.BackColor =Color.FromArgb(160, 162, 165);
                formM.设置ToolStripMenuItem.Enabled = false;
                formM.帮助ToolStripMenuItem.Enabled = false;
                formM.切换企业ToolStripMenuItem.Enabled = false;
                formM.皮肤ToolStripMenuItem.Enabled = false;
                formM.btnClose.Enabled = false;
                formM.btnMinimized.Enabled = false;
                formM.button4.Enabled = false;
                formM.pictureBox9.Visible = false;
                formM.pictureBox8.Visible = false;
                formM.pictureBox7.Visible = false;
                formM.btnNearby.Enabled = false;
                formM.pbMyPhoto.Enabled = false;
                formM.btnOrgPerson.Enabled = false;
                formM.button1.Enabled = false;
                formM.pbTodo.Enabled = false;
                formM.pbMail.Enabled = false;
                formM.pbCloud.Enabled = false;
                formM.pnlSycle.Enabled = false;
                formM.pbSet.Enabled = false;
                formM.显示主窗体ToolStripMenuItem.Enabled = false;
                formM.退出ToolStripMenuItem.Enabled = false;
                formM.twinkleNotifyIcon1.MouseClick -= new MouseEventHandler(formM.twinkleNotifyIcon1_MouseClick);
            }
            if (type == "0")
            {
                formM.panel5.BackColor = Color.FromArgb(255, 255, 255);
                formM.设置ToolStripMenuItem.Enabled = true;
                formM.帮助ToolStripMenuItem.Enabled = true;
                formM.切换企业ToolStripMenuItem.Enabled = true;
                formM.皮肤ToolStripMenuItem.Enabled = true;
                formM.btnClose.Enabled = true;
                formM.btnMinimized.Enabled = true;
                formM.button4.Enabled = true;
                // pictureBox9 and pictureBox8 reappear only when formType is 1, which is the value
                // keepMsg sets. Otherwise they stay hidden after an unlock even though the lock
                // hid them.
                if (formM.formType == 1)
                {
                    formM.pictureBox9.Visible = true;
                    formM.pictureBox8.Visible = true;
                }
                formM.pictureBox7.Visible = true;
                formM.btnNearby.Enabled = true;
                formM.pbMyPhoto.Enabled = true;
                formM.btnOrgPerson.Enabled = true;
                formM.button1.Enabled = true;
                formM.pbTodo.Enabled = true;
                formM.pbMail.Enabled = true;
                formM.pbCloud.Enabled = true;
                formM.pnlSycle.Enabled = true;
                formM.pbSet.Enabled = true;
                formM.退出ToolStripMenuItem.Enabled = true;
                formM.显示主窗体ToolStripMenuItem.Enabled = true;
                formM.twinkleNotifyIcon1.MouseClick += new MouseEventHandler(formM.twinkleNotifyIcon1_MouseClick);
            }
        }

        /// <summary>
        /// Shows the page overlay before locking the window. hideShadeDiv undoes the two steps in
        /// reverse order.
        /// </summary>
        public void showShadeDiv()
        {
            formM.webBrower.ExecuteScriptAsync("showShadeDiv", new object[] { "" });
            this.changeStyle("1");
        }

        public void hideShadeDiv()
        {
            this.changeStyle("0");
            formM.webBrower.ExecuteScriptAsync("hideShadeDiv", new object[] { "" });
        }

        /// <summary>
        /// Passes the lookup straight to the DAL, scoped to the signed-in user through
        /// TxlConstants.ContactId like nearly every DAL call in this class.
        /// </summary>
        public string aroundMsg(string conversationid, string msgid)
        {
            return MsgRecordsDAL.SearchAroundMsg(conversationid, msgid, TxlConstants.ContactId);
        }

        /// <summary>
        /// Returns the stored top flag for the conversation, or "0" when the lookup throws.
        /// </summary>
        public string getIsTop(string ConversationId)
        {
            string isTop = "0";
            try
            {
                isTop = MsgChatDAL.GetIsTopByConversationId(TxlConstants.ContactId, ConversationId);
                return isTop;
            }
            catch
            {
                return isTop;
            }
        }

        /// <summary>
        /// Finds one-to-one contacts matching a pinyin search and decorates each with its latest
        /// message. The result is a JSON array sorted by last message time, newest first, then by
        /// Sort ascending. It returns an empty string when nothing matches or anything throws. As a
        /// side effect it refreshes listConvert, which getGroupMsg relies on.
        /// </summary>
        public string getConversationIdByPY(string py)
        {
            string m_return = "";
            try
            {
                List<ConModel> conList = new List<ConModel>();
                conList = ChatContactsDAL.SearchConversationId(py, TxlConstants.ContactId);
                // Caches every conversation summary in the field, so getGroupMsg can match group
                // conversations later without querying again.
                listConvert = MsgChatDAL.GetAllConversations(formM.CurrentUser.ContactId);
                if (listConvert.Count > 0)
                {
                    foreach (ConModel con in conList)
                    {
                        foreach (ChatModelRe m in listConvert)
                        {
                            // Two-person conversation ids put the smaller contact id first. With
                            // ContactId 20, ConID "7" gives "7_20" and ConID "30" gives "20_30".
                            // The assignment sits inside the inner loop, so it is recomputed for
                            // every summary, but the result is the same each time.
                            if (TxlConstants.ContactId > Convert.ToInt32(con.ConID))
                            {
                                con.ConversationId = (((con.ConID + "_") + TxlConstants.ContactId));
                            }
                            else
                            {
                                con.ConversationId = ((TxlConstants.ContactId + "_") + con.ConID);
                            }
                            // A contact whose photo is marked as downloaded ("1") but flagged as
                            // existing gets IsExistsPhoto reset to false. Both branches apply the
                            // same rule.
                            if (con.PhotoIsDown == "1")
                            {
                                if (con.IsExistsPhoto == true)
                                {
                                    con.IsExistsPhoto = false;
                                }
                            }
                            // Only summaries not marked deleted (IsDeleteCon 0) copy their last
                            // content, type, speaker and time onto the contact. The time is
                            // written in the "u" pattern yyyy-MM-dd HH:mm:ssZ, so comparing it as
                            // a string orders it by time.
                            if ((m.ConversationId == con.ConversationId) && (m.IsDeleteCon == 0))
                            {
                                con.Content = m.Content;
                                con.OccureTime = String.Format("{0:u}", m.OccureTime);
                                con.Type = m.Type;
                                con.SpeakerId = m.SpeakerId;
                            }
                        }
                    }
                }
                else
                {
                    // With no cached conversations, contacts still get their derived ids and photo
                    // flags, but no message details, so their OccureTime stays as loaded.
                    foreach (ConModel con in conList)
                    {
                        if (TxlConstants.ContactId > Convert.ToInt32(con.ConID))
                        {
                            con.ConversationId = (((con.ConID + "_") + TxlConstants.ContactId));
                        }
                        else
                        {
                            con.ConversationId = ((TxlConstants.ContactId + "_") + con.ConID);
                        }
                        if (con.PhotoIsDown == "1")
                        {
                            if (con.IsExistsPhoto == true)
                            {
                                con.IsExistsPhoto = false;
                            }
                        }
                    }
                }
                if (conList.Count > 0)
                {
                    // Descending order on the formatted time string puts recent chats first.
                    // Contacts without a matched time sort after all timed ones because null and
                    // empty strings compare lowest.
                    conList = conList.OrderByDescending(s => s.OccureTime).ThenBy(s => s.Sort).ToList();
                    m_return = JsonConvert.SerializeObject(conList);
                }
                return m_return;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds group and temporary conversations matching a pinyin search and returns them as a
        /// JSON array, newest first. Each entry carries its members and latest message. It returns
        /// an empty string on no matches or any failure, including when listConvert has not been
        /// filled by getConversationIdByPY.
        /// </summary>
        public string getGroupMsg(string m)
        {
            string mHistory = "";
            try
            {
                // The DAL returns the matching conversation ids as one string, which both member
                // lookups below take as their filter.
                string conversation = MsgChatDAL.GetConversationsByPY(TxlConstants.ContactId, m);
                List<ConModel> groList = ChatContactsDAL.SearchGroTemConversationId(conversation, TxlConstants.ContactId);
                List<ConModel> peoList = ChatContactsDAL.SearchGroTemPeoID(conversation, TxlConstants.ContactId);
                Dictionary<string, string> dicPeo = new Dictionary<string, string>();
                // Joins member ids per conversation with commas. Rows (c1, 5) and (c1, 9) give
                // dicPeo["c1"] = "5,9". Each group's ContactId field is then set to its joined
                // list.
                foreach (ConModel m1 in peoList)
                {
                    if (dicPeo.ContainsKey(m1.ConversationId))
                    {
                        dicPeo[m1.ConversationId] = dicPeo[m1.ConversationId] + "," + m1.ConID;
                    }
                    else
                    {
                        dicPeo.Add(m1.ConversationId, m1.ConID.ToString());
                    }
                }
                foreach (ConModel m2 in groList)
                {
                    if (dicPeo.ContainsKey(m2.ConversationId))
                    {
                        m2.ContactId = dicPeo[m2.ConversationId];
                    }
                }
                // Copies latest message details from the cached summaries, skipping those marked
                // deleted. This is the same rule getConversationIdByPY applies to one-to-one
                // chats.
                foreach (ConModel con in groList)
                {
                    foreach (ChatModelRe chat in listConvert)
                    {
                        if ((chat.ConversationId == con.ConversationId) && (chat.IsDeleteCon == 0))
                        {
                            con.Content = chat.Content;
                            con.OccureTime = String.Format("{0:u}", chat.OccureTime);
                            con.Type = chat.Type;
                            con.SpeakerId = chat.SpeakerId;
                        }
                    }
                }
                if (groList.Count > 0)
                {
                    groList = groList.OrderByDescending(s => s.OccureTime).ToList();
                    mHistory = JsonConvert.SerializeObject(groList);
                }
                return mHistory;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the comma-separated ids that appear both in the group search result for m and in
        /// the list of conversations not deleted. The order of the search result is kept. An empty
        /// search result, an empty not-deleted list, or any exception gives an empty string.
        /// </summary>
        public string searchTLGroup(string m)
        {
            try
            {
                string conversation = MsgChatDAL.GetConversationsGroup(TxlConstants.ContactId, m);
                if (conversation != "")
                {
                    string g = MsgChatDAL.GetNoDeleteConId(TxlConstants.ContactId);
                    string finalCon = "";
                    if (g != "")
                    {
                        string[] arry1 = conversation.Split(new char[] { ',' });
                        string[] arry2 = g.Split(new char[] { ',' });
                        // Nested comparison of the two comma lists. Searching "a,b,c" against
                        // "c,a" yields "a,c,". A repeated id in either list is emitted once per
                        // match.
                        foreach (string a1 in arry1)
                        {
                            foreach (string a2 in arry2)
                            {
                                if (a1 == a2)
                                {
                                    finalCon = finalCon + a1 + ",";
                                }
                            }
                        }
                        // Strips the trailing comma. When nothing matched, finalCon is empty, the
                        // call throws, and the catch returns an empty string.
                        finalCon = finalCon.Substring(0, finalCon.Length - 1);
                    }
                    return finalCon;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        public string searchRecord(string m)
        {
            try
            {
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Records which transfer to cancel and for whom, then cancels it on a background thread so
        /// the page call returns at once.
        /// </summary>
        public void senderCancelFile(string sourceid, string members)
        {
            try
            {
                this.Sourceid = sourceid;
                this.Members = members;
                Thread thread = new Thread(thSenderFile);
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("senderCancelFile:" + ex.ToString());
            }
        }

        /// <summary>
        /// Stops the outgoing transfer first and then tells the members with status "3" through the
        /// receiver manager. The file message comes from formM.dicFileMsg. If that entry or any
        /// step is missing, the exception is swallowed, and any stop that already ran is not
        /// undone.
        /// </summary>
        public void thSenderFile()
        {
            try
            {
                this.formM.fsManager.stopsendfile(Convert.ToInt64(Sourceid), this);
                // The cancelling user's own contact id is sent as the sender argument.
                this.formM.frManager.RefuseOrAgreeFile(this.Members, this.Sourceid, "3", TxlConstants.ContactId.ToString(), this.formM.dicFileMsg[Sourceid]);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Saves the accept or refuse choice on formM.FileType, then runs the handling on the UI
        /// thread. The catch only covers scheduling that work. Exceptions inside ComReOrAgFile
        /// happen later on the UI thread and are not logged here.
        /// </summary>
        public void refuseOrAgreeFile(string members, string sourceid, string type, string sendid, string filename)
        {
            try
            {
                this.formM.FileType = type;

                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.ComReOrAgFile(members, sourceid, type, sendid, filename,this.formM);
                }));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("文件接收：", ex);
            }
        }

        /// <summary>
        /// Hands "save as" for a received file to the UI thread. The file-missing message in the
        /// catch only appears if scheduling itself fails, not when the file is actually missing.
        /// </summary>
        public void saveFileOther(string oldPath)
        {
            try
            {
                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.ComSaveFileOther(oldPath, this.formM);
                }));
            }
            catch (Exception ex)
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "文件不存在!" });
                LogHelper.ErrorLog("saveFileOther:", ex);
            }
        }

        /// <summary>
        /// Deletes each comma-separated path that exists and skips the rest. Nothing is caught, so
        /// a locked or protected file throws back to the page call and stops the remaining
        /// deletions.
        /// </summary>
        public void deleteMyPc(string path)
        {
            string[] f = path.Split(new char[] { ',' });
            foreach (string p in f)
            {
                if (File.Exists(p))
                {
                    File.Delete(p);
                }
            }
        }

        /// <summary>
        /// Converts the comma-separated member list to contact ids and asks the message manager to
        /// recall msgId in conId. An empty or non-numeric entry throws FormatException back to the
        /// caller. For example, "" splits to one empty entry and fails before anything is sent.
        /// </summary>
        public void recallMsg(string conId, string msgId, string members)
        {
            string[] memberIds = members.Split(new char[] { ',' });
            long[] contactIds = new long[memberIds.Length];
            for (int i = 0; i < memberIds.Length; i++)
            {
                contactIds[i] = Convert.ToInt64(memberIds[i]);
            }
            this.formM.msgManager.recallSend(conId, msgId, contactIds);
        }

        /// <summary>
        /// The new thread returns immediately. This try only covers creating and starting it, so
        /// exceptions inside ThreadDeleteFile end that worker thread without being logged.
        /// </summary>
        public void deleteFile(string path, string msgid, string sourceid, string ConversationId)
        {
            try
            {
                // 接连两次删除时，各自的参数在锁内写入字段并删完，不被下一次覆盖
                Thread thread = new Thread(() =>
                {
                    lock (this.deleteLock)
                    {
                        this.deletePath = path;
                        this.deleteMsgId = msgid;
                        this.deleteSourceid = sourceid;
                        this.deleteConid = ConversationId;
                        this.ThreadDeleteFile();
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("deleteFile:", ex);
            }
        }

        /// <summary>
        /// Deletes the local file and the matching records, then refreshes the conversation's
        /// summary row and tells the page through DeleteSuccessBank. An empty deleteMsgId means
        /// delete by transfer source id and report type '1'. Otherwise deleteMsgId is a comma list
        /// of message ids and the report has type '0'.
        /// </summary>
        public void ThreadDeleteFile()
        {
            // A null path fails File.Exists as well, so only an existing file is removed.
            if (((this.deletePath != "") && File.Exists(this.deletePath)))
            {
                File.Delete(this.deletePath);
            }
            if (string.IsNullOrEmpty(this.deleteMsgId))
            {
                MsgRecordsDAL.DeleteRecordbySourceid(TxlConstants.ContactId, this.deleteSourceid);
                // After removing the record, the first entry the DAL returns becomes the
                // conversation's new last message. If none remain, the summary row is deleted and
                // the page receives empty text and time.
                List<MsgRecord> tListr = MsgRecordsDAL.GetBeforeMsgByConId(this.deleteConid, TxlConstants.ContactId);
                string tSpeakerId = "";
                string tText = "";
                string tType = "";
                string tOccureTime = "";
                if (tListr.Count > 0)
                {
                    tSpeakerId = tListr[0].SpeakerId;
                    tText = tListr[0].Text;
                    tType = tListr[0].Type;
                    tOccureTime = String.Format("{0:u}", tListr[0].OccureTime);
                    MsgChatDAL.UpdateChatReBeforeMsg(this.deleteConid, TxlConstants.ContactId, tSpeakerId, tText, tType, tListr[0].OccureTime);
                }
                else
                {
                    MsgChatDAL.DeleteMsgChatReByConversationId(this.deleteConid, TxlConstants.ContactId);
                }
                // The payload uses single quotes and bare keys, so it is a JavaScript object
                // literal for the page rather than strict JSON. The text is inserted without
                // escaping here, unlike the message-id branch below.
                string message = "{type:'1',id:'" + deleteSourceid + "',speakerid:'" + tSpeakerId + "',text:'" + tText + "',types:'" + tType + "',OccureTime:'" + tOccureTime + "'," + "ConversationId:'" + deleteConid + "'}";
                this.formM.webBrower.ExecuteScriptAsync("DeleteSuccessBank", new object[] { message });
            }
            else
            {
                // Several ids can be deleted at once. For example, "m1,m2" removes both records in
                // one DAL call.
                string[] msgIds = this.deleteMsgId.Split(new char[] { ',' });
                MsgRecordsDAL.DeleteRecordbymsgid(TxlConstants.ContactId, msgIds);
                List<MsgRecord> tListt = MsgRecordsDAL.GetBeforeMsgByConId(this.deleteConid, TxlConstants.ContactId);
                string tSpeakerIdt = "";
                string tTextt = "";
                string tTypet = "";
                string tOccureTimet = "";
                if (tListt.Count > 0)
                {
                    tSpeakerIdt = tListt[0].SpeakerId;
                    tTextt = tListt[0].Text;
                    tTypet = tListt[0].Type;
                    tOccureTimet = String.Format("{0:u}", tListt[0].OccureTime);
                    MsgChatDAL.UpdateChatReBeforeMsg(this.deleteConid, TxlConstants.ContactId, tSpeakerIdt, tTextt, tTypet, tListt[0].OccureTime);
                }
                else
                {
                    MsgChatDAL.DeleteMsgChatReByConversationId(this.deleteConid, TxlConstants.ContactId);
                }
                // The remaining text passes through formM.stringToJson before being embedded, and
                // the id sent back is the whole comma list.
                string message = "{type:'0',id:'" + deleteMsgId + "',speakerid:'" + tSpeakerIdt + "',text:'" + formM.stringToJson(tTextt) + "',types:'" + tTypet + "',OccureTime:'" + tOccureTimet + "'," + "ConversationId:'" + deleteConid + "'}";
                this.formM.webBrower.ExecuteScriptAsync("DeleteSuccessBank", new object[] { message });
            }
        }

        /// <summary>
        /// Runs the copy on the UI thread. The error message only covers a failure to schedule it.
        /// </summary>
        public void copyFile(string path)
        {
            try
            {
                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.ComCopyFile(path);
                }));
            }
            catch
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "文件不存在!" });
            }
        }

        /// <summary>
        /// Pastes through ComPastFile on the UI thread, logging and showing an error only if
        /// scheduling fails.
        /// </summary>
        public void pastFile()
        {
            try
            {
                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.ComPastFile(this.formM);
                }));
            }
            catch (Exception ex)
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "文件不存在!" });
                LogHelper.ErrorLog("pastFile:", ex);
            }
        }

        /// <summary>
        /// Same flow as refuseOrAgreeFile, for temporary transfers, with the conversation id passed
        /// through to TempComReOrAgFile.
        /// </summary>
        public void tempRefuseOrAgreeFile(string members, string sourceid, string type, string sendid, string filename, string conversationid)
        {
            try
            {
                this.formM.FileType = type;

                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.TempComReOrAgFile(members, sourceid, type, sendid, filename, this.formM, conversationid);
                }));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("文件接收：", ex);
            }
        }

        /// <summary>
        /// Moves window creation onto the UI thread because the page call may arrive on another
        /// thread.
        /// </summary>
        public void openVideo(string path)
        {
            formM.BeginInvoke(new System.Action(() => { openVideoSys(path); }));
        }

        public void openVideoSys(string path)
        {
            // VideoStatus 0 opens a new player. Any other value closes the previous player through
            // the video field before opening a new one, so it assumes video was set by an earlier
            // call.
            if (formM.VideoStatus == 0)
            {
                video = new Video();
                video.Mform = formM;
                video.Path = path;
                video.Show();
            }
            else
            {
                video.closeForm();
                video = new Video();
                video.Mform = formM;
                video.Path = path;
                video.Show();
            }
        }

        /// <summary>
        /// Plays a voice file on a new STA thread through a fresh Audio bound to formM. The
        /// duration in seconds is stored on formM.audioTime first, and a non-numeric time throws
        /// before playback starts.
        /// </summary>
        public void webPlayAudio(string FilePath, string time)
        {
            Audio audio = new Audio(this.formM);
            formM.audioTime = Convert.ToInt32(time);
            Thread thread = new Thread(new ParameterizedThreadStart(audio.PlaySong));
            // The thread is not marked background, so playback keeps the process alive until
            // PlaySong returns.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(FilePath);
        }

        /// <summary>
        /// Runs stopSong on a new STA thread using a new Audio instance bound to formM. Only state
        /// reachable through formM connects it to the playback started by webPlayAudio.
        /// </summary>
        public void webStopAudio(string FilePath)
        {
            Audio audio = new Audio(formM);
            Thread thread = new Thread(audio.stopSong);
            thread.SetApartmentState(ApartmentState.STA);

            thread.Start();
        }

        /// <summary>
        /// Opens the single-sign-on page in the browser with a fresh URL token, the source marker
        /// and the URL-encoded model. Failures such as having no default browser are ignored
        /// silently.
        /// </summary>
        public void sendEmail(string model)
        {
            try
            {
                SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + formM.ctm.getUrlToken() + "&source=oapc&model=" + SystemUtil.encodeUrl(model));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the same sign-on URL as sendEmail and opens it, ignoring failures.
        /// </summary>
        public void sendEmails(string model)
        {
            try
            {
                SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + formM.ctm.getUrlToken() + "&source=oapc&model=" + SystemUtil.encodeUrl(model));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the same sign-on URL from a fresh formM.ctm token for the given model and ignores
        /// any failure.
        /// </summary>
        public void taskMeth(string model)
        {
            try
            {
                SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + formM.ctm.getUrlToken() + "&source=oapc&model=" + SystemUtil.encodeUrl(model));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the conversation's records first and then updates the summary content, in that
        /// order. Any failure is swallowed, so the page gets no signal when either step fails.
        /// </summary>
        public void deleteRecords(string ConversationId)
        {
            try
            {
                MsgChatDAL.DeleteRecordByConversationId(ConversationId, TxlConstants.ContactId);
                MsgChatDAL.UpdateChatReContent(ConversationId, TxlConstants.ContactId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the top flag under the id as given, then sends it to the server under a mapped id.
        /// The fixed negative ids -3 to -14 map to the positive values listed below, and every
        /// other id is sent unchanged.
        /// </summary>
        public void setTop(string ConversationId, string type)
        {
            try
            {
                MsgChatDAL.UpdateChatReTop(ConversationId, TxlConstants.ContactId, type);
                // Mapping example: "-5" is stored locally as "-5" but sent as "4". "-3" is sent as
                // "1", and "-14" as "14".
                if (ConversationId == "-3")
                {
                    ConversationId = "1";
                }
                else if (ConversationId == "-4")
                {
                    ConversationId = "2";
                }
                else if (ConversationId == "-5")
                {
                    ConversationId = "4";
                }
                else if (ConversationId == "-6")
                {
                    ConversationId = "5";
                }
                else if (ConversationId == "-7")
                {
                    ConversationId = "7";
                }
                else if (ConversationId == "-8")
                {
                    ConversationId = "8";
                }
                else if (ConversationId == "-9")
                {
                    ConversationId = "9";
                }
                else if (ConversationId == "-10")
                {
                    ConversationId = "10";
                }
                else if (ConversationId == "-11")
                {
                    ConversationId = "11";
                }
                else if (ConversationId == "-14")
                {
                    ConversationId = "14";
                }
                this.formM.msgManager.sendIsTop(ConversationId, type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the do-not-disturb setting, echoes it to the page's callbackOpenDis, and reports
        /// it to the server with sendIsTop. Nothing is caught, so a DAL failure stops before the
        /// page is told.
        /// </summary>
        public void openOrCloseDisturb(string type, string ConversationId)
        {
            LoginDAL.UpdateAPPBaseDisturb(TxlConstants.ContactId, type, ConversationId);
            string json = "{type:'" + type + "',ConversationId:'" + ConversationId + "'}";
            this.formM.webBrower.ExecuteScriptAsync("callbackOpenDis", new object[] { json });
            // Turning disturb on ("1") is reported as sendIsTop type "2"; any other value is
            // reported as type "3".
            if (type == "1")
            {
                this.formM.msgManager.sendIsTop(ConversationId, "2");

            }
            else
            {
                this.formM.msgManager.sendIsTop(ConversationId, "3");
            }
        }

        /// <summary>
        /// Saves the send-mode choice that sendFS reads back later, ignoring failures.
        /// </summary>
        public void changeSend(string type)
        {
            try
            {
                LoginDAL.UpdateAPPBaseChangeSend(TxlConstants.ContactId, type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resends a failed file transfer. The file path is looked up by its numeric source id, and
        /// ComsendAgain receives the found records. With no records the page shows a file-not-found
        /// message, and any exception shows a resend-failed message.
        /// </summary>
        public void sendAgain(string sourceid, string conversationId, string members)
        {
            try
            {
                List<MsgRecord> failePath = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(sourceid), TxlConstants.ContactId);
                if (failePath.Count > 0)
                {
                    this.formM.commonM.ComsendAgain(sourceid, conversationId, members, failePath, this.formM);
                }
                else
                {
                    this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "找不到指定文件！" });
                }
            }
            catch
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "重新发送失败,请重新选择文件！" });
            }
        }

        /// <summary>
        /// Broadcasts content. Type "0" goes straight to sendRadiateS1 with no recipient lookup.
        /// Any other type gathers every department id under Id, loads the contacts in them, and
        /// sends to that list, or warns the page when the department has no contacts.
        /// </summary>
        public void sendRadiate(string Id, string type, string content)
        {
            try
            {
                List<Contract> conList = new List<Contract>();
                if (type != "0")
                {
                    string depIds = DepartmentDAL.GetAllDepartmentsId(TxlConstants.ContactId, Id);
                    conList = ContactDAL.GetAllContractsByDepId1(depIds, TxlConstants.ContactId);
                    if (conList.Count > 0)
                    {
                        this.formM.msgManager.sendRadiateS(conList, type, content);
                    }
                    else
                    {
                        this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "此企业部门下没有开户人员！" });
                    }
                }
                else
                {
                    this.formM.msgManager.sendRadiateS1(type, content);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the current user's id, name, photo flag and levels as a single-quoted JavaScript
        /// object literal. Values are not escaped, and any failure returns an empty string.
        /// </summary>
        public string mymessage()
        {
            try
            {
                string peoMsg = "{Id:'" + formM.CurrentUser.ContactId.ToString() + "',Name:'" + formM.CurrentUser.Name + "',IsPhotoId:'" + formM.CurrentUser.IsExistsPhoto.ToString() + "',viewLev:'" + formM.CurrentUser.viewLev + "',openLev:'" + formM.CurrentUser.openLev + "',KHstatus:'" + formM.CurrentUser.KHstatus + "'}";
                return peoMsg;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Marks the message read on a background thread so the page call is not held up by the
        /// database write. Exceptions on that thread are not caught.
        /// </summary>
        public void changeIsRead(string msgid)
        {
            try
            {
                Thread thread = new Thread(new ParameterizedThreadStart(thChangeIsRead));
                thread.IsBackground = true;
                thread.Start(msgid);
            }
            catch
            {
            }
        }

        public void thChangeIsRead(object msgid)
        {
            MsgRecordsDAL.UpdateRecordIsRead(TxlConstants.ContactId, msgid.ToString());
        }

        /// <summary>
        /// Returns the main form's conversation list text unchanged.
        /// </summary>
        public string conversationList()
        {
            return this.formM.ConversationList1();
        }

        /// <summary>
        /// Returns the manager id stored for the group conversation, looked up for the signed-in
        /// user.
        /// </summary>
        public string webgetCreateId(string ConversationId)
        {
            string createdId = GroupDAL.GetManagerId(formM.CurrentUser.ContactId, ConversationId);
            return createdId;
        }

        public string webgetConversationPhoto()
        {
            return this.formM.commonM.ComWEBgetConversationPhoto(this.formM);
        }

        /// <summary>
        /// Sets the conversation's deleted flag in both the chat table and the summary table,
        /// swallowing failures.
        /// </summary>
        public void changeDeleteStatus(string ConversationId)
        {
            try
            {
                MsgChatDAL.UpdateIsDeleteCon(formM.CurrentUser.ContactId, ConversationId);
                MsgChatDAL.UpdateIsDeleteConRe(formM.CurrentUser.ContactId, ConversationId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Delegates removal to ComDeleteConList. On any exception it logs and returns the literal
        /// {result:'false'} for the page.
        /// </summary>
        public string deleteConList(string ConversationId)
        {
            try
            {
                return this.formM.commonM.ComDeleteConList(ConversationId, this.formM);
            }
            catch (Exception)
            {
                LogHelper.ErrorLog("删除会话列表失败");
                return "{result:'false'}";
            }
        }

        public string getNum(string ConversationId, string reachType, string m, string type)
        {
            return this.formM.commonM.ComGetNum(ConversationId, reachType, m, type);
        }

        /// <summary>
        /// Returns a page of history directly to the caller, using the final argument 0 of
        /// HistoryMessage1.
        /// </summary>
        public string historyMessage(string ConversationId, string rowNum, string reachType, string m, string members, string msgType)
        {
            return this.formM.HistoryMessage1(ConversationId, rowNum, reachType, m, members, msgType, 0);
        }

        /// <summary>
        /// Builds the same history with the final argument 1 and pushes it to the page's
        /// callbachHis instead of returning it.
        /// </summary>
        public void callbackMessage(string ConversationId, string rowNum, string reachType, string m, string members, string msgType)
        {
            string data = this.formM.HistoryMessage1(ConversationId, rowNum, reachType, m, members, msgType, 1);
            this.formM.webBrower.ExecuteScriptAsync("callbachHis", new object[] { data });
        }

        /// <summary>
        /// Shows the unread marker through BeginInvoke so it is safe from any calling thread.
        /// </summary>
        public void showMsgRed()
        {
            this.formM.BeginInvoke(new System.Action(() =>
            {
                this.formM.pictureBox6.Visible = true;
            }));
        }

        /// <summary>
        /// Unlike showMsgRed, this sets Visible on the calling thread without marshalling to the UI
        /// thread.
        /// </summary>
        public void hideMsgRed()
        {
            this.formM.pictureBox6.Visible = false;
        }

        /// <summary>
        /// Returns unread history rows for the conversation. rowNum must parse as an integer, and
        /// any failure gives an empty string.
        /// </summary>
        public string historyNoRead(string ConversationId, string rowNum, string m, string members)
        {
            try
            {
                string data = this.formM.commonM.getHisJsonNoRead(ConversationId, Convert.ToInt32(rowNum), m, members, this.formM);
                return data;
            }
            catch
            {
                return "";
            }
        }

        public void refuseFile(string sourceid)
        {
            this.formM.commonM.ComRefuseFile(sourceid, this.formM);
        }

        /// <summary>
        /// Opens the sign-on URL with a token from the message manager, not from ctm as sendEmail
        /// does. Any failure shows a message box asking the user to set a default browser.
        /// </summary>
        public void skipURLs(string url)
        {
            try
            {
                SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + formM.msgManager.getMsgToken() + "&source=oapc&model=" + SystemUtil.encodeUrl(url));
            }
            catch
            {
                MessageBox.Show("请设置默认浏览器！");
            }
        }

        /// <summary>
        /// Opens only absolute http or https URLs. Anything else, such as file paths or custom
        /// schemes, is ignored without a message.
        /// </summary>
        public void skiphelp(string url)
        {
            try
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    SystemUtil.OpenUrl(uri.AbsoluteUri);
                }
            }
            catch
            {
                MessageBox.Show("请设置默认浏览器！");
            }
        }

        public string isGroupOrPeo(string Id)
        {
            return this.formM.commonM.ComIsGroupOrPeo(Id);
        }

        /// <summary>
        /// Expands the department Id to the ids of all its departments first, then asks the main
        /// form for all people in them.
        /// </summary>
        public string getAllPeoMsg(string Id)
        {
            string depIds = DepartmentDAL.GetAllDepartmentsId(TxlConstants.ContactId, Id);
            return formM.GetDepAllPeo(depIds);
        }

        /// <summary>
        /// Uses the same department expansion as getAllPeoMsg but returns the people count from the
        /// main form.
        /// </summary>
        public string getAllCount(string Id)
        {
            string depIds = DepartmentDAL.GetAllDepartmentsId(TxlConstants.ContactId, Id);
            return formM.GetDepAllPeoCount(depIds);
        }

        /// <summary>
        /// Looks up a contact's name for the signed-in user, returning an empty string on failure.
        /// </summary>
        public string getPeoName(string Contactid)
        {
            try
            {
                string name = ContactDAL.GetNameById(TxlConstants.ContactId, Contactid);
                return name;
            }
            catch
            {
                return "";
            }
        }

        public string getDepGroup(string Id)
        {
            return this.formM.commonM.ComGetDepGroup(Id);
        }

        public string getNowGrop(string Id)
        {
            return this.formM.commonM.ComGetDepGroup1(Id);
        }

        public string getDetName()
        {
            return TxlConstants.EntShortName;
        }

        public string getDepPeo(string Id)
        {
            try
            {
                return this.formM.commonM.ComGetPeo(Id, this.formM);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sends the new group name with the current user as the one making the change and
        /// AllContact as the member list.
        /// </summary>
        public void updateGroupName(string conversion, string newName, string AllContact)
        {
            this.formM.msgManager.ChangeGroMsg(conversion, TxlConstants.ContactId.ToString(), AllContact, newName);
        }

        public void searchPeoPhoto(string ids)
        {
            try
            {
                this.formM.commonM.ComSearchPeoPhoto(ids, this.formM);
            }
            catch
            {
            }
        }

        public string depBegin()
        {
            return this.formM.commonM.ComGetDep();
        }

        /// <summary>
        /// A new CommonManager carries the URL, business type and form to ComskipURL on a
        /// background thread, so overlapping calls never overwrite each other's values.
        /// </summary>
        public void skipURL(string url, string busType)
        {
            CommonManager cm = new CommonManager();
            cm.skipUrl = url;
            cm.skipType = busType;
            cm.form = this.formM;
            Thread skipThread = new Thread(new ThreadStart(cm.ComskipURL));
            skipThread.IsBackground = true;
            skipThread.Start();
        }

        /// <summary>
        /// Same hand-off as skipURL but runs ComskipRaURL.
        /// </summary>
        public void skipRaURL(string url, string busType)
        {
            CommonManager cm = new CommonManager();
            cm.skipUrl = url;
            cm.skipType = busType;
            cm.form = this.formM;
            Thread skipThread = new Thread(new ThreadStart(cm.ComskipRaURL));
            skipThread.IsBackground = true;
            skipThread.Start();
        }

        /// <summary>
        /// Returns the contact's status text from CommonManager, or "0" when the lookup throws.
        /// </summary>
        public string webGetStatus(string ContactId)
        {
            try
            {
                return this.formM.commonM.ComWebGetStatus(ContactId);
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Moves window creation onto the UI thread, as openVideo does.
        /// </summary>
        public void webPlace(string url)
        {
            formM.BeginInvoke(new System.Action(() => { webPlaceSys(url); }));
        }

        public void webPlaceSys(string url)
        {
            // MapStatus 0 opens a new 720 by 600 web view. Any other value first closes the one
            // held in frmP, which therefore must have been opened by an earlier call.
            if (formM.MapStatus == 0)
            {
                frmP = new WebView(url, 10.ToString(), 720, 600, formM);
                frmP.Show();
            }
            else
            {
                frmP.closeWindow();
                frmP = new WebView(url, 10.ToString(), 720, 600, formM);
                frmP.Show();
            }
        }

        //更改会话所有消息为己读
        public void updateMsgStatus(string ConversationId)
        {
            MsgRecordsDAL.UpdateIsReadStatus(ConversationId, TxlConstants.ContactId);
        }

        /// <summary>
        /// 搜索联系人
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public string searchConPeo(string Name)
        {
            try
            {
                return this.formM.commonM.ComSearchConPeo(Name);
            }
            catch
            {
                return "";
            }
        }

        public string getStaticGroupPeoMsg(string con)
        {
            return this.formM.commonM.ComGetStaticGroupPeoMsg(con, this.formM);
        }

        public string getExitPeoMsg(string members)
        {
            return this.formM.commonM.ComGetExitPeoMsg(members, this.formM);
        }

        public string sendHeardPhoto()
        {
            return Application.StartupPath + @"\ImgHeard";
        }

        public string sendImagePath()
        {
            return Application.StartupPath;
        }

        /// <summary>
        /// Overwrites any earlier draft for the conversation; an empty text is stored as is rather
        /// than removed.
        /// </summary>
        public void saveText(string text, string ConversationId)
        {
            dicText[ConversationId] = text;
        }

        /// <summary>
        /// Returns the draft or an empty string. The null check only matters if something replaces
        /// the public dicText field with null.
        /// </summary>
        public string getText(string ConversationId)
        {
            if (dicText != null)
            {
                if (!dicText.ContainsKey(ConversationId))
                {
                    return "";
                }
                else
                {
                    return dicText[ConversationId];
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Removes the draft when present; a missing key or a null dictionary does nothing.
        /// </summary>
        public void deleteText(string ConversationId)
        {
            if (dicText!=null && dicText.ContainsKey(ConversationId))
            {
                dicText.Remove(ConversationId);
            }
        }

        /// <summary>
        /// Serializes all drafts as a JSON object keyed by conversation id. An empty dictionary
        /// gives {} and a null field gives an empty string.
        /// </summary>
        public string listText()
        {
            string s = "";
            if (dicText != null)
            {
                s = new JavaScriptSerializer().Serialize(dicText);
            }
            return s;
        }

        /// <summary>
        /// The source id must parse as a 64-bit number; otherwise FormatException reaches the page
        /// call before anything is sent.
        /// </summary>
        public void audioMsgServer(string Lsourceid)
        {
            long sourceId = Convert.ToInt64(Lsourceid);
            this.formM.msgManager.sendFileTempMsg(sourceId);
        }

        public string webgetUrl()
        {
            return TxlConstants.httpurl;
        }

        /// <summary>
        /// Passes a one-to-one text message straight to the message manager.
        /// </summary>
        public void sendMethod(string msg, string MycontactId, string contactId, string FriendName, string msgId, string model)
        {
            this.formM.msgManager.PrepareSendingMsgPeo(msg, MycontactId, contactId, FriendName, msgId, model);
        }

        /// <summary>
        /// Passes a group text message, with the page's webguid and the member list, straight to
        /// the message manager.
        /// </summary>
        public void sendMethodGroup(string conversation, string webguid, string msg, string contactId, string MycontactId, string discussGroupName, string msgid, string model)
        {
            this.formM.msgManager.PrepareSendingMsgGroup(conversation, webguid, msg, contactId, MycontactId, discussGroupName, msgid, model);
        }

        /// <summary>
        /// 检查文件的状态
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="members"></param>
        /// <param name="msgid"></param>
        public void checkFile(string conversationId, string members, string msgid)
        {
            // A fresh CommonManager per call carries the arguments to ComCheckFile, so overlapping
            // checks don't share fields. The thread is STA and not marked background.
            CommonManager cm = new CommonManager();
            cm.conversationId = conversationId;
            cm.members = members;
            cm.msgid = msgid;
            cm.form = this.formM;
            Thread thread = new Thread(cm.ComCheckFile);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Same hand-off as checkFile with the static-group flag and name added, running
        /// ComTempCheckFile. Failures starting the thread are ignored.
        /// </summary>
        public void sendTempFile(string conversationId, string members, string msgid, string isStaticGroup, string Name)
        {
            try
            {
                CommonManager cm = new CommonManager();
                cm.conversationId = conversationId;
                cm.members = members;
                cm.msgid = msgid;
                cm.form = this.formM;
                cm.IsStaticGroup = isStaticGroup;
                cm.Name = Name;
                Thread thread = new Thread(cm.ComTempCheckFile);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch
            { }
        }

        /// <summary>
        /// Returns the photo details for the conversation from ComGetPhotoMsg unchanged.
        /// </summary>
        public string GetPhotoMsg(string con)
        {
            return this.formM.commonM.ComGetPhotoMsg(con, this.formM);
        }

        /// <summary>
        /// Type "1" opens the folder that contains the file and type "2" opens the file itself;
        /// other types do nothing. Any failure shows a file-not-found or unknown-type message in
        /// the page.
        /// </summary>
        public void openFile(string filename, string type)
        {
            try
            {
                if (type == "1")
                {
                    // A path with no drive colon that does not start with "/" is treated as a
                    // network path. Its first character is dropped and "\\" is prefixed, so
                    // "\server\share\a.txt" becomes "\\server\share\a.txt".
                    if (!filename.Contains(":") && !filename.StartsWith("/"))
                    {
                        filename = filename.Substring(1, filename.Length - 1);
                        filename = @"\\" + filename;
                    }
                    // 打开文件所在的文件夹
                    SystemUtil.OpenUrl(Path.GetDirectoryName(filename.Replace('\\', '/')));
                }
                // Type "2" applies the same network-path rewrite and then opens the file with the
                // system handler.
                if (type == "2")
                {
                    // 没有盘符的当作网络路径（Unix 的绝对路径除外）
                    if (!filename.Contains(":") && !filename.StartsWith("/"))
                    {
                        filename = filename.Substring(1, filename.Length - 1);
                        filename = @"\\" + filename;
                    }
                    SystemUtil.OpenUrl(filename);
                }
            }
            catch
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "系统找不到指定文件或无法识别文件类型！" });
            }
        }

        /// <summary>
        /// Runs ComCheckImage on a new STA thread with formM as its argument, logging only failures
        /// to start it.
        /// </summary>
        public void checkImage()
        {
            try
            {
                Thread thread = new Thread(this.formM.commonM.ComCheckImage);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start(this.formM);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("照片格式有误", ex);
            }
        }

        /// <summary>
        /// Forwards the read receipt for the message to the message manager.
        /// </summary>
        public void readStatus(string msgid, string members, string type, string ConversationId)
        {
            this.formM.msgManager.SendReadStatus(msgid, members, type, ConversationId);
        }

        /// <summary>
        /// Type "1" first copies the picture into the application's img folder under a name made
        /// from the current time to the millisecond plus the original extension, and sends that
        /// copy instead of the original.
        /// </summary>
        public void sendImagePeo(string ImageAddress, string MycontactId, string contactId, string FriendName, string msgid, string model, string type)
        {
            if (type == "1")
            {
                // Takes the extension from the last dot, so "C:\a\b.c.png" keeps ".png". A path
                // with no dot makes Substring(-1) throw back to the caller.
                string tNameExtension = ImageAddress.Substring(ImageAddress.LastIndexOf("."));
                string tName = Application.StartupPath + @"\img\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + tNameExtension;
                // overwrite is false, so two copies made within the same millisecond with the same
                // extension make File.Copy throw.
                File.Copy(ImageAddress, tName, false);
                ImageAddress = tName;
            }
            this.formM.msgManager.SendImagePeo(ImageAddress, MycontactId, contactId, FriendName, msgid, model);
        }

        /// <summary>
        /// Group version of sendImagePeo with the same optional copy into the img folder before
        /// sending.
        /// </summary>
        public void sendImgGro(string conversation, string webguid, string ImageAddress, string MycontactId, string contactId, string discussGroupName, string msgid, string model, string type)
        {
            if (type == "1")
            {
                string tNameExtension = ImageAddress.Substring(ImageAddress.LastIndexOf("."));
                string tName = Application.StartupPath + @"\img\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + tNameExtension;
                File.Copy(ImageAddress, tName, false);
                ImageAddress = tName;
            }
            this.formM.msgManager.SendImgGro(conversation, webguid, ImageAddress, MycontactId, contactId, discussGroupName, msgid, model);
        }

        /// <summary>
        /// Starts ComPrintscreen on a new STA thread with formM as its argument.
        /// </summary>
        public void printscreen()
        {
            Thread thread = new Thread(this.formM.commonM.ComPrintscreen);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(this.formM);
        }

        /// <summary>
        /// Returns the unread status rows as JSON. A null result or any exception gives an empty
        /// string.
        /// </summary>
        public string noneReadMsg()
        {
            try
            {
                List<ReadStatusModel> read = MsgChatDAL.GetReadStatus(TxlConstants.ContactId);
                if (read == null)
                {
                    return "";
                }
                else
                {
                    return JsonConvert.SerializeObject(read);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Stores the person the page wants to keep open on formM and sets formType to 1. That
        /// value is what lets changeStyle("0") show pictureBox9 and pictureBox8 again. getMsg reads
        /// the values back and deleteKeepMsg clears them.
        /// </summary>
        public void keepMsg(string Id, string Name, string PhotoId, string groupName)
        {
            this.formM.formType = 1;
            this.formM.WEBid = Id;
            this.formM.WEBname = Name;
            this.formM.WEBphotoId = PhotoId;
            this.formM.WEBgroupname = groupName;
            this.formM.btnControl(this.formM.btnNearby, false);
        }

        /// <summary>
        /// Stores the static group to keep on formM. getStaticGroupMsg reads it back and
        /// deleteKeepGroupMsg clears it.
        /// </summary>
        public void keepStaticGroupMsg(string groupId, string groupName, string managerId)
        {
            this.formM.WEBgroupId = groupId;
            this.formM.WEBgroupName = groupName;
            this.formM.WEBmanagerId = managerId;
            this.formM.btnControl(this.formM.btnNearby, false);
        }

        /// <summary>
        /// Turns forward slashes into backslashes in both arguments, so "a/b/c.jpg" becomes
        /// "a\b\c.jpg". A fresh CommonManager then carries them to ComsavePicture on an STA thread.
        /// </summary>
        public void savePicture(string path, string filename)
        {
            path = path.Replace("/", @"\");
            filename = filename.Replace("/", @"\");
            CommonManager cm = new CommonManager();
            cm.Tpath = path;
            cm.Tfilename = filename;
            Thread thread = new Thread(cm.ComsavePicture);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Starts the conversion through an asynchronous delegate call, so the page call returns
        /// before ConvertFile finishes. No callback is given, so completion and errors are not
        /// observed.
        /// </summary>
        public void playAudio(string audioPath)
        {
            CbGeneric<string> convertFile = new CbGeneric<string>(ConvertFile);

            convertFile.BeginInvoke(audioPath, null, null);
        }

        /// <summary>
        /// Converts an .amr recording to a .wav next to it. Null, empty or non-.amr paths are left
        /// alone.
        /// </summary>
        private void ConvertFile(string audioPath)
        {
            string wavPath = "";

            // The wave path comes from replacing "amr" in the path, for example "Audio\v1.amr"
            // becomes "Audio\v1.wav". The converter is given the application's base directory as
            // its first argument.
            if (!string.IsNullOrEmpty(audioPath) && audioPath.EndsWith(".amr"))
            {
                //转换格式
                wavPath = audioPath.Replace("amr", "wav");

                WavConvertAmr.WavConvertToAmr converter = new WavConvertToAmr();

                converter.ConvertToWav(AppDomain.CurrentDomain.BaseDirectory, audioPath, wavPath);
            }
        }

        public void groupPeo(string GroupId, string MyContactId)
        {
            GroupDAL.GetContactIdList(Convert.ToInt32(MyContactId), GroupId);
        }

        /// <summary>
        /// Returns every static group of the signed-in user as JSON.
        /// </summary>
        public string groupList()
        {
            List<StaticGroup> group = GroupDAL.GetAllGroup(TxlConstants.ContactId);

            return JsonConvert.SerializeObject(group);
        }

        /// <summary>
        /// sendType "1" means content is a local image path, which is copied into the img folder
        /// with a timestamped name before sending, as sendImagePeo does. Any other value sends
        /// content unchanged.
        /// </summary>
        public void sendStaticTempGroMsg(string groupid, string type, string content, string msgid, string model, string sendType, string second)
        {
            if (sendType == "1")
            {
                string tNameExtension = content.Substring(content.LastIndexOf("."));
                string tName = Application.StartupPath + @"\img\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + tNameExtension;
                File.Copy(content, tName, false);
                content = tName;
            }
            this.formM.msgManager.sendStaticMsg(groupid, type, content, msgid, model, second);
        }

        /// <summary>
        /// Parses the source id as a 64-bit number and sends the static-group file message for it.
        /// </summary>
        public void sendStaticTempFileGroMsg(string Lsourceid)
        {
            long sourceId = Convert.ToInt64(Lsourceid);
            this.formM.msgManager.sendStaticFileMsg(sourceId);
        }

        /// <summary>
        /// Forwards a membership change of the given type to the message manager.
        /// </summary>
        public void changeStaticGro(string groupId, string groupName, string members, string type)
        {
            this.formM.msgManager.ChangeGroupPeo(groupId, groupName, members, type);
        }

        /// <summary>
        /// Searches static groups by name for the signed-in user and returns the matches as JSON.
        /// </summary>
        public string searchStaticGroup(string Name)
        {
            List<MsgChat> msg = MsgChatDAL.GetAllStaticGroupByName(TxlConstants.ContactId, Name);
            return JsonConvert.SerializeObject(msg);
        }

        /// <summary>
        /// 组内增加组员
        /// </summary>
        /// <param name="ConversationId"></param>
        /// <param name="AddContact"></param>
        /// <param name="MycontactId"></param>
        /// <param name="AllContact"></param>
        /// <param name="DiscussGroupName"></param>
        /// <param name="groupType"></param>
        public void onAddGroupItems(string ConversationId, string AddContact, string MycontactId, string AllContact, string DiscussGroupName,string groupType)
        {
            this.formM.msgManager.OnAddGroupItems(ConversationId, AddContact, MycontactId, AllContact, DiscussGroupName, groupType);
        }

        /// <summary>
        /// 组内退出人员
        /// </summary>
        /// <param name="ConversationId"></param>
        /// <param name="AddContact"></param>
        /// <param name="MycontactId"></param>
        /// <param name="AllContact"></param>
        /// <param name="DiscussGroupName"></param>
        /// <param name="groupType"></param>
        public void onQuitGroupItems(string ConversationId, string AddContact, string MycontactId, string AllContact, string DiscussGroupName, string groupType)
        {
            this.formM.msgManager.OnQuitGroupItems(ConversationId, AddContact, MycontactId, AllContact, DiscussGroupName, groupType);
        }

        /// <summary>
        /// Forwards group creation to the message manager with the page's member list and manager
        /// id.
        /// </summary>
        public void createGroup(string groupName, string member, string managerId)
        {
            this.formM.msgManager.CreateGroup(groupName, member, managerId);
        }

        /// <summary>
        /// Returns the contact's details from ComPeoMsg, or an empty string when that throws.
        /// </summary>
        public string peoMsg(string MyContactId, string ContactId)
        {
            try
            {
                string msg = this.formM.commonM.ComPeoMsg(MyContactId, ContactId, this.formM);
                return msg;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reports to the page whether the main form currently shows its nearby button.
        /// </summary>
        public bool btnNearbyResult()
        {
            return this.formM.btnNearby.Visible;
        }

        /// <summary>
        /// Returns what keepMsg stored as a single-quoted JavaScript object literal. After
        /// deleteKeepMsg every value is empty.
        /// </summary>
        public string getMsg()
        {
            string message = "{Id:'" + this.formM.WEBid + "',Name:'" + this.formM.WEBname + "',PhotoId:'" + this.formM.WEBphotoId + "',GroupName:'" + this.formM.WEBgroupname + "'}";
            return message;
        }

        /// <summary>
        /// Clears the values keepMsg stored. formType is left as it is.
        /// </summary>
        public void deleteKeepMsg()
        {
            this.formM.WEBid = "";
            this.formM.WEBname = "";
            this.formM.WEBphotoId = "";
            this.formM.WEBgroupname = "";
        }

        public void deleteKeepGroupMsg()
        {
            this.formM.WEBgroupId = "";
            this.formM.WEBgroupName = "";
            this.formM.WEBmanagerId = "";
        }

        /// <summary>
        /// Returns what keepStaticGroupMsg stored, in the same literal style as getMsg.
        /// </summary>
        public string getStaticGroupMsg()
        {
            string message = "{groupId:'" + this.formM.WEBgroupId + "',groupName:'" + this.formM.WEBgroupName + "',managerId:'" + this.formM.WEBmanagerId + "'}";
            return message;
        }

        /// <summary>
        /// Same http/https filter as skiphelp, but failures are ignored without any message box.
        /// </summary>
        public void skipContextPath(string path)
        {
            try
            {
                Uri uri;
                if (Uri.TryCreate(path, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    SystemUtil.OpenUrl(uri.AbsoluteUri);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Doubles every ampersand because WinForms text treats a single "&amp;" as a mnemonic
        /// marker. "A&amp;B" becomes "A&amp;&amp;B" and shows as "A&amp;B".
        /// </summary>
        public void conversatiodName(string Text, string PeoCount)
        {
            try
            {
                Text = Text.Replace("&", "&&");
                this.formM.ConHeardName = Text;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns whatever the DAL finds for the message's read status in the conversation.
        /// </summary>
        public string webSearchReadStatus(string ConversationId, string msgid)
        {
            string peoName = ContactDAL.GetContractIdByConversationId(ConversationId, TxlConstants.ContactId, msgid);
            return peoName;
        }

        /// <summary>
        /// Reuses the shared com instance, so its fields are overwritten by each call before
        /// ComManager.picView runs on a new STA thread.
        /// </summary>
        public void picView(string url, string type)
        {
            com.Turl = url;
            com.Ttype = type;
            com.form = this.formM;
            Thread thread = new Thread(com.picView);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Asks the picture viewer's page to run searchMaxPic and logs script failures.
        /// </summary>
        public void changePIC(PICView picForm)
        {
            try
            {
                picForm.webBrower.ExecuteScriptAsync("searchMaxPic", new object[] { "" });
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("changePIC:", ex);
            }
        }

        /// <summary>
        /// Builds the list of picture files in a conversation and stores it as JSON on
        /// formM.SavePicPath, where searchPicPathSys returns it to the viewer. Nothing is caught,
        /// so a bad record stops the whole refresh.
        /// </summary>
        public void searchPicPath(string conversationid)
        {
            List<ChatBoxContent> results = new List<ChatBoxContent>();
            List<MsgRecord> ms = MsgRecordsDAL.SelectPicFilePath(conversationid, TxlConstants.ContactId);
            if (ms.Count > 0)
            {
                foreach (MsgRecord m in ms)
                {
                    ChatBoxContent contents = new ChatBoxContent();
                    // Each record's content is a serialized ChatBoxContent that is rebuilt from
                    // its bytes before its fields are read.
                    contents = (ChatBoxContent)NetBits.BytesToObject(m.Content);
                    // Status 5, 10 or 8 with an original image address uses that address directly
                    // and takes the name after the last backslash. For example, "D:\p\x.jpg" gives
                    // Text "x.jpg".
                    if ((contents.ytimgAddress != "" && contents.ytimgAddress != null) && (contents.status == 5 || contents.status == 10 || contents.status == 8))
                    {
                        contents.Text = contents.ytimgAddress.Substring(contents.ytimgAddress.LastIndexOf(@"\") + 1, contents.ytimgAddress.Length - contents.ytimgAddress.LastIndexOf(@"\") - 1);
                        contents.filePath = contents.ytimgAddress;
                    }
                    else if ((contents.ytimgAddress != "" && contents.ytimgAddress != null) && (contents.status != 5 && contents.status != 10 && contents.status != 8))
                    {
                        // Other statuses with an address point into the application's img folder
                        // under the stored filename.
                        contents.Text = contents.filename;
                        contents.filePath = Application.StartupPath + @"\img\" + contents.Text;
                    }
                    else
                    {
                        // Without an address the existing Text is taken as the file name inside
                        // the img folder.
                        contents.filePath = Application.StartupPath + @"\img\" + contents.Text;
                    }
                    results.Add(contents);
                }
            }
            this.formM.SavePicPath = JsonConvert.SerializeObject(results);
        }

        /// <summary>
        /// Caches the flash setting in JLflashstatus and saves it for the conversation.
        /// </summary>
        public void openOrCloseFlash(string type, string ConversationId)
        {
            this.JLflashstatus = type;
            LoginDAL.UpdateAPPBaseFlash(TxlConstants.ContactId, type, ConversationId);
        }

        /// <summary>
        /// Reads the flash setting, caches it in JLflashstatus and returns it. On failure it
        /// returns an empty string and leaves the cache unchanged.
        /// </summary>
        public string searchFalshStatus(string ConversationId)
        {
            try
            {
                string type = LoginDAL.GetFlashStatus(TxlConstants.ContactId, ConversationId);
                this.JLflashstatus = type;
                return type;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the stored do-not-disturb value, or an empty string on failure.
        /// </summary>
        public string searchDisturbStatus(string ConversationId)
        {
            try
            {
                string type = LoginDAL.GetDisturbStatus(TxlConstants.ContactId, ConversationId);
                return type;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Copies on the UI thread through ComCopyMsg and logs only scheduling failures.
        /// </summary>
        public void copyMsg(string text, string type)
        {
            try
            {
                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.ComCopyMsg(text, type);
                }));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("copyMsg:", ex);
            }
        }

        /// <summary>
        /// Keeps the file and message id in fields for dragDropAgain, then asks the page for the
        /// conversation details through ComDragDropAgain.
        /// </summary>
        public void tempSendAgain(string filename, string msgid)
        {
            this.objFileName = filename;
            this.objMsgId = msgid;
            this.ComDragDropAgain();
        }

        /// <summary>
        /// Sends {result:'0'} to the page's ConMsg. The page answers by calling dragDropAgain with
        /// the conversation JSON.
        /// </summary>
        public void ComDragDropAgain()
        {
            string message = "{result:'0'}";
            this.formM.webBrower.ExecuteScriptAsync("ConMsg", new object[] { message });
        }

        /// <summary>
        /// 发送方式也文件传输
        /// </summary>
        /// <returns></returns>
        public string sendFS()
        {
            try
            {
                // Returns the send-mode value that changeSend saves, or an empty string on
                // failure.
                string isChange = LoginDAL.GetChangeSendById(TxlConstants.ContactId);
                return isChange;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 获取头像地址
        /// </summary>
        public void getHeard()
        {
            try
            {
                // Everything below runs only while pageLoaded is still 0. firstLoad sets it to 1,
                // so after that this method does nothing.
                if (formM.pageLoaded == 0)
                {
                    MsgChatDAL.UpdateChatReTop(TxlConstants.ContactId);//修改出会话关闭情况下置顶为1的置顶现象
                    this.formM.THgetPhotoMsg();
                    // The message manager must exist before the file-send and file-receive
                    // managers, because both take it in their constructors.
                    this.formM.msgManager = new MsgSendManager(this.formM, this.formM.ctm, this.formM.CurrentUser);
                    this.formM.fsManager = new FileSendManager(this.formM, this.formM.msgManager);
                    this.formM.frManager = new FileReceiverManager(this.formM, this.formM.msgManager);
                    this.formM.msgManager.initConnect();
                    // Closes the previous network connection before the new WebSocket connection
                    // is started on a background thread. NoviceTips runs on a second background
                    // thread.
                    TxlNetManager.getInstance().closeConnection();
                    Thread thread = new Thread(new ThreadStart(this.formM.ConnectWebSocekt));
                    thread.IsBackground = true;
                    thread.Start();
                    Thread thread1 = new Thread(new ThreadStart(this.formM.NoviceTips));
                    thread1.IsBackground = true;
                    thread1.Start();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Marks the page as loaded. From then on getHeard skips its one-time setup.
        /// </summary>
        public void firstLoad()
        {
            if (this.formM.pageLoaded == 0)
            {
                this.formM.pageLoaded = 1;
            }
        }

        /// <summary>
        /// Records the conversation the page is positioned on in formM.WEBConversationId.
        /// </summary>
        public void positionCon(string conversation)
        {
            this.formM.WEBConversationId = conversation;
        }

        /// <summary>
        /// Second half of a resend started by tempSendAgain. It reads the conversation and members
        /// from the page's JSON and the file and message id from objFileName and objMsgId, then
        /// starts a temporary file transfer. An empty result does nothing, and any failure is only
        /// logged.
        /// </summary>
        public void dragDropAgain(string result, string type)
        {
            try
            {
                if (result != "")
                {
                    dynamic o = JsonConvert.DeserializeObject(result);
                    string conversationId = o.conversationId;
                    string members = o.members;
                    // Every member id gets the "3_" prefix the transfer managers expect. For
                    // example, "5,9" becomes ["3_5", "3_9"].
                    string[] mems = members.Split(new char[] { ',' });
                    for (int i = 0; i < mems.Length; i++)
                    {
                        mems[i] = "3_" + mems[i];
                    }
                    string filename = objFileName;
                    string msgid = objMsgId;
                    int isStaticGroup = (int)o.IsStaticGroup;
                    int isOnLine = (int)o.IsOnLine;
                    string name = filename.Substring(filename.LastIndexOf(@"\") + 1);
                    // Measures the file in 1 MB blocks; the "0" flag here differs from the "1"
                    // that dragDrop passes.
                    FileSendMemCache mc = FileSendMemCache.calculateFileTempCache(filename, name, 1 * 1024 * 1024, 5, "0");
                    long filesize = mc.filesize;
                    // A missing or empty file yields size 0 or less, which shows a file-not-found
                    // message and stops the resend.
                    if (filesize <= 0)
                    {
                        this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "文件不存在！" });
                        return;
                    }
                    // Resends under the original message id and path, with empty audio data and
                    // the static-group flag from the page.
                    formM.fsManager.sendTempFileTransmissionMsg(conversationId, mems, Convert.ToInt32(TxlConstants.ContactId), mc.blocksize, mc.filesize, mc.filename, 0, msgid, this.objFileName, type, "0","",isStaticGroup);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("dragDropAgain:", ex);
            }
        }

        /// <summary>
        /// Sends a dropped or chosen file (type "8" audio, type "12" image with thumbnail,
        /// otherwise a plain file). It makes sure the conversation exists locally, adds the message
        /// record, replaces the conversation summary, and starts the transfer. When status is "0"
        /// it also tells the page through WEBdraFileMsg. Any failure shows a file-not-found message
        /// and is logged.
        /// </summary>
        public void dragDrop(string result, string DragFileName, string type, string sourceid, string status, string imgaddress)
        {
            try
            {
                if (result != "")
                {
                    dynamic obj = JsonConvert.DeserializeObject(result);
                    string conversationId = obj.conversationId;
                    string members = obj.members;
                    // Member ids get the "3_" prefix for the transfer calls. The loops below strip
                    // it again to build the plain memberIds list.
                    string[] mems = members.Split(new char[] { ',' });
                    string[] memberIds = new string[mems.Length];
                    // Holds the single other participant used to name a two-person conversation.
                    string[] otherMember = new string[1];
                    for (int i = 0; i < mems.Length; i++)
                    {
                        mems[i] = "3_" + mems[i];
                    }
                    string msgId = obj.msgid;
                    int isStaticGroup = (int)obj.IsStaticGroup;
                    int isOnLine = (int)obj.IsOnLine;
                    string name = DragFileName.Substring(DragFileName.LastIndexOf(@"\") + 1);
                    string fileSizeText = "";
                    FileSendMemCache mc = FileSendMemCache.calculateFileTempCache(DragFileName, name, 1 * 1024 * 1024, 5, "1");
                    long filesize = mc.filesize;
                    if (filesize <= 0)
                    {
                        this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "文件不存在！" });
                        return;
                    }
                    else
                    {
                        // Formats the size with two decimals. 512 bytes gives "512.00 B", 1536
                        // gives "1.50 K", and 3145728 gives "3.00 M".
                        if (filesize < 1024)
                        {
                            fileSizeText = filesize.ToString("F2") + " B";
                        }
                        else if (filesize >= 1024 && filesize < 1024 * 1024)
                        {
                            fileSizeText = (filesize / 1024.0).ToString("F2") + " K";
                        }
                        else if (filesize >= 1024 * 1024 && filesize < 1024 * 1024 * 1024)
                        {
                            fileSizeText = (filesize / 1024.0 / 1024.0).ToString("F2") + " M";
                        }
                        else if (filesize >= 1024 * 1024 * 1024)
                        {
                            fileSizeText = (filesize / 1024.0 / 1024.0 / 1024.0).ToString("F2") + " G";
                        }
                    }

                    MsgChat chat = new MsgChat();
                    StringBuilder idList = new StringBuilder();
                    string memberId = "";
                    string otherMemberId = "";
                    int j = 0;
                    long existFlag;
                    chat.Type = 0;
                    //查询是否已经存在关系
                    if (!formM.IsExistConversation(conversationId, out existFlag, mems))
                    {
                        // An id without "_" that is not a static group gets a new MD5 id built
                        // from the user's phone and the current time. "_" ids are kept, since
                        // two-person ids have the form smaller_larger.
                        if (!conversationId.Contains("_") && isStaticGroup != 1)
                        {
                            chat.ConversationId = EncryptHelper.UseMd5("I" + formM.CurrentUser.Phone + DateTime.Now.ToString("YYYY-MM-dd hh:mm:ss:SSS"));
                        }
                        else
                        {
                            chat.ConversationId = conversationId;
                        }
                        // memberId ends up as the bare id whether or not the entry had the "3_"
                        // prefix. otherMemberId keeps the last member that isn't the current user.
                        foreach (string m in mems)
                        {
                            if (m.StartsWith("3_"))
                            {
                                memberId = m.Replace("3_", "");
                                if (memberId != TxlConstants.ContactId.ToString())
                                {
                                    otherMemberId = memberId;
                                }
                            }
                            else
                            {
                                memberId = m;
                                if (memberId != TxlConstants.ContactId.ToString())
                                {
                                    otherMemberId = memberId;
                                }
                            }
                            memberIds[j] = memberId;
                            if (chat.ConversationId.Contains("_"))
                            {
                                otherMember[0] = otherMemberId;
                            }
                            idList.Append(memberId + ",");
                            j++;
                        }
                        // Drops the trailing comma, so members 5 and 9 give "5,9".
                        chat.Members = idList.ToString().Substring(0, idList.Length - 1);
                        // Two-person conversations are named after the other participant, and all
                        // other conversations after every member.
                        if (chat.ConversationId.Contains("_"))
                        {
                            chat.Name = ContactDAL.GetDiscussionGroupNameByIds(otherMember, TxlConstants.ContactId);
                        }
                        else
                        {
                            chat.Name = ContactDAL.GetDiscussionGroupNameByIds(memberIds, TxlConstants.ContactId);
                        }
                        chat.ConversationIdNew = "";
                        // After adding the new conversation, ThreadpSendSuccess gets both the
                        // page's id and the stored id. From here on the stored id is used for the
                        // record, summary and transfer.
                        MsgChatDAL.AddConversation(chat, TxlConstants.ContactId);
                        this.formM.ThreadpSendSuccess(conversationId, chat.ConversationId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msgId);
                        conversationId = chat.ConversationId;
                    }
                    else
                    {
                        // For an existing conversation the page's id is kept and the members and
                        // name are rebuilt in the same way.
                        chat.ConversationId = conversationId;
                        foreach (string m in mems)
                        {
                            if (m.StartsWith("3_"))
                            {
                                memberId = m.Replace("3_", "");
                                if (memberId != TxlConstants.ContactId.ToString())
                                {
                                    otherMemberId = memberId;
                                }
                            }
                            else
                            {
                                memberId = m;
                                if (memberId != TxlConstants.ContactId.ToString())
                                {
                                    otherMemberId = memberId;
                                }
                            }
                            memberIds[j] = memberId;
                            if (chat.ConversationId.Contains("_"))
                            {
                                otherMember[0] = otherMemberId;
                            }
                            idList.Append(memberId + ",");
                            j++;
                        }
                        chat.Members = idList.ToString().Substring(0, idList.Length - 1);
                        if (chat.ConversationId.Contains("_"))
                        {
                            chat.Name = ContactDAL.GetDiscussionGroupNameByIds(otherMember, TxlConstants.ContactId);
                        }
                        else
                        {
                            chat.Name = ContactDAL.GetDiscussionGroupNameByIds(memberIds, TxlConstants.ContactId);
                        }
                    }
                    // Static groups take their name from the page's JSON, which replaces the
                    // DAL-derived name.
                    if (isStaticGroup == 1)
                    {
                        chat.IsStaticGroup = true;
                        chat.Name = obj.Name;
                    }
                    else
                    {
                        chat.IsStaticGroup = false;
                    }
                    chat.NameType = 1;
                    chat.MsgToken = Convert.ToInt32(TxlConstants.MsgServerToken);
                    chat.ManagerId = TxlConstants.ContactId;
                    // Clears the deleted flag so the conversation shows in the list again after
                    // this message.
                    MsgChatDAL.UpdateIsDeleteCon(TxlConstants.ContactId, conversationId);
                    MsgRecord mr = new MsgRecord();
                    ChatBoxContent content = new ChatBoxContent();//文件内容
                    // Text holds the folder of the file, everything before the last backslash of
                    // the cached full path.
                    content.Text = mc.filePathName.Substring(0, mc.filePathName.LastIndexOf(@"\"));
                    content.transper = mc.transPer;
                    content.filesize = fileSizeText;
                    content.statusdesc = "等待接收";
                    content.SendTime = DateTime.Now;
                    content.usertype = 0;
                    content.transtype = 0;
                    content.status = 10;
                    content.filename = name;
                    content.ManagerId = TxlConstants.ContactId;
                    content.UserName = ContactDAL.GetNameById(TxlConstants.ContactId, TxlConstants.ContactId.ToString());
                    mr.ConversationId = conversationId;
                    mr.SpeakerId = TxlConstants.ContactId.ToString();
                    mr.OccureTime = DateTime.Now;
                    string id = "0";
                    string AudioFile = "";
                    string model = "";
                    // Audio ("8") reuses the existing record found by sourceid, marks it status 8,
                    // and takes its audio time and content for the transfer. When no record
                    // exists, listr[0] throws and the catch shows the file-not-found message.
                    if (type == "8")
                    {
                        mr.Type = "8";
                        List<MsgRecord> listr = MsgRecordsDAL.SelectFileName(Convert.ToInt64(sourceid), TxlConstants.ContactId);
                        ChatBoxContent contentr = (ChatBoxContent)NetBits.BytesToObject(listr[0].Content);
                        contentr.ManagerId = TxlConstants.ContactId;
                        contentr.UserName = ContactDAL.GetNameById(TxlConstants.ContactId, TxlConstants.ContactId.ToString());
                        contentr.status = 8;
                        id = contentr.AudioTime;
                        AudioFile = contentr.contant;
                        mr.Content = NetBits.ObjectToBytes(contentr);
                    }
                    else if (type == "12")
                    {
                        id = "0";
                        // The image case reads the model from the page JSON. A non-numeric model
                        // throws before the record is saved.
                        model = obj.model;
                        mr.model = Convert.ToInt32(model);
                        mr.Type = "12";
                        // Reads the whole dropped file into memory and Base64-encodes it for the
                        // transfer call.
                        FileStream filestream = new FileStream(DragFileName, FileMode.Open);
                        byte[] filebyte = new byte[filestream.Length];
                        filestream.Read(filebyte, 0, filebyte.Length);
                        filestream.Close();
                        AudioFile = Convert.ToBase64String(filebyte);
                        content.ytimgAddress = imgaddress;
                        content.Text = name;
                        content.status = 8;
                        mr.Content = NetBits.ObjectToBytes(content);
                        // Re-measures using imgaddress, so the transfer size and blocks come from
                        // that file rather than the dropped one.
                        mc = FileSendMemCache.calculateFileTempCache(imgaddress, name, 1 * 1024 * 1024, 5, "1");
                    }
                    else
                    {
                        // Plain files are recorded as type "5" in two-person conversations and
                        // "10" in all others.
                        if (conversationId.Contains("_"))
                        {
                            mr.Type = "5";
                        }
                        else
                        {
                            mr.Type = "10";
                        }
                        mr.Content = NetBits.ObjectToBytes(content);
                    }
                    // Empty or "0" source ids are stored as 0; anything else must parse as a
                    // 64-bit number.
                    if (sourceid != "" && sourceid != "0")
                    {
                        mr.sourceid = Convert.ToInt64(sourceid);
                    }
                    else
                    {
                        mr.sourceid = 0;
                    }
                    mr.msgid = msgId;
                    mr.Text = "";
                    mr.AudioIsRead = "1";
                    MsgRecordsDAL.AddRecord(mr, TxlConstants.ContactId);
                    // The top flag and disturb status are read before the summary row is deleted,
                    // so the replacement row added by AddChatRe keeps them.
                    chat.IsTop = MsgChatDAL.GetIsTop(formM.CurrentUser.ContactId, mr.ConversationId);
                    string disturbStatus = LoginDAL.GetDisturbStatus(TxlConstants.ContactId, mr.ConversationId);
                    // Deleting first and then adding keeps exactly one summary row per
                    // conversation, holding this message.
                    MsgChatDAL.DeleteMsgChatReByConversationId(mr.ConversationId, formM.CurrentUser.ContactId);
                    MsgChatDAL.AddChatRe(mr, chat, this.formM.CurrentUser.ContactId, this.formM.CurrentUser.Name, disturbStatus);
                    // The direct transfer is used only for online two-person plain files, and it
                    // casts the size to int. Images send the thumbnail path and everything else
                    // sends the dropped path through the temporary transfer.
                    if (conversationId.Contains("_") && isOnLine == 1 && type != "8" && type != "12")
                    {
                        //发送
                        this.formM.fsManager.sendFileTransmissionMsg(conversationId, mems, Convert.ToInt32(TxlConstants.ContactId), mc.blocksize, (int)mc.filesize, mc.filename, 0, msgId);
                    }
                    else if (type == "12")
                    {
                        formM.fsManager.sendTempFileTransmissionMsg(conversationId, mems, Convert.ToInt32(TxlConstants.ContactId), mc.blocksize, mc.filesize, mc.filename, 0, msgId, imgaddress, type, id, AudioFile, isStaticGroup);
                    }
                    else
                    {
                        formM.fsManager.sendTempFileTransmissionMsg(conversationId, mems, Convert.ToInt32(TxlConstants.ContactId), mc.blocksize, mc.filesize, mc.filename, 0, msgId, DragFileName, type, id, AudioFile, isStaticGroup);
                    }
                    // Model 1 messages start formM.flashTime for the message id.
                    if (mr.model == 1)
                    {
                        formM.flashTime(mr.msgid, "0");
                    }
                    // Only status "0" notifies the page, which draws the new file message.
                    if (status == "0")
                    {
                        // Backslashes in the image address are doubled so they survive being
                        // embedded in the single-quoted script literal.
                        imgaddress = imgaddress.Replace(@"\", @"\\");
                        string conversationInfo = "{sourceid:'" + 0 + "',filename:'" + name + "',filepathname:'" + formM.stringToJson1(DragFileName) + "',filelength:'" + fileSizeText +
                            "',msgid:'" + msgId + "',conversation:'" + conversationId + "',type:'" + mr.Type + "',ytaddress:'" + imgaddress + "',ManagerId:'" + TxlConstants.ContactId.ToString() + "',model:'" + model + "'}";
                        this.formM.webBrower.ExecuteScriptAsync("WEBdraFileMsg", new object[] { conversationInfo });

                    }
                }
            }
            catch (Exception ex)
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "文件不存在！" });
                LogHelper.ErrorLog("dragDrop:", ex);
            }
        }

        /// <summary>
        /// Stores the name and path in fields and opens the save dialog on a new STA thread,
        /// because SaveFileDialog needs an STA thread.
        /// </summary>
        public void savePictureView(string Tpath, string Tfilename)
        {
            try
            {
                this.filename = Tfilename;
                this.path = Tpath;
                Thread thread = new Thread(this.TsavePic);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("savePictureView:", ex);
            }
        }

        /// <summary>
        /// Lets the user choose a destination and always writes the picture as JPEG with ".jpg"
        /// appended, whatever its source format. Cancel does nothing, and any failure is logged.
        /// </summary>
        public void TsavePic()
        {
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "All files(*.*)|*.*";
                dialog.RestoreDirectory = true;
                // The suggested name drops the extension, so "photo.png" is offered as "photo". A
                // name without a dot makes Substring throw, and the failure is only logged.
                dialog.FileName = this.filename.Substring(0, this.filename.LastIndexOf("."));
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string dir = dialog.FileName;
                    FileStream fs = File.OpenRead(this.path);
                    int filelength = 0;
                    filelength = (int)fs.Length;
                    byte[] image = new byte[filelength];
                    fs.Read(image, 0, filelength);
                    fs.Close();
                    // The file is read fully into memory and decoded from there, so the source
                    // file is closed before saving.
                    System.Drawing.Image result = System.Drawing.Image.FromStream(new MemoryStream(image));
                    Graphics g = Graphics.FromImage(result);
                    result.Save(dir + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                    g.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("TsavePic:", ex);
            }
        }

        /// <summary>
        /// Type "0" puts text on the clipboard. Type "1" treats text as an image file path, decodes
        /// the file, and puts the image on the clipboard. Other types do nothing, and all failures
        /// are ignored.
        /// </summary>
        public void copyMsgView(string text, string type)
        {
            try
            {
                if (type == "0")
                {
                    Clipboard.SetDataObject(text);
                }
                if (type == "1")
                {
                    FileStream fs = File.OpenRead(text);
                    int filelength = 0;
                    filelength = (int)fs.Length;
                    byte[] image = new byte[filelength];
                    fs.Read(image, 0, filelength);
                    System.Drawing.Image result = System.Drawing.Image.FromStream(new MemoryStream(image));
                    fs.Close();
                    Clipboard.SetDataObject(result);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the JSON that searchPicPath last stored, so searchPicPath must run first.
        /// </summary>
        public string searchPicPathSys()
        {
            return this.formM.SavePicPath;
        }

        public string getImageUrl()
        {
            return picurl;
        }

        /// <summary>
        /// Updates one of seven comma-separated notification flags and mirrors it into the matching
        /// formM field. MsgType "1" to "7" selects index 0 to 6, and any other MsgType rewrites the
        /// list unchanged.
        /// </summary>
        public void dBaudio(string MsgType, string Type)
        {
            try
            {
                string stored = MsgChatDAL.GetReminder(TxlConstants.ContactId);
                string[] reminders;
                // With nothing stored, all seven flags start as "1".
                if (stored == "")
                {
                    reminders = new string[] { "1", "1", "1", "1", "1", "1", "1" };
                }
                else
                {
                    reminders = stored.Split(new char[] { ',' });
                }
                // Example: stored "1,1,1,1,1,1,1", MsgType "3" and Type "0" set index 2 and
                // formM.WEBGG to "0", saving "1,1,0,1,1,1,1". A stored list shorter than the index
                // throws, and the failure is only logged.
                if (MsgType == "1")
                {
                    reminders[0] = Type;
                    this.formM.WEBDB = Type;
                }
                if (MsgType == "2")
                {
                    reminders[1] = Type;
                    this.formM.WEBYJ = Type;
                }
                if (MsgType == "3")
                {
                    reminders[2] = Type;
                    this.formM.WEBGG = Type;
                }
                if (MsgType == "4")
                {
                    reminders[3] = Type;
                    this.formM.WEBGZQ = Type;
                }
                if (MsgType == "5")
                {
                    reminders[4] = Type;
                    this.formM.WEBRC = Type;
                }
                if (MsgType == "6")
                {
                    reminders[5] = Type;
                    this.formM.WEBTP = Type;
                }
                if (MsgType == "7")
                {
                    reminders[6] = Type;
                    this.formM.WEBHD = Type;
                }
                // Joins the flags back with commas and removes the trailing one before saving.
                string dbMsg = "";
                foreach (string s in reminders)
                {
                    dbMsg = dbMsg + s + ",";
                }
                dbMsg = dbMsg.Substring(0, dbMsg.Length - 1);
                MsgChatDAL.UpdateReminder(TxlConstants.ContactId, dbMsg);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("dBaudio:", ex);
            }
        }

        /// <summary>
        /// Returns the seven mirrored flags as a single-quoted JavaScript object literal, in the
        /// order of dBaudio's indexes.
        /// </summary>
        public string isMsgAudio()
        {
            string s = "{WEBDB:'" + formM.WEBDB + "',WEBYJ:'" + formM.WEBYJ + "',WEBGG:'" + formM.WEBGG + "',WEBGZQ:'" + formM.WEBGZQ + "',WEBRC:'" +
                formM.WEBRC + "',WEBTP:'" + formM.WEBTP + "',WEBHD:'" + formM.WEBHD + "'}";
            return s;
        }

        /// <summary>
        /// Returns the settings window's user name, phone, photo flag, contact id and server URL
        /// for its page. It needs Sfrom set, and nothing is caught.
        /// </summary>
        public string webparameter()
        {
            string message = "{Name:'" + this.Sfrom.Name + "',Phone:'" + this.Sfrom.Phone + "',IsPhoto:'" + this.Sfrom.Isphoto +
                "',contactid:'" + this.Sfrom.ContactId + "',HttpUrl:'" + this.Sfrom.HttpUrl + "'}";
            return message;
        }

        public void setFormType()
        {
            try
            {
                this.Sfrom.setForm();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the application's product version string.
        /// </summary>
        public string proJectMsg()
        {
            string version = Application.ProductVersion;
            return version;
        }

        /// <summary>
        /// 获得url地址请求flash
        /// </summary>
        /// <returns></returns>
        public string getToken()
        {
            try
            {
                // Takes the URL token from the settings window's Cmt, returning an empty string on
                // failure.
                return this.Sfrom.Cmt.getUrlToken();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 语音关闭或开启
        /// </summary>
        /// <param name="isClose">1:开启0关闭</param>
        /// <param name="type">1语音消息2语音公告</param>
        public void closeOrOpenAudio(string isClose, string type)
        {
            try
            {
                // Type "1" updates the voice-message setting and type "2" the voice-notice
                // setting, each on formM and in the database.
                if (type == "1")
                {
                    this.formM.webIsCloseAudio = isClose;
                    MsgRecordsDAL.UpdateRecordIsAudio(TxlConstants.ContactId, isClose);
                }
                if (type == "2")
                {
                    this.formM.webIsCloseNoticeAudio = isClose;
                    MsgRecordsDAL.UpdateRecordIsNoticeAudio(TxlConstants.ContactId, isClose);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("closeOrOpenAudio:", ex);
            }
        }

        public string getFilePath()
        {
            try
            {
                // Returns the settings window's configured file path, or an empty string when that
                // throws.
                return this.Sfrom.commonM.ComGetFilePath();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Runs ComSaveFilePath on the UI thread with both the main and settings windows.
        /// </summary>
        public void saveFilePath()
        {
            try
            {
                formM.BeginInvoke(new System.Action(() =>
                {
                    formM.commonM.ComSaveFilePath(this.formM, Sfrom);
                }));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("saveFilePath:", ex);
            }
        }

        /// <summary>
        /// Opens the path with the system handler; on failure the page shows a file-not-found
        /// message.
        /// </summary>
        public void openFileSys(string filename)
        {
            try
            {
                SystemUtil.OpenUrl(filename);
            }
            catch
            {
                this.formM.webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "系统找不到指定文件" });
            }
        }

        /// <summary>
        /// Runs the SystemOperator helper from the application folder with a setautostart command,
        /// a name, and the full path of the executable. The settings window starts the process.
        /// </summary>
        public void setAutoStart()
        {
            try
            {
                string operatorPath = AppDomain.CurrentDomain.BaseDirectory + "SystemOperator.exe";
                string exePath = AppDomain.CurrentDomain.BaseDirectory + "ZALTENIA.exe";
                string arguments = " setautostart 艾办 " + exePath;
                Sfrom.startSysSet(operatorPath, arguments);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("setAutoStart:", ex);
            }
        }

        /// <summary>
        /// Runs the same helper with a removeautostart command and the same name, without an
        /// executable path.
        /// </summary>
        public void removeAutoStart()
        {
            try
            {
                string operatorPath = AppDomain.CurrentDomain.BaseDirectory + "SystemOperator.exe";
                string arguments = " removeautostart 艾办";
                Sfrom.startSysSet(operatorPath, arguments);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("removeAutoStart:", ex);
            }
        }

        /// <summary>
        /// Records the returned type on formM. Type "1" marks the user as having a photo in both
        /// windows and updates it through SysMyPhoto1. Every type then resizes the settings window
        /// and reloads its page.
        /// </summary>
        public void returnFrm(string type)
        {
            try
            {
                formM.pType = type;
                if (type == "1")
                {
                    Sfrom.Isphoto = true;
                    formM.commonM.SysMyPhoto1(formM, Sfrom);
                    formM.CurrentUser.IsExistsPhoto = true;
                }
                Sfrom.resizeCompent();
                Sfrom.webBrower.Load(Sfrom.linkurl);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("returnFrm:", ex);
            }
        }

        /// <summary>
        /// Adds the current enterprise to entList and returns the whole list as JSON. Each entry's
        /// IsPhoto is "true" or "false" depending on whether ImgHeard holds a picture named after
        /// its contact id. Because entList is a field, every call adds one more entry to the list
        /// it returns.
        /// </summary>
        public string getEntMsgInfo()
        {
            try
            {
                EntMsgModel em = new EntMsgModel();
                em.BelongContact = TxlConstants.ContactId;
                em.EntId = 0;
                em.EntName = TxlConstants.EntName;
                em.Mobile = TxlConstants.Mobile;
                em.PasswordMD5 = "0";
                em.UserName = formM.CurrentUser.Name;
                em.EntShortName = TxlConstants.EntShortName;
                entList.Add(em);
                // For example, contact 42 is checked against ImgHeard\42.jpg under the startup
                // folder.
                foreach (EntMsgModel m in entList)
                {
                    m.IsPhoto = fileIsExist(Application.StartupPath + "\\ImgHeard\\" + m.BelongContact + ".jpg");
                }
                string str = JsonConvert.SerializeObject(entList);
                return str;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// An empty Json closes the overlay and hides the enterprise form, like cancelForm.
        /// Anything else restarts the application with Json as its argument and ends this process.
        /// </summary>
        public void backLogin(string Json)
        {
            try
            {
                if (Json == "")
                {
                    hideShadeDiv();
                    entForm.Opacity = 0;

                }
                else
                {
                    // Serializing a string gives a quoted, escaped JSON string literal, and that
                    // literal is what the new process receives as its argument.
                    string reqstr = JsonConvert.SerializeObject(Json);

                    // Application.Exit only asks message loops to close. The new process is then
                    // launched and the current one killed, so exit handlers that haven't finished
                    // are cut off.
                    Application.Exit();
                    Process.Start(Assembly.GetExecutingAssembly().Location, reqstr);

                    Process VELLENOProcess = Process.GetCurrentProcess();
                    if (VELLENOProcess != null)
                    {
                        VELLENOProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("backLogin:", ex);
            }
        }

        /// <summary>
        /// Deletes the stored login for the contact id. A non-numeric id or a DAL failure is
        /// ignored.
        /// </summary>
        public void deleteEnt(string Contactid)
        {
            try
            {
                LoginDAL.DeleteRb(Convert.ToInt64(Contactid));
            }
            catch
            {
            }
        }

        public void setEntForm(ChoseEntForm loginF)
        {
            lgForm = loginF;
        }

        /// <summary>
        /// Sets showStatus to 1 on the enterprise form.
        /// </summary>
        public void audioStatus()
        {
            entForm.showStatus = 1;
        }

        /// <summary>
        /// Starts recording through MCI on the UI thread, which Invoke blocks on until done. It
        /// then stores the target wave path and tells the page the bare file name through
        /// startAduio.
        /// </summary>
        public void openAudio()
        {
            try
            {
                formM.Invoke(new System.Action(() =>
                {
                    // The format commands are sent before the device is opened. The device is then
                    // opened under the alias movie, which stopAudio refers to.
                    mciSendString("set wave bitpersample 8", "", 0, 0);
                    mciSendString("set wave samplespersec 20000", "", 0, 0);
                    mciSendString("set wave channels 2", "", 0, 0);
                    mciSendString("set wave format tag pcm", "", 0, 0);
                    mciSendString("open new type WAVEAudio alias movie", "", 0, 0);
                    mciSendString("record movie", "", 0, 0);
                    // The name is "IPIOAudio" plus the time to the millisecond. The page later
                    // passes this bare name to sendAudioPeo or sendAudioGro, which prepend the
                    // Audio folder again.
                    string fileName = "IPIOAudio" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".wav";
                    wavfile = Application.StartupPath + @"\Audio\" + fileName;
                    this.formM.webBrower.ExecuteScriptAsync("startAduio", new object[] { fileName });
                }));
            }
            catch
            {
                this.formM.webBrower.ExecuteScriptAsync("errorMsg", new object[] { "录音失败" });
            }
        }

        /// <summary>
        /// Any type other than "0" stops the movie device, saves it to wavfile, and closes it on
        /// the UI thread. Type "0" sends no MCI command at all.
        /// </summary>
        public void stopAudio(string type)
        {
            try
            {
                if (type.ToString() != "0")
                {
                    this.formM.Invoke(new System.Action(delegate { mciSendString("stop movie", "", 0, 0);
                    mciSendString("save movie \"" + wavfile + "\"", "", 0, 0);
                    mciSendString("close movie", "", 0, 0);
                    }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the full recording path from the bare name the page got from openAudio and
        /// sends it with its length in seconds.
        /// </summary>
        public void sendAudioPeo(string MycontactId, string contactId, string FriendName, string msgid, string model, string second,string path)
        {
            this.formM.msgManager.SendAudioPeo(Application.StartupPath + @"\Audio\" + path, MycontactId, contactId, FriendName, msgid, model, second);
        }

        /// <summary>
        /// Group version of sendAudioPeo, with the same path rebuilding from the bare name.
        /// </summary>
        public void sendAudioGro(string conversation, string webguid, string MycontactId, string contactId, string discussGroupName, string msgid, string model, string path, string second)
        {
            this.formM.msgManager.SendAudioGro(conversation, webguid, Application.StartupPath + @"\Audio\" + path, MycontactId, contactId, discussGroupName, msgid, model, second);
        }

        public void upGroOnTem(string tempGroupId, string tempGroupName)//发送方
        {
            // Forwards the temporary group's id and name to the message manager's sendGroOnTem.
            this.formM.msgManager.sendGroOnTem(tempGroupId, tempGroupName);
        }

        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string fileIsExist(string path)
        {
            if (File.Exists(path))
            {
                return "true";
            }
            else
            {
                return "false";
            }
        }

        /// <summary>
        /// Runs the history export on the UI thread. The failure message uses this object's
        /// webBrower, not formM.webBrower.
        /// </summary>
        public void exportHisFunc()
        {
            try
            {
                formM.BeginInvoke(new System.Action(() => { this.formM.exportHis(); }));
            }
            catch (Exception)
            {
                webBrower.ExecuteScriptAsync("propBoxShow", new object[] { "导出记录失败！" });
            }
        }

        /// <summary>
        /// Saves the start reminder as "hh:mm", for example "08" and "30" give "08:30", in memory
        /// and in the database. ThgetSatartEndTime slices it at fixed positions, so hh and mm must
        /// be two digits each.
        /// </summary>
        public void updateStartTime(string hh, string mm)
        {
            try
            {
                string oneStartTime = hh + ":" + mm;
                this.formM.commonM.lisp[0].oneStartTime = oneStartTime;
                punchDAL.updateStartTime(TxlConstants.ContactId, oneStartTime);

            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("updateStartTime:" + ex);
            }
        }

        /// <summary>
        /// Saves the end reminder in the same two-digit "hh:mm" form. Despite the local variable's
        /// name, it goes into twoEndTime.
        /// </summary>
        public void updateEndTime(string hh, string mm)
        {
            try
            {
                string oneEndTime = hh + ":" + mm;
                this.formM.commonM.lisp[0].twoEndTime = oneEndTime;
                punchDAL.updateEndTime(TxlConstants.ContactId, oneEndTime);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("updateEndTime:" + ex);
            }
        }

        /// <summary>
        /// Fetches the reminder times on a background thread because the worker may wait for the
        /// data to load.
        /// </summary>
        public void getStartEndTime()
        {
            try
            {
                Thread th = new Thread(ThgetSatartEndTime);
                th.IsBackground = true;
                th.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits until formM.commonM.lisp is loaded and then sends the first entry's times and
        /// statuses to the settings page through callBacksysTime. All failures are ignored.
        /// </summary>
        public void ThgetSatartEndTime()
        {
            try
            {
                // Polls once a second and never gives up. Because the thread is background, a list
                // that never loads still lets the process exit.
                while (this.formM.commonM.lisp == null)
                {
                    Thread.Sleep(1000);
                }
                while (this.formM.commonM.lisp.Count <= 0)
                {
                    Thread.Sleep(1000);
                }
                // Fixed slicing of "hh:mm": "08:30" gives hour "08" and minute "30". A shorter
                // value throws, and the exception is silently swallowed.
                string beginTimeH = this.formM.commonM.lisp[0].oneStartTime.Substring(0, 2);
                string beginTimeM = this.formM.commonM.lisp[0].oneStartTime.Substring(3, 2);
                string endTimeH = this.formM.commonM.lisp[0].twoEndTime.Substring(0, 2);
                string endTimeM = this.formM.commonM.lisp[0].twoEndTime.Substring(3, 2);
                string TXBeginStatus = this.formM.commonM.lisp[0].TXBeginStatus;
                string TXEndStatus = this.formM.commonM.lisp[0].TXEndStatus;

                string json = "{beginTimeH:'" + beginTimeH + "',beginTimeM:'" + beginTimeM + "',EndTimeH:'" + endTimeH + "',EndTimeM:'"
                    + endTimeM + "',TXBeginStatus:'" + TXBeginStatus + "',TXEndStatus:'"
                    + TXEndStatus + "'}";
                // The script call is made on the UI thread, against the settings window's browser
                // held in formM.sys.
                this.formM.BeginInvoke(new EventHandler(delegate
                {
                    this.formM.sys.webBrower.ExecuteScriptAsync("callBacksysTime", new object[] { json });
                }));
            }
            catch (Exception)
            {
            }

        }

        public void startWorkUpdate(string type)
        {
            try
            {
                // Updates the start-reminder status in memory first and then in the database; a
                // missing lisp entry throws and is logged.
                this.formM.commonM.lisp[0].TXBeginStatus = type;
                punchDAL.updateTXBeginStatus(TxlConstants.ContactId, type);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("startWorkUpdate:" + ex);
            }
        }

        public void endWorkUpdate(string type)
        {
            try
            {
                // Same two-step update for the end-reminder status.
                this.formM.commonM.lisp[0].TXEndStatus = type;
                punchDAL.updateTXEndStatus(TxlConstants.ContactId, type);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("endWorkUpdate:" + ex);
            }
        }

        /// <summary>
        /// 延迟提醒
        /// </summary>
        /// <param name="mm"></param>
        public void delayWarn(string mm)
        {
            try
            {
                this.formM.formPunch.close();
                // Minutes become milliseconds: "5" gives 5 * 60 * 1000 = 300000. The calling
                // thread then sleeps for the whole delay.
                int milliseconds = Convert.ToInt32(mm) * 60 * 1000;
                bool punchFormOpen = false;
                Thread.Sleep(milliseconds);
                // The reminder is shown again only if its status is still "1" and its stored time
                // still equals TXtime, so changing or disabling it during the delay cancels it.
                if ((this.formM.commonM.lisp[0].TXBeginStatus == "1" && this.formM.commonM.lisp[0].oneStartTime == TXtime) || (this.formM.commonM.lisp[0].TXEndStatus == "1" && this.formM.commonM.lisp[0].twoEndTime == TXtime))
                {
                    // A window titled "punchForm" that is already open prevents a second one.
                    foreach (Form f in System.Windows.Forms.Application.OpenForms)
                    {
                        if (f.Text == "punchForm")
                        {
                            punchFormOpen = true;
                        }
                    }
                    if (!punchFormOpen)
                    {
                        // The new punch window is created on the UI thread and stored as
                        // formM.formPunch, which closeWarn and changePunchOP use.
                        this.formM.BeginInvoke(new EventHandler(delegate
                        {
                            punchForm form = new punchForm(this.formM, TXtime);
                            form.Show();
                            this.formM.formPunch = form;
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("delayWarn:" + ex);
            }
        }

        /// <summary>
        /// Closes the current punch window, ignoring failures such as none being open.
        /// </summary>
        public void closeWarn()
        {
            try
            {
                this.formM.formPunch.close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes the punch window visible and sends it TXtime through callBackTXTime.
        /// </summary>
        public void changePunchOP()
        {
            try
            {
                this.formM.formPunch.Opacity = 1;
                this.formM.formPunch.webBrower.ExecuteScriptAsync("callBackTXTime", new object[] { TXtime });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Previews a colour by painting panel4 and keeping the values in R1, G1 and B1. The
        /// parameters hide the static R, G and B, so the saved colour stays as it is until
        /// surePeeling. Non-numeric or out-of-range values throw and are ignored.
        /// </summary>
        public void peeling(string R,string G,string B)
        {
            try
            {
                R1 = R;
                G1 = G;
                B1 = B;
                this.formM.panel4.BackColor = Color.FromArgb(Convert.ToInt32(R), Convert.ToInt32(G), Convert.ToInt32(B));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Repaints panel4 with the static R, G and B, undoing a preview. These statics are set
        /// only by surePeeling.
        /// </summary>
        public void cancelPeeling()
        {
            try
            {
                this.formM.panel4.BackColor = Color.FromArgb(Convert.ToInt32(R), Convert.ToInt32(G), Convert.ToInt32(B));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Copies the preview into the shared statics, repaints panel4, and saves it as "R,G,B",
        /// for example "10,20,30".
        /// </summary>
        public void surePeeling()
        {
            try
            {
                 R = R1;
                 G = G1;
                 B = B1;
                this.formM.panel4.BackColor = Color.FromArgb(Convert.ToInt32(R1), Convert.ToInt32(G1), Convert.ToInt32(B1));
                string p = R1 + "," + G1 + "," + B1;
                LoginDAL.UpdatePeeling(p, TxlConstants.ContactId);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Maps the saved "R,G,B" text to one of six palette indexes, "0" to "5", for the page's
        /// searchPeeling. Any other value, including none saved, is treated as index "0".
        /// </summary>
        public void searchPeeling()
        {
            try
            {
                string p = LoginDAL.searchPeeling(TxlConstants.ContactId);
                if (p == "53,64,82")
                {
                    p = "0";
                }
                else if (p == "65,14,236")
                {
                    p = "1";
                }
                else if (p == "20,124,251")
                {
                    p = "2";
                }
                else if (p == "49,194,124")
                {
                    p = "3";
                }
                else if (p == "0,190,172")
                {
                    p = "4";
                }
                else if (p == "80,126,164")
                {
                    p = "5";
                }
                else
                {
                    p = "0";
                }
                this.formM.webBrower.ExecuteScriptAsync("searchPeeling", new object[] { p });
            }
            catch
            { }
        }
        /// <summary>
        /// Passes feedback text to the main form, ignoring failures.
        /// </summary>
        public void feedBack(string text)
        {
            try
            {
                formM.MainFeedBack(text);
            }
            catch 
            { }
        }
        /// <summary>
        /// Returns the saved screenshot-related setting, or "0" when none is stored or the read
        /// fails.
        /// </summary>
        public string cutImgisShow()
        {
            try
            {
                string cim = LoginDAL.searchCutImg(TxlConstants.ContactId);
                if (string.IsNullOrEmpty(cim))
                {
                    return "0";
                }
                else
                {
                    return cim;
                }
            }
            catch 
            {
                return "0";
            }
        }
        /// <summary>
        /// Saves the setting that cutImgisShow reads, ignoring failures.
        /// </summary>
        public void updateCutImg(string cutImg)
        {
            try
            {
                LoginDAL.UpdateCutImg(cutImg, TxlConstants.ContactId);
            }
            catch
            { }
        }
    }
}
