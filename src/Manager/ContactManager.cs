/*
 * Keeps the local address-book database in step with the server. ContactManager builds request
 * messages and sends them over the shared TxlNetManager connection, and the handler classes below
 * are registered on that connection to apply each reply to the database. Sync state goes through
 * LoginDAL: most requests set a sync flag to 1 before sending, and the incremental handlers and
 * the full department handler later write flag 2 together with the reply's data version.
 * Department and contact replies are applied on background threads. Photo downloads instead block
 * on sendSync and write JPEG files to the ImgHeard folder beside the executable.
 */
using VELLENO.DAL;
using VELLENO.Forms;
using VELLENO.Helper;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.msg;
using IPIProtocol.txl;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VELLENO.Manager
{
    /// <summary>
    ///联系人同步管理类 
    /// </summary>
    public class ContactManager : BaseManager
    {
        public Login loginForm { get; set; }
        /// <summary>
        /// Main window used by the photo methods, which set its CurrentUser.Photo and call its
        /// ThreadPhoto. Nothing in this class assigns it, so it must be set from outside before
        /// those methods reach that point.
        /// </summary>
        public MainForm forms { get; set; }
        /// <summary>
        /// Makes concurrent ConPhotoTH calls build and send their requests one at a time; no other
        /// method takes this lock.
        /// </summary>
        private Object lockobj = new Object();
        /// <summary>
        /// Main constructor: registers the six reply handlers on the connection, each under its
        /// message code string, so that replies arriving on sc are routed to them. The full contact
        /// handler and the department-contact handler are given this manager.
        /// </summary>
        public ContactManager(TxlNetManager sc)
            : base(sc)
        {
            // 注册指定消息的处理handler
            sc.addDeliverHandler(new IncDeptHandler(), "32980");
            sc.addDeliverHandler(new IncContactHandler(forms), "32987");
            sc.addDeliverHandler(new FullDeptHandler(), "32979");
            sc.addDeliverHandler(new FullContactSynHandler(this), "32986");
            sc.addDeliverHandler(new EntContactExtHandler(), "32976");
            sc.addDeliverHandler(new DeptContactSynHandler(this), "32977");
        }
        /// <summary>
        /// Login-screen constructor: registers only GetCodeHandler and hands it the login form.
        /// None of the sync handlers are registered on an instance built this way.
        /// </summary>
        public ContactManager(TxlNetManager sc, Login loginForm)
            : base(sc)
        {
            // 注册指定消息的处理handler
            sc.addDeliverHandler(new GetCodeHandler(loginForm), "33071");
        }
        /// <summary>
        /// Contact data version last sent by ContactIncre or ContactIncre1. DeptConIncre and
        /// DeptConIncre1 send this same value, and FullDeptsConSync resets it to 0. It lives only
        /// in this instance, so if neither contact method has run, the department-contact request
        /// asks from 0.
        /// </summary>
        public long DataVersion = 0;
        /// <summary>
        /// 下载同步用户头像
        /// </summary>
        public bool SyncUserImages(Contract CurrentUser)
        {

            // Downloads the given user's photo only when IsExistsPhoto is set. The photo is saved
            // as <contactId>.jpg in ImgHeard, stored in the database and pushed to the main
            // window. Any exception, such as a missing ImgHeard folder or bytes GDI+ cannot
            // decode, is swallowed, and the method returns false.
            try
            {
                if (CurrentUser.IsExistsPhoto)
                {
                    ContactPhotoReq photoReq = new ContactPhotoReq();
                    photoReq.contactId = (int)CurrentUser.ContactId;
                    MessageInfo msgReq = new MessageInfo(new MessageHeader((ushort)257) { zip = (ushort)0 }, photoReq);
                    // Blocking request on the singleton connection. A null reply skips the save,
                    // but the connection is still closed below.
                    MessageInfo msgRsp = TxlNetManager.getInstance().sendSync(msgReq);
                    if (msgRsp != null)
                    {
                        ContactPhotoRsp photoRsp = msgRsp.Mbody as ContactPhotoRsp;
                        // If the body is not a photo reply, the identical request is sent once
                        // more. The second result is used without a further check, so a second
                        // wrong reply throws and ends in the catch.
                        if (photoRsp == null)
                        {
                            msgRsp = TxlNetManager.getInstance().sendSync(msgReq);
                            photoRsp = msgRsp.Mbody as ContactPhotoRsp;
                        }
                        string path = Application.StartupPath;
                        string str = Path.Combine(path, "ImgHeard");
                        MemoryStream ms = new MemoryStream(photoRsp.Photo);
                        // The bytes are decoded and then re-encoded as JPEG, so the file always
                        // holds JPEG data whatever format the server sent. The database, by
                        // contrast, keeps the raw bytes.
                        Image headImage = Image.FromStream(ms);
                        Graphics gp = Graphics.FromImage(headImage);
                        // Keyed by contact id, so a later download for the same contact overwrites
                        // the earlier file.
                        headImage.Save(Path.Combine(str, photoReq.contactId.ToString() + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg); 
                        VELLENO.DAL.ContactDAL.UpdatePhoto(photoReq.contactId, photoRsp.Photo, TxlConstants.ContactId);
                        forms.CurrentUser.Photo = photoRsp.Photo; //确保个人头像有更换都会刷新值
                        forms.ThreadPhoto(CurrentUser.ContactId.ToString());
                        gp.Dispose();
                    }
                }
                // Reached after a successful download and after a null reply alike, but not when
                // an exception is thrown first.
                sc.closeConnection();
                return false;
            }
            catch
            {
                return false;
            }
        }
        public bool SyncUserImages1(SysSetFrm Sform)
        {

            // Same download as SyncUserImages, but for the logged-in contact
            // TxlConstants.ContactId and without the IsExistsPhoto check. The settings form passed
            // in is refreshed instead of the main window, while forms.CurrentUser.Photo is still
            // updated, so forms must be set here too.
            try
            {

                ContactPhotoReq photoReq = new ContactPhotoReq();
                photoReq.contactId = (int)TxlConstants.ContactId;
                MessageInfo msgReq = new MessageInfo(new MessageHeader((ushort)257) { zip = (ushort)0 }, photoReq);
                MessageInfo msgRsp = TxlNetManager.getInstance().sendSync(msgReq);
                if (msgRsp != null)
                {
                    ContactPhotoRsp photoRsp = msgRsp.Mbody as ContactPhotoRsp;
                    if (photoRsp == null)
                    {
                        // Same single retry as in SyncUserImages; a second non-photo reply throws
                        // and the catch returns false.
                        msgRsp = TxlNetManager.getInstance().sendSync(msgReq);
                        photoRsp = msgRsp.Mbody as ContactPhotoRsp;
                    }
                    string path = Application.StartupPath;
                    string str = Path.Combine(path, "ImgHeard");
                    MemoryStream ms = new MemoryStream(photoRsp.Photo);
                    Image headImage = Image.FromStream(ms);
                    Graphics gp = Graphics.FromImage(headImage);
                    headImage.Save(Path.Combine(str, photoReq.contactId.ToString() + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                    VELLENO.DAL.ContactDAL.UpdatePhoto(photoReq.contactId, photoRsp.Photo, TxlConstants.ContactId);
                    forms.CurrentUser.Photo = photoRsp.Photo; //确保个人头像有更换都会刷新值
                    Sform.ThreadPhoto(TxlConstants.ContactId.ToString());
                    gp.Dispose();
                }
                // Closed only on the non-exception path, as in SyncUserImages.
                sc.closeConnection();
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Fetches photos for a list of contacts one by one. For each contact it saves a JPEG file,
        /// updates the database and refreshes the main window. An empty list does nothing. One try
        /// wraps the whole loop, so the first exception is logged and the remaining contacts are
        /// not fetched.
        /// </summary>
        public void ConPhoto(List<Contract> lstContract)
        {
            if (lstContract.Count > 0)
            {
                try
                {
                    foreach (Contract contract in lstContract)
                    {
                        ContactPhotoReq photoReq = new ContactPhotoReq();
                        photoReq.contactId = (int)contract.ContactId;
                        MessageInfo msgReq = new MessageInfo(new MessageHeader((ushort)257) { zip = (ushort)0 }, photoReq);
                        // The first attempt goes through sc; the retry below goes through the
                        // singleton connection.
                        MessageInfo msgRsp = sc.sendSync(msgReq);
                        if (msgRsp != null)
                        {
                            ContactPhotoRsp photoRsp = msgRsp.Mbody as ContactPhotoRsp;
                            if (photoRsp == null)
                            {
                                msgRsp = TxlNetManager.getInstance().sendSync(msgReq);
                                photoRsp = msgRsp.Mbody as ContactPhotoRsp;
                            }
                            // A reply without photo bytes skips this contact; the others are still
                            // fetched.
                            if (photoRsp == null || photoRsp.Photo == null)
                            {
                                continue;
                            }
                            string path = Application.StartupPath;
                            string str = Path.Combine(path, "ImgHeard");
                            MemoryStream ms = new MemoryStream(photoRsp.Photo);
                            System.Drawing.Image headImage = Image.FromStream(ms);
                            Graphics gp = Graphics.FromImage(headImage);
                            // The file is named by the requested id, while the database update
                            // below uses the contactId echoed in the reply.
                            headImage.Save(Path.Combine(str, photoReq.contactId.ToString() + ".jpg"), ImageFormat.Jpeg);
                            //更新数据库
                            if (photoReq != null && photoRsp != null && photoRsp.Photo != null)
                            {
                                //这里的msgRsp有时候为空，图片无法下载
                                VELLENO.DAL.ContactDAL.UpdatePhoto(Convert.ToInt32(photoRsp.contactId), photoRsp.Photo, TxlConstants.ContactId);
                                // Called once per contact, so a list of n contacts triggers n
                                // window refreshes.
                                forms.ThreadPhoto(contract.ContactId.ToString());
                            }
                            gp.Dispose();
                        }
                    }


                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("下载图片：", ex);
                }
            }
        }
        /// <summary>
        /// Sends the given text as feedback, tagged with phone type "pc" and the operating system
        /// name. It is fire-and-forget: no reply is awaited or checked.
        /// </summary>
        public void ConFeedBack(String text)
        {
            FeedBackReq fb = new FeedBackReq();
            MessageHeader mh = new MessageHeader((ushort)855);
            mh.zip = (ushort)0;
            fb.suggestion = text;
            fb.phoneType = "pc";
            // 获取操作系统的版本号
            RegistryKey rk = Registry.LocalMachine;
            // Opened read-only; OpenSubKey returns null when the key is absent, and the next line
            // falls back in that case.
            RegistryKey rk2 = rk.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
            // 没有这个注册表项（如 Mono 下）时用 Environment.OSVersion
            fb.phoneVersion = rk2?.GetValue("ProductName")?.ToString() ?? Environment.OSVersion.ToString();
            IPIProtocol.MessageInfo req = new IPIProtocol.MessageInfo(mh, fb);
            sc.send(req);
        }
        /// <summary>
        /// Asks for extended data of every contact stored locally under department Id, sending one
        /// request for the whole list. EntContactExtHandler is the handler here that reads
        /// NewEntContactExtRsp replies. The object parameter lets the method be used as a
        /// ParameterizedThreadStart, and Convert accepts a boxed number or a numeric string.
        /// </summary>
        public void ConPhotoTH(object Id)
        {
            lock (lockobj)
            {
                #region 接受服务列表
                List<Contract> lstContracts = new List<Contract>();
                lstContracts = ContactDAL.GetContractsByDepId1(Convert.ToInt32(Id), TxlConstants.ContactId);
                // A department with no stored contacts sends nothing.
                if (lstContracts.Count > 0)
                {
                    NewEntContactExtReq req = new NewEntContactExtReq();
                    MessageHeader mh = new MessageHeader((ushort)208);
                    mh.zip = (ushort)0;

                    // The count goes through ushort, so a department with more than 65535 contacts
                    // makes Convert throw before anything is sent; this method does not catch it.
                    int conCount = Convert.ToUInt16(lstContracts.Count);
                    long[] conIds = new long[conCount];
                    long[] deptIds = new long[conCount];
                    for (int i = 0; i < lstContracts.Count; ++i)
                    {
                        // Each id goes through uint, so a negative contact id throws here.
                        conIds[i] = Convert.ToUInt32(lstContracts[i].ContactId);
                        // Department ids are filled only for a positive Id; otherwise every entry
                        // stays 0. Example: Id 5 with three contacts sends deptIds {5,5,5}, while
                        // Id -1 sends {0,0,0}, still paired with three contact ids.
                        if (Convert.ToInt32(Id) > 0)
                        {
                            deptIds[i] = Convert.ToUInt32(Id);
                        }
                    }
                    req.contactIds = conIds;
                    req.deptIds = deptIds;
                    IPIProtocol.MessageInfo reqMsg = new IPIProtocol.MessageInfo(mh, req);
                    sc.send(reqMsg);
                }
                #endregion
            }

        }
        /// <summary>
        /// For each of three tables (contacts, departments, and department-contact links), this
        /// picks a full request when the local table is null or empty and an incremental one
        /// otherwise. Each step only sends; the replies are applied later by the handlers. Contacts
        /// come first because ContactIncre sets DataVersion, which DeptConIncre then sends. An
        /// exception logs and skips the remaining steps.
        /// </summary>
        public void SyncContact()
        {
            try
            {
                List<Contract> lstDbSvc = ContactDAL.GetAllContracts(TxlConstants.ContactId);
                MsgChatDAL.GetGroupById(TxlConstants.ContactId);
                #region 接受服务列表
                if (lstDbSvc == null || lstDbSvc.Count == 0)
                {
                    FullContactSync();
                }
                else
                {
                    ContactIncre();
                }
                List<Department> lstDept = VELLENO.DAL.DepartmentDAL.GetAllDepartments(TxlConstants.ContactId);
                if (lstDept == null || lstDept.Count == 0)
                {
                    FullDeptSync();
                }
                else
                {
                    DepartmentIncre();
                }
                List<DepartWithContactModel> lstDeptsCon = VELLENO.DAL.DeptsWithConDAL.GetAllDepartCons(TxlConstants.ContactId);
                if (lstDeptsCon == null || lstDeptsCon.Count == 0)
                {
                    FullDeptsConSync();
                }
                else
                {
                    DeptConIncre();
                }
                #endregion
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("同步联系人失败", ex);
            }
        }
        /// <summary>
        /// Requests department changes since the department version stored in the login record,
        /// after setting the department sync flag to 1. Nothing is sent when DepartmentCount is 0
        /// or below. There is no try here, so a missing login record throws to the caller; when the
        /// caller is SyncContact, its catch logs it.
        /// </summary>
        public void DepartmentIncre()
        {
            LoginInfo syc = LoginDAL.GetBaseInfoByMobile(TxlConstants.ContactId);
            int count = TxlConstants.DepartmentCount;
            if (count > 0)
            {
                DepartmentAddReq req = new DepartmentAddReq();
                req.DataVersion = syc.DepartmentVersion;
                MessageHeader mh = new MessageHeader((ushort)212);
                mh.zip = (ushort)0;
                IPIProtocol.MessageInfo msg = new IPIProtocol.MessageInfo(mh, req);
                int flag = 1;
                // The department requests pass false here, and the contact requests pass true.
                VELLENO.DAL.LoginDAL.UpdateSyncFlag(flag, TxlConstants.ContactId, false);
                sc.send(msg);
            }
        }
        /// <summary>
        /// Same request as DepartmentIncre but without the DepartmentCount check, so it is sent
        /// even when the count is 0.
        /// </summary>
        public void DepartmentIncre1()
        {
            LoginInfo syc = LoginDAL.GetBaseInfoByMobile(TxlConstants.ContactId);
            int count = TxlConstants.DepartmentCount;
            DepartmentAddReq req = new DepartmentAddReq();
            req.DataVersion = syc.DepartmentVersion;
            MessageHeader mh = new MessageHeader((ushort)212);
            mh.zip = (ushort)0;
            IPIProtocol.MessageInfo msg = new IPIProtocol.MessageInfo(mh, req);
            int flag = 1;
            VELLENO.DAL.LoginDAL.UpdateSyncFlag(flag, TxlConstants.ContactId, false);
            sc.send(msg);
        }

        /// <summary>
        /// Requests contact changes since the stored contact version and copies that version into
        /// DataVersion for the department-contact request. Skipped when ContactCount is 0 or below.
        /// Errors, including a missing login record, are logged and not rethrown.
        /// </summary>
        public void ContactIncre()
        {
            try
            {
                LoginInfo syn = VELLENO.DAL.LoginDAL.GetBaseInfoByMobile(TxlConstants.ContactId);
                int count = TxlConstants.ContactCount;
                if (count > 0)
                {
                    ContactAddReq req = new ContactAddReq();
                    req.dataVersion = syn.ContactVersion;
                    // Convert throws if the version does not fit in a long; the catch then logs it
                    // and nothing is sent.
                    DataVersion = Convert.ToInt64(req.dataVersion);
                    MessageHeader mh = new MessageHeader((ushort)219);
                    mh.zip = (ushort)0;
                    IPIProtocol.MessageInfo msg = new IPIProtocol.MessageInfo(mh, req);
                    int flag = 1;
                    VELLENO.DAL.LoginDAL.UpdateSyncFlag(flag, TxlConstants.ContactId, true);
                    sc.send(msg);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("联系人增量同步失败", ex);
            }
        }
        /// <summary>
        /// Same as ContactIncre but with no ContactCount check and no sync flag update; it still
        /// sets DataVersion.
        /// </summary>
        public void ContactIncre1()
        {
            try
            {
                LoginInfo syn = VELLENO.DAL.LoginDAL.GetBaseInfoByMobile(TxlConstants.ContactId);
                ContactAddReq req = new ContactAddReq();
                req.dataVersion = syn.ContactVersion;
                DataVersion = Convert.ToInt64(req.dataVersion);
                MessageHeader mh = new MessageHeader((ushort)219);
                mh.zip = (ushort)0;
                IPIProtocol.MessageInfo msg = new IPIProtocol.MessageInfo(mh, req);
                sc.send(msg);

            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("联系人增量同步失败", ex);
            }
        }
        /// <summary>
        /// Asks for the whole department list, after setting the department sync flag to 1.
        /// FullDeptHandler reads GroupDeptALLRsp replies.
        /// </summary>
        public void FullDeptSync()
        {
            GroupDeptALLReq lastReq = new GroupDeptALLReq();
            MessageHeader mh = new MessageHeader((ushort)211);
            mh.zip = (ushort)0;
            IPIProtocol.MessageInfo req = new IPIProtocol.MessageInfo(mh, lastReq);
            IPIProtocol.MessageMapping.getInstance();
            int flag = 1;
            VELLENO.DAL.LoginDAL.UpdateSyncFlag(flag, TxlConstants.ContactId, false);
            sc.send(req);
        }
        /// <summary>
        /// Requests every contact with an empty body, so no version is sent. The contact sync flag
        /// is set to 1 first.
        /// </summary>
        public void FullContactSync()
        {
            GroupBaseInfoALLReq lastReq = new GroupBaseInfoALLReq();
            MessageHeader mh = new MessageHeader((ushort)218);
            mh.zip = (ushort)0;
            IPIProtocol.MessageInfo req = new IPIProtocol.MessageInfo(mh, lastReq);
            int flag = 1;
            VELLENO.DAL.LoginDAL.UpdateSyncFlag(flag, TxlConstants.ContactId, true);
            sc.send(req);
        }
        /// <summary>
        /// Sends the department-contact request with an empty body and resets DataVersion to 0, so
        /// a later DeptConIncre with no ContactIncre in between also asks from 0. It uses the same
        /// header code as DeptConIncre; only the body differs. It sets its own flag through
        /// UpdateSyncFlagDeptCon.
        /// </summary>
        public void FullDeptsConSync()
        {
            GroupBaseInfoALLReq lastReq = new GroupBaseInfoALLReq();
            MessageHeader mh = new MessageHeader((ushort)209);
            mh.zip = (ushort)0;
            DataVersion = 0;
            IPIProtocol.MessageInfo req = new IPIProtocol.MessageInfo(mh, lastReq);
            int flag = 1;
            VELLENO.DAL.LoginDAL.UpdateSyncFlagDeptCon(flag, TxlConstants.ContactId);
            sc.send(req);
        }
        /// <summary>
        /// 联系人部分人员刷新
        /// </summary>
        public void DeptConIncre()
        {
            try
            {
                // Sends DataVersion, taken from this instance rather than the database, so it is 0
                // unless ContactIncre or ContactIncre1 ran first on the same manager. Skipped when
                // ContactCount is 0 or below.
                int count = TxlConstants.ContactCount;
                if (count > 0)
                {
                    ContactAddReq req = new ContactAddReq();
                    // ToUInt64 throws for a negative DataVersion; the catch logs it and nothing is
                    // sent.
                    req.dataVersion = System.Convert.ToUInt64(DataVersion);
                    MessageHeader mh = new MessageHeader((ushort)209);
                    mh.zip = (ushort)0;
                    IPIProtocol.MessageInfo msg = new IPIProtocol.MessageInfo(mh, req);
                    int flag = 1;
                    VELLENO.DAL.LoginDAL.UpdateSyncFlagDeptCon(flag, TxlConstants.ContactId);
                    sc.send(msg);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("联系人增量同步失败", ex);
            }
        }
        public void DeptConIncre1()
        {
            // Same as DeptConIncre but with no ContactCount check.
            try
            {
                ContactAddReq req = new ContactAddReq();
                req.dataVersion = System.Convert.ToUInt64(DataVersion);
                MessageHeader mh = new MessageHeader((ushort)209);
                mh.zip = (ushort)0;
                IPIProtocol.MessageInfo msg = new IPIProtocol.MessageInfo(mh, req);
                int flag = 1;
                VELLENO.DAL.LoginDAL.UpdateSyncFlagDeptCon(flag, TxlConstants.ContactId);
                sc.send(msg);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("联系人增量同步失败", ex);
            }
        }
        /// <summary>
        /// Requests a code for the mobile number through sendCode rather than send. GetCodeHandler
        /// is registered only by the login-form constructor.
        /// </summary>
        public void getCode(String mobile)
        {
            CodeSyncReq lastReq = new CodeSyncReq();
            lastReq.mobile = mobile;
            MessageHeader mh = new MessageHeader((ushort)303);
            mh.zip = (ushort)0;
            IPIProtocol.MessageInfo req = new IPIProtocol.MessageInfo(mh, lastReq);
            sc.sendCode(req);
        }
    }

    /// <summary>
    /// 联系人扩展类消息处理类
    /// </summary>
    class EntContactExtHandler : DeliverHandler
    {
        /// <summary>
        /// On status 1, each extended entry is converted and written with UpdateContact1, one
        /// database call per contact; any other status is only logged. This runs on the delivering
        /// thread with no try, so an exception, for example from a body of another type, propagates
        /// to whoever called doProcess.
        /// </summary>
        public void doProcess(MessageInfo msgRsp)
        {
            int status = msgRsp.Header.status;
            if (status == 1)
            {
                NewEntContactExtRsp Rsp = msgRsp.Mbody as NewEntContactExtRsp;
                List<EntContactExt> lst = Rsp.entContactExtList;
                List<EntContactExtModel> tempModel = new List<EntContactExtModel>();
                if (lst != null && lst.Count > 0)
                {
                    foreach (EntContactExt conCode in lst)
                    {
                        tempModel.Add(EntContactExtModel.CreateContract(conCode));
                    }
                    if (tempModel != null && tempModel.Count > 0)
                    {
                        foreach (EntContactExtModel model in tempModel)
                        {
                            ContactDAL.UpdateContact1(model, TxlConstants.ContactId);
                        }
                    }
                }
            }
            else
            {
                LogHelper.ErrorLog("联系人扩展信息同步失败：" + status);
            }
        }
    }
    /// <summary>
    /// 消息增量处理部门类
    /// 
    /// </summary>
    class IncDeptHandler : DeliverHandler
    {
        /// <summary>
        /// The last reply received. Each worker thread is handed its own reply, so a later message
        /// does not change the one a thread is working on.
        /// </summary>
        private IPIProtocol.DepartmentAddRsp deptAddRsp;
        /// <summary>
        /// Hands the database work to a background thread so delivery returns at once. Two replies
        /// can therefore be applied concurrently and finish out of arrival order.
        /// </summary>
        public void doProcess(IPIProtocol.MessageInfo msgRsp)
        {
            deptAddRsp = msgRsp.Mbody as IPIProtocol.DepartmentAddRsp;
            IPIProtocol.DepartmentAddRsp rsp = deptAddRsp;
            Thread th = new Thread(() => DeptAdd(rsp)) { IsBackground = true }; //否则会造成启动过程中的主线程假死
            th.Start();
        }
        /// <summary>
        /// Applies one incremental department reply. Deletions come first; then each department is
        /// updated when IsAddorUpdate reports it and inserted otherwise, and finally the reply's
        /// version is stored with flag 2. A null reply throws on the first read and is logged,
        /// leaving the stored version unchanged, so the next request asks again from the old
        /// version.
        /// </summary>
        public void DeptAdd(IPIProtocol.DepartmentAddRsp deptAddRsp)
        {
            try
            {
                List<DeptBase> lstDeptInfo = deptAddRsp.DeptList;
                List<Department> lstDept = new List<Department>();
                List<Department> lstNewDept = new List<Department>();
                Department deptinfo = null;
                //删除
                if (deptAddRsp.DeletedDeptId != null && deptAddRsp.DeletedDeptId.Length > 0)
                {
                    VELLENO.DAL.DepartmentDAL.DeleteDepartments(deptAddRsp.DeletedDeptId, TxlConstants.ContactId);
                }
                if (lstDeptInfo != null && lstDeptInfo.Count > 0)
                {
                    foreach (DeptBase dept in lstDeptInfo)
                    {
                        deptinfo = Department.createFrom(dept);
                        // An entry that createFrom turns into null is skipped without being
                        // logged.
                        if (deptinfo != null)
                        {
                            if (VELLENO.DAL.DepartmentDAL.IsAddorUpdate((int)dept.DeptId, TxlConstants.ContactId))
                            {
                                lstDept.Add(deptinfo);
                            }
                            else
                            {
                                lstNewDept.Add(deptinfo);
                            }
                            if (lstDept.Count > 0 && lstDept != null)
                            {
                                VELLENO.DAL.DepartmentDAL.UpdateDepartments(lstDept, TxlConstants.ContactId);
                            }
                            if (lstNewDept.Count > 0 && lstNewDept != null)
                            {
                                VELLENO.DAL.DepartmentDAL.AddDepartment(lstNewDept, TxlConstants.ContactId);
                                // Removing the department just inserted keeps lstNewDept at no more
                                // than one item, so each new department is inserted exactly once.
                                lstNewDept.Remove(deptinfo);
                            }
                        }
                    }
                }
                int flag = 2; //所有增量同步返回flag状态位为2
                // Saved even when the reply carried no changes, so the next DepartmentIncre starts
                // from this version.
                VELLENO.DAL.LoginDAL.UpdateDepartmentDataVersion(deptAddRsp.DataVersion, flag, TxlConstants.ContactId);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog(e.ToString());
            }
        }
    }

    /// <summary>
    /// 消息增量处理联系人类
    /// 
    /// </summary>
    class IncContactHandler : DeliverHandler
    {
        private IPIProtocol.ContactAddRsp conAddRsp;
        /// <summary>
        /// Stored by the constructor; ContactAdd does not read it.
        /// </summary>
        private MainForm forms;
        public IncContactHandler(MainForm c)
        {
            forms = c;
        }
        public void doProcess(IPIProtocol.MessageInfo msgRsp)
        {
            conAddRsp = msgRsp.Mbody as IPIProtocol.ContactAddRsp;
            // Each thread is handed its own reply, so the next message does not replace it.
            IPIProtocol.ContactAddRsp rsp = conAddRsp;
            Thread th = new Thread(() => ContactAdd(rsp)) { IsBackground = true };
            th.Start();
        }
        /// <summary>
        /// Applies an incremental contact reply in two phases: first deletions together with their
        /// one-to-one chat data, then updates and inserts chosen per contact. A null reply skips
        /// both phases, but the version save at the end then throws and is logged, so the stored
        /// version stays unchanged.
        /// </summary>
        public void ContactAdd(IPIProtocol.ContactAddRsp conAddRsp)
        {
            try
            {
                if (conAddRsp != null)
                {
                    #region 删除
                    if (conAddRsp.LstDeleteContact != null && conAddRsp.LstDeleteContact.Count > 0)
                    {
                        List<DeleteContactInfo> lstDeleteContact = new List<DeleteContactInfo>();
                        lstDeleteContact = conAddRsp.LstDeleteContact;
                        ContactDAL.DeleteContactAll(lstDeleteContact, TxlConstants.ContactId);
                        //删除对话消息记录
                        List<StaticGroupFullMsg> lstStaticGroup = new List<StaticGroupFullMsg>();
                        for (int i = 0; i < lstDeleteContact.Count; i++)
                        {
                            StaticGroupFullMsg staticGroup = new StaticGroupFullMsg();
                            string str = "";
                            // One-to-one conversation ids put the smaller contact id first, so
                            // both sides build the same key. Example: logged-in id 12 with deleted
                            // id 7 gives "7_12", and with deleted id 30 gives "12_30".
                            if (TxlConstants.ContactId > lstDeleteContact[i].ContactId)
                            {
                                str = lstDeleteContact[i].ContactId + "_" + TxlConstants.ContactId;
                            }
                            else
                            {
                                str = TxlConstants.ContactId + "_" + lstDeleteContact[i].ContactId;
                            }
                            staticGroup.ConversationId = str;
                            lstStaticGroup.Add(staticGroup);
                        }
                        if (lstStaticGroup.Count > 0)
                        {
                            // Each deleted contact's one-to-one chat and its message records are
                            // removed by that conversation id.
                            MsgChatDAL.DeleteChatRe(lstStaticGroup, TxlConstants.ContactId);
                            MsgRecordsDAL.DeleteRecordbyConid(lstStaticGroup, TxlConstants.ContactId);
                        }
                    }
                    #endregion
                    #region 修改
                    if (conAddRsp.LstUpdateContact != null && conAddRsp.LstUpdateContact.Count > 0)
                    {

                        List<Contract> lstUpdateContact = new List<Contract>();
                        List<Contract> lstUpdate = new List<Contract>();
                        List<Contract> lstAdd = new List<Contract>();
                        foreach (UpdateContactInfo ucon in conAddRsp.LstUpdateContact)
                        {
                            lstUpdateContact.Add(Contract.CreateContract(ucon));
                            // A change is an update when a local row exists and an insert
                            // otherwise, so a changed contact this client never stored is added.
                            if (ContactDAL.IsExistsContact((int)ucon.ContactId, TxlConstants.ContactId))
                            {
                                lstUpdate.Add(Contract.CreateContract(ucon));
                            }
                            else
                            {
                                lstAdd.Add(Contract.CreateContract(ucon));
                            }
                        }
                        #region 更新
                        if (lstUpdate.Count > 0 && lstUpdate != null)
                        {
                            #region 同步更新对话标题修改
                            try
                            {
                                List<VELLENO.Model.MsgChat> lstchat;
                                lstchat = MsgChatDAL.GetConMsg(TxlConstants.ContactId);
                                List<VELLENO.Model.MsgChat> lstUpGroup = new List<VELLENO.Model.MsgChat>();
                                List<VELLENO.Model.MsgChat> lstUpalone = new List<VELLENO.Model.MsgChat>();
                                if (lstchat != null)
                                {
                                    // Every updated contact is checked against every conversation
                                    // of the user, so the work grows as updates times chats.
                                    for (int i = 0; i < lstUpdate.Count; i++)
                                    {
                                        for (int j = 0; j < lstchat.Count; j++)
                                        {
                                            //对话标题包含了这个人 
                                            if (lstchat[j].ConversationId.Contains("_"))
                                            {
                                                if (lstchat[j].Members.Contains(lstUpdate[i].ContactId.ToString()))  //不等于自己，自己就是另外添加啦
                                                {
                                                    if (TxlConstants.ContactId != lstUpdate[i].ContactId)
                                                    {
                                                        lstchat[j].Name = lstUpdate[i].Name;
                                                        lstUpGroup.Add(lstchat[j]);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (lstchat[j].Members.Contains(lstUpdate[i].ContactId.ToString()))
                                                {
                                                    // Reads the old name, because the contact table is
                                                    // updated only after this loop; moving UpdateContact
                                                    // earlier would make the replace find nothing.
                                                    // Example: title "Ann,Bob" with old name "Bob" and
                                                    // new name "Rob" becomes "Ann,Rob".
                                                    string lName = ContactDAL.GetNameById(TxlConstants.ContactId, lstUpdate[i].ContactId.ToString());
                                                    lstchat[j].Name = lstchat[j].Name.Replace(lName, lstUpdate[i].Name);
                                                    lstUpalone.Add(lstchat[j]);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Runs after the title loop, which depends on the old names still
                                // being stored.
                                ContactDAL.UpdateContact(lstUpdate, TxlConstants.ContactId);
                                if (lstUpGroup.Count > 0)
                                {
                                    // Each renamed chat gets one ChatContacts row per member,
                                    // carrying that member's pinyin plus the initials and full
                                    // pinyin of the chat's new title. Type "0" marks the "_"
                                    // chats, and the group chats below use "1".
                                    MsgChatDAL.UpdateChatName(lstUpGroup, TxlConstants.ContactId);
                                    List<ChatContacts> chatcon = new List<ChatContacts>();
                                    foreach (VELLENO.Model.MsgChat mcat in lstUpGroup)
                                    {
                                        // Looks up the member contacts from the chat's Members
                                        // string; a chat whose members resolve to nothing adds no
                                        // rows.
                                        var t1 = ContactDAL.GetAllById(TxlConstants.ContactId, mcat.Members);
                                        getPYHelper gh = new getPYHelper();
                                        string chatfirst = gh.GetChineseSpell(mcat.Name);
                                        string chatfull = gh.Convert(mcat.Name);
                                        for (int i = 0; i < t1.Count; i++)
                                        {
                                            VELLENO.Model.ChatContacts chatct = new ChatContacts();
                                            chatct.BelongContact = TxlConstants.ContactId;
                                            chatct.ConversationId = mcat.ConversationId;
                                            chatct.ContactId = t1[i].ContactId.ToString();
                                            chatct.NamePyFirst = t1[i].FirstNamePy;
                                            chatct.NamePyFull = t1[i].FullNamePy;
                                            chatct.ChatPyFirstName = chatfirst;
                                            chatct.ChatPyFullName = chatfull;
                                            chatct.Type = "0";
                                            chatct.ChineseName = t1[i].Name;
                                            chatct.ChineseGroupName = mcat.Name;
                                            chatcon.Add(chatct);
                                        }
                                    }
                                    ChatContactsDAL.AddChatContacts(chatcon);
                                }
                                if (lstUpalone.Count > 0)
                                {
                                    MsgChatDAL.UpdateChatName(lstUpalone, TxlConstants.ContactId);
                                    List<ChatContacts> chatcon = new List<ChatContacts>();
                                    foreach (VELLENO.Model.MsgChat mcat in lstUpalone)
                                    {
                                        var t1 = ContactDAL.GetAllById(TxlConstants.ContactId, mcat.Members);
                                        getPYHelper gh = new getPYHelper();
                                        string chatfirst = gh.GetChineseSpell(mcat.Name);
                                        string chatfull = gh.Convert(mcat.Name);
                                        for (int i = 0; i < t1.Count; i++)
                                        {
                                            VELLENO.Model.ChatContacts chatct = new ChatContacts();
                                            chatct.BelongContact = TxlConstants.ContactId;
                                            chatct.ConversationId = mcat.ConversationId;
                                            chatct.ContactId = t1[i].ContactId.ToString();
                                            chatct.NamePyFirst = t1[i].FirstNamePy;
                                            chatct.NamePyFull = t1[i].FullNamePy;
                                            chatct.ChatPyFirstName = chatfirst;
                                            chatct.ChatPyFullName = chatfull;
                                            chatct.Type = "1";
                                            chatct.ChineseName = t1[i].Name;
                                            chatct.ChineseGroupName = mcat.Name;
                                            chatcon.Add(chatct);
                                        }
                                    }
                                    // Same row building as above, but with Type "1" for the group
                                    // chats.
                                    ChatContactsDAL.AddChatContacts(chatcon);
                                }

                                #endregion
                            }
                            catch (Exception ex)
                            {
                                LogHelper.ErrorLog("人员增量同步", ex);
                                // When the title update fails, the contacts are still updated, since
                                // the reply's version is saved below and the changes are not sent again.
                                ContactDAL.UpdateContact(lstUpdate, TxlConstants.ContactId);
                            }
                        }
                        #endregion
                        #region  添加

                        if (lstAdd.Count > 0 && lstAdd != null)
                        {
                            // Inserted after the updates, so a reply holding both changes applies
                            // the updates first.
                            VELLENO.DAL.ContactDAL.AddContact(lstAdd, TxlConstants.ContactId);
                        }
                        #endregion
                    }
                    #endregion
                }
                int flag = 2;
                // Saved with flag 2 after both phases. An exception outside the title block skips
                // this save, so the next ContactIncre asks again from the old version.
                VELLENO.DAL.LoginDAL.UpdateContactDataVersion(conAddRsp.DataVersion, flag, TxlConstants.ContactId);
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog(e.ToString());
            }
        }
    }
    /// <summary>
    /// 全量同步部门处理类
    /// </summary>
    class FullDeptHandler : DeliverHandler
    {
        /// <summary>
        /// Most recent full reply; DeptFull reads its DataVersion from this field when it finishes
        /// writing.
        /// </summary>
        private IPIProtocol.GroupDeptALLRsp deptAll;
        /// <summary>
        /// Converts the full department list on the delivering thread, then starts DeptFull on a
        /// background thread. A missing or empty list starts nothing, so no version is saved. A
        /// null body throws on the first read and is logged.
        /// </summary>
        public void doProcess(IPIProtocol.MessageInfo msgRsp)
        {
            try
            {
                deptAll = msgRsp.Mbody as IPIProtocol.GroupDeptALLRsp;
                List<DeptBase> lstDeptInfo = deptAll.DeptList;
                List<Department> lstFinal = new List<Department>();
                if (lstDeptInfo != null && lstDeptInfo.Count > 0)
                {
                    foreach (DeptBase dept in lstDeptInfo)
                    {
                        lstFinal.Add(Department.createFrom(dept));
                    }
                    // DeptFull takes the list from this field and the version from deptAll when it
                    // runs; neither is passed to it as an argument.
                    this.lstDpt_C = lstFinal;
                    Thread th = new Thread(DeptFull) { IsBackground = true };
                    th.Start();
                }
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog(e.ToString());
            }
        }
        private List<Department> lstDpt_C = new List<Department>();
        /// <summary>
        /// Writes the whole list through DepartmentFull, then makes sure a placeholder department
        /// with id -1 exists, inserting it under parent 1 when IsHaveWFP finds none. The version
        /// with flag 2 is saved only when DepartmentFull returned true; otherwise it is left for a
        /// later full sync.
        /// </summary>
        public void DeptFull()
        {
            try
            {
                bool ret = false;
                Department dept = new Department();
                if (lstDpt_C != null && lstDpt_C.Count > 0)
                {
                    ret = VELLENO.DAL.DepartmentDAL.DepartmentFull(lstDpt_C, TxlConstants.ContactId);
                    // Checked whatever DepartmentFull returned, so the placeholder can be inserted
                    // even when the full write reported failure.
                    bool flag = VELLENO.DAL.DepartmentDAL.IsHaveWFP(-1, TxlConstants.ContactId); //检测数据库是否存在未分配
                    if (!flag)
                    {
                        dept.Id = -1;
                        dept.ParentId = 1;
                        dept.Version = 0;
                        dept.DeptAllName = "未分配";
                        dept.DeptName = "未分配";
                        try
                        {
                            bool result = VELLENO.DAL.DepartmentDAL.InsertWFP(dept, TxlConstants.ContactId);
                            if (!result)
                            {
                                // A false insert result is shown in a message box raised from this
                                // background thread, while an exception is only logged.
                                MessageBox.Show("增加未分配部门失败,请重新登录");
                            }
                        }
                        catch (Exception e)
                        {
                            LogHelper.ErrorLog("增加部门失败：" + e);
                        }
                    }
                }
                if (ret)
                {
                    int flag = 2;
                    // Flag 2 marks the department sync as finished, the same value the incremental
                    // department handler writes.
                    VELLENO.DAL.LoginDAL.UpdateDepartmentDataVersion(deptAll.DataVersion, flag, TxlConstants.ContactId);
                }
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog(e.ToString());
            }
        }
    }
}
