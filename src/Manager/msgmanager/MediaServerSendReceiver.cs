/*
 * Handles incoming chat media packets from the server. doDeliver parses the bytes into a
 * MediaImServerReq and acknowledges it over the WebSocket manager, then branches on msg.Type: 1,
 * 2, 3, 7, 12 and 10 each have a branch and other types get only the acknowledgement. A branch may
 * save a binary payload under the application folder. It then fills a ChatBoxContent with
 * conversation id, member names, sender name and read flag, and passes it to the main form's
 * PushContactMessage. Type 10 also registers a FileTransmissionReq with the form before pushing.
 * Any exception is logged and the rest of that message's handling is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IPIProtocol;
using IPIProtocol.msg;
using IPILib;
using System.IO;
using VELLENO.DAL;
using VELLENO.Model;
using IPILib.Controls;
using VELLENO.Helper;
using System.Drawing;
using VELLENO.Manager.websocket;
using CefSharp.WinForms;
using CefSharp;
using ESBasic;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using WebSocket4Net;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Receiver for server-pushed media messages. It holds no state of its own: the socket manager,
    /// main form and current user it uses all come from the base class.
    /// </summary>
    public class MediaServerSendReceiver : BaseDataDeliver
    {
        /// <summary>
        /// Passes every argument to the base class; nothing else is set up here.
        /// </summary>
        public MediaServerSendReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user) : base(form, ws, ctm, user)
        {

        }

        /// <summary>
        /// Turns one raw packet into a chat entry. Only one Type branch can match, because msg.Type
        /// holds a single value. Every branch repeats the same member-name lookup and the same
        /// read-flag rule, so a change to one branch usually needs copying into the others.
        /// </summary>
        public override void doDeliver(byte[] data)
        {
            try {
                // readBody fills the request from the raw bytes. A malformed packet throws here,
                // before the acknowledgement, and is only logged by the catch at the end.
                MediaImServerReq msg = new MediaImServerReq();
                msg.readBody(data);
                // The acknowledgement echoes the request's sequence number so the server can match
                // it. It is sent before any file or database work, so a later exception does not
                // stop the server from getting it.
                MediaImServerRsp rsp = new MediaImServerRsp();
                rsp.cmd = 33080;
                rsp.seq = (int)msg.Seq;
                rsp.result = 1;
                wsm.send(rsp);
                #region 音频消息
                if (msg.Type == 1)
                {
                    // The file name is a 14-digit local timestamp followed by the MakeSequence1
                    // result. The sender id is prefixed below, giving
                    // Audio\<SenderId><timestamp><sequence>.mp3 under the base directory.
                    string sequenceName = Global.MakeSequence1();
                    string fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + sequenceName;
                    string audioPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio\\" + msg.SenderId + fileName + ".mp3");

                    // The old file is deleted first because FileMode.OpenOrCreate does not
                    // truncate. Writing a shorter payload over a longer existing file would
                    // otherwise leave the old trailing bytes in place.
                    if (System.IO.File.Exists(audioPath))
                    {
                        System.IO.File.Delete(audioPath);
                    }
                    // The raw message content is the audio file itself, written unchanged.
                    FileStream fs = new FileStream(audioPath, FileMode.OpenOrCreate, FileAccess.Write);
                    fs.Write(msg.Content, 0, msg.Content.Length);
                    fs.Close();
                    fs.Dispose();
                    #region 显示到界面
                    ChatBoxContent chatBoxCt = new ChatBoxContent();
                    string[] recipientId = msg.RecipientIds;
                    // Conversation ids may arrive padded with NUL characters from a fixed-width
                    // field. They are stripped so that later equality checks against
                    // formM.WEBConversationId can succeed.
                    chatBoxCt.ConversationId = msg.ConversationId.Replace("\0", "");
                    if (chatBoxCt.ConversationId.Contains("_"))
                    {

                    }
                    else
                    {
                        // Only ids without an underscore get a member-name list. The recipient ids
                        // are joined with commas and the trailing comma is cut off. For example,
                        // ["3_12","3_15"] gives "3_12,3_15", and removing "3_" gives "12,15" for
                        // ContactDAL.GetAllById. An empty recipient array makes Substring get
                        // length -1 and throw, which ends in the catch.
                        string listMembers = "";
                        for (int i = 0; i < recipientId.Length; i++)
                        {
                            listMembers += recipientId[i] + ",";
                        }
                        listMembers = listMembers.Substring(0, listMembers.Length - 1);
                        listMembers = listMembers.Replace("3_", "");
                        List<Contract> lsContract = ContactDAL.GetAllById(CurrentUser.ContactId, listMembers);
                        // The names of the contacts found are joined with commas. For example,
                        // contacts Ann and Bo give "Ann,Bo".
                        string LSgroup = "";
                        for (int i = 0; i < lsContract.Count; i++)
                        {
                            LSgroup += lsContract[i].Name + ",";
                        }
                        // The lookup can return no contact (members not in the local address
                        // book); LSgroup then stays empty.
                        if (LSgroup.Length > 0)
                            LSgroup = LSgroup.Substring(0, LSgroup.Length - 1);
                        chatBoxCt.LSgroup = LSgroup;
                    }
                    // The duration in msg.Second is stored twice: as text in AudioTime for the
                    // chat entry, and as an int for the audio control.
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    chatBoxCt.Type = "1";
                    // Text holds the bare file name rather than the full path, while
                    // AddForeignAudio gets the full path.
                    chatBoxCt.Text = msg.SenderId + fileName + ".mp3";
                    chatBoxCt.ManagerId = (long)msg.SenderId;
                    chatBoxCt.AddForeignAudio(0, audioPath, (int)msg.Second);
                    // The sender's display name comes from the local contact store. If no contact
                    // is returned, .Name throws and the message is dropped into the catch after
                    // the acknowledgement.
                    chatBoxCt.UserName = ContactDAL.GetContactById((long)msg.SenderId, CurrentUser.ContactId).Name;
                    chatBoxCt.SendTime = DateTime.Now;
                    chatBoxCt.msgid = msg.Msgid;
                    chatBoxCt.model = (int)msg.Model;
                    // Audio is pushed with kind 2, like text, video, rich text and file; only
                    // images use 3.
                    formM.PushContactMessage(msg.SenderId.ToString(), 2, msg.Content, chatBoxCt, msg.RecipientIds, CurrentUser.ContactId, "0");
                    // When Model is 1, flashTime is called with the message id and the audio
                    // duration. The image and text branches pass "0" instead.
                    if (chatBoxCt.model == 1)
                    {
                        formM.flashTime(chatBoxCt.msgid, chatBoxCt.AudioTime);
                    }
                    #endregion

                }
                #endregion
                #region 图片消息
                if (msg.Type == 2)
                {
                    // Images are written twice. The first copy, under img in the base directory,
                    // feeds the thumbnail and the on-screen bitmap. The second is named from the
                    // sender id and timestamp only, and its returned path is what gets stored as
                    // Text.
                    string sequenceName = Global.MakeSequence1();
                    string fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + sequenceName;
                    string imageName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + msg.SenderId + fileName);
                    string picContentPath = ImageHelper.CreateImageFromBytes(imageName, msg.Content);//保存图片写入到文件中
                    string picPath = ImageHelper.CreateImageFromBytes1((msg.SenderId) + fileName, msg.Content);
                    ImageHelper.zoomauto(picContentPath, Path.GetDirectoryName(picContentPath), 250d, 400d);//生成缩略图
                    #region 显示到界面
                    ChatBoxContent chatBoxCt = new ChatBoxContent();
                    chatBoxCt.ManagerId = (long)msg.SenderId;
                    // Image.FromFile keeps the file locked until the image is disposed. Copying it
                    // into a new Bitmap and disposing the original releases the file while keeping
                    // the picture in memory.
                    Image img = Image.FromFile(picContentPath.Replace('\\', Path.DirectorySeparatorChar));
                    Bitmap bitmap = new Bitmap(img);
                    img.Dispose();
                    chatBoxCt.AddForeignImage(0, bitmap);
                    string[] recipientId = msg.RecipientIds;
                    chatBoxCt.ConversationId = msg.ConversationId.Replace("\0", "");
                    if (chatBoxCt.ConversationId.Contains("_"))
                    {
                    }
                    else
                    {
                        string listMembers = "";
                        for (int i = 0; i < recipientId.Length; i++)
                        {
                            listMembers += recipientId[i] + ",";
                        }
                        listMembers = listMembers.Substring(0, listMembers.Length - 1);
                        listMembers = listMembers.Replace("3_", "");
                        List<Contract> lsContract = ContactDAL.GetAllById(CurrentUser.ContactId, listMembers);
                        string LSgroup = "";
                        for (int i = 0; i < lsContract.Count; i++)
                        {
                            LSgroup += lsContract[i].Name + ",";
                        }
                        if (LSgroup.Length > 0)
                            LSgroup = LSgroup.Substring(0, LSgroup.Length - 1);
                        chatBoxCt.LSgroup = LSgroup;
                    }
                    chatBoxCt.Text = picPath;//要写入数据库设计的信息格式
                    chatBoxCt.Type = "2";
                    chatBoxCt.SendTime = DateTime.Now;
                    chatBoxCt.UserName = ContactDAL.GetContactById((long)msg.SenderId, CurrentUser.ContactId).Name;
                    chatBoxCt.msgid = msg.Msgid;
                    chatBoxCt.model = (int)msg.Model;
                    // The read flag is "1" only when the incoming conversation id matches
                    // formM.WEBConversationId, and "0" otherwise. The same rule is repeated in the
                    // later branches.
                    if (formM.WEBConversationId == chatBoxCt.ConversationId)
                    {
                        chatBoxCt.AudioIsRead = "1";
                    }
                    else
                    {
                        chatBoxCt.AudioIsRead = "0";
                    }
                    // When the server sends no message id, one is built from the local contact id,
                    // the packet sequence and the current millisecond (0 to 999). For example,
                    // contact 501 and seq 42 give "501_42_317". Only the image branch does this,
                    // and flashTime below relies on it.
                    if (chatBoxCt.msgid == ""|| chatBoxCt.msgid == null)
                    {
                        chatBoxCt.msgid = TxlConstants.ContactId.ToString() + "_" + msg.Seq.ToString() + "_" + DateTime.Now.Millisecond;
                    }
                    // Images are pushed with kind 3, the only branch that does not use 2.
                    formM.PushContactMessage(msg.SenderId.ToString(), 3, msg.Content, chatBoxCt, msg.RecipientIds, CurrentUser.ContactId, "0");

                    if (chatBoxCt.model == 1)
                    {
                        formM.flashTime(chatBoxCt.msgid, "0");
                    }
                    #endregion

                }
                #endregion
                #region 文本消息
                if (msg.Type == 3)
                {
                    #region 显示到界面
                    ChatBoxContent chatBoxCt = new ChatBoxContent();
                    string[] recipientId = msg.RecipientIds;
                    chatBoxCt.ConversationId = msg.ConversationId.Replace("\0", "");
                    if (chatBoxCt.ConversationId.Contains("_"))
                    {
                    }
                    else
                    {
                        string listMembers = "";
                        for (int i = 0; i < recipientId.Length; i++)
                        {
                            listMembers += recipientId[i] + ",";
                        }
                        listMembers = listMembers.Substring(0, listMembers.Length - 1);
                        listMembers = listMembers.Replace("3_", "");
                        List<Contract> lsContract = ContactDAL.GetAllById(CurrentUser.ContactId, listMembers);
                        string LSgroup = "";
                        for (int i = 0; i < lsContract.Count; i++)
                        {
                            LSgroup += lsContract[i].Name + ",";
                        }
                        if (LSgroup.Length > 0)
                            LSgroup = LSgroup.Substring(0, LSgroup.Length - 1);
                        chatBoxCt.LSgroup = LSgroup;
                    }
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    chatBoxCt.Type = "3";
                    // The bytes are decoded with Encoding.Default, which on .NET Framework is the
                    // machine's ANSI code page. The sender's encoding must match it for non-ASCII
                    // text to read correctly.
                    chatBoxCt.Text = System.Text.Encoding.Default.GetString(msg.Content);
                    chatBoxCt.ManagerId = (long)msg.SenderId;
                    chatBoxCt.UserName = ContactDAL.GetContactById((long)msg.SenderId, CurrentUser.ContactId).Name;
                    chatBoxCt.SendTime = DateTime.Now;
                    chatBoxCt.msgid = msg.Msgid;
                    chatBoxCt.model = (int)msg.Model;
                    if (formM.WEBConversationId == chatBoxCt.ConversationId)
                    {
                        chatBoxCt.AudioIsRead = "1";
                    }
                    else
                    {
                        chatBoxCt.AudioIsRead = "0";
                    }
                    formM.PushContactMessage(msg.SenderId.ToString(), 2, msg.Content, chatBoxCt, msg.RecipientIds, CurrentUser.ContactId, "0");

                    if (chatBoxCt.model == 1)
                    {
                        formM.flashTime(chatBoxCt.msgid, "0");
                    }

                    #endregion

                }
                #endregion
                #region 视频消息
                if (msg.Type == 7)
                {
                    #region 显示到界面
                    ChatBoxContent chatBoxCt = new ChatBoxContent();
                    string[] recipientId = msg.RecipientIds;
                    chatBoxCt.ConversationId = msg.ConversationId.Replace("\0", "");
                    if (chatBoxCt.ConversationId.Contains("_"))
                    {

                    }
                    else
                    {
                        string listMembers = "";
                        for (int i = 0; i < recipientId.Length; i++)
                        {
                            listMembers += recipientId[i] + ",";
                        }
                        listMembers = listMembers.Substring(0, listMembers.Length - 1);
                        listMembers = listMembers.Replace("3_", "");
                        List<Contract> lsContract = ContactDAL.GetAllById(CurrentUser.ContactId, listMembers);
                        string LSgroup = "";
                        for (int i = 0; i < lsContract.Count; i++)
                        {
                            LSgroup += lsContract[i].Name + ",";
                        }
                        if (LSgroup.Length > 0)
                            LSgroup = LSgroup.Substring(0, LSgroup.Length - 1);
                        chatBoxCt.LSgroup = LSgroup;
                    }
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    // The chat entry type is "8" although the wire type is 7. Code that reads
                    // ChatBoxContent.Type sees "8" for these entries.
                    chatBoxCt.Type = "8";
                    // The content is JSON that deserializes into a VideoModel. Its contant field
                    // is a Base64 picture and fileName names the file being offered.
                    string json = System.Text.Encoding.Default.GetString(msg.Content);
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    VideoModel m = jsonSerializer.Deserialize<VideoModel>(json);
                    // The picture is named after the offered file without its extension. For
                    // example, "d/clip.mp4" gives "clip", saved as img\clip. Two files with the
                    // same base name therefore share one picture path.
                    m.PicFileName = GetPicFileName(m.fileName);
                    // Invalid Base64 makes DecodeBase64 throw a FormatException, which the outer
                    // catch logs.
                    m.bContant = DecodeBase64(m.contant);
                    chatBoxCt.sourceid = m.sourceid;
                    chatBoxCt.len = m.fileLength;
                    chatBoxCt.blockLength = m.blockLength;
                    chatBoxCt.filename = m.fileName;
                    chatBoxCt.contant = m.contant;
                    string picName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + m.PicFileName);
                    string address = VELLENO.Helper.ImageHelper.CreateImageFromBytes(picName, m.bContant);
                    string picPath = VELLENO.Helper.ImageHelper.CreateImageFromBytes1(m.PicFileName, m.bContant);
                    ImageHelper.zoomauto(address, Path.GetDirectoryName(address), 250d, 400d);


                    // The receive folder comes from a per-user setting looked up by
                    // TxlConstants.ContactId. If it is null or empty, it falls back to FileReceive
                    // under the base directory.
                    string filepath = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                    if (string.IsNullOrEmpty(filepath))
                    {
                        filepath = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                    }
                    m.filepath = filepath;

                    // Text and PicFile both hold the picture's base name. The file itself stays
                    // unsaved here, and filePath only records where it would go.
                    chatBoxCt.Text = m.PicFileName;

                    chatBoxCt.PicFile = m.PicFileName;
                    chatBoxCt.filePath = filepath;
                    chatBoxCt.ManagerId = (long)msg.SenderId;
                    chatBoxCt.UserName = ContactDAL.GetContactById((long)msg.SenderId, CurrentUser.ContactId).Name;
                    chatBoxCt.SendTime = DateTime.Now;
                    chatBoxCt.msgid = msg.Msgid;
                    chatBoxCt.model = (int)msg.Model;
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    if (formM.WEBConversationId == chatBoxCt.ConversationId)
                    {
                        chatBoxCt.AudioIsRead = "1";
                    }
                    else
                    {
                        chatBoxCt.AudioIsRead = "0";
                    }
                    formM.PushContactMessage(msg.SenderId.ToString(), 2, msg.Content, chatBoxCt, msg.RecipientIds, CurrentUser.ContactId, "0");

                    if (chatBoxCt.model == 1)
                    {
                        formM.flashTime(chatBoxCt.msgid, chatBoxCt.AudioTime);
                    }
                    #endregion

                }
                #endregion
                #region 富文本消息
                if (msg.Type == 12)//富文本
                {
                    #region 显示到界面
                    ChatBoxContent chatBoxCt = new ChatBoxContent();
                    string[] recipientId = msg.RecipientIds;
                    chatBoxCt.ConversationId = msg.ConversationId.Replace("\0", "");
                    if (chatBoxCt.ConversationId.Contains("_"))
                    {
                    }
                    else
                    {
                        string listMembers = "";
                        for (int i = 0; i < recipientId.Length; i++)
                        {
                            listMembers += recipientId[i] + ",";
                        }
                        listMembers = listMembers.Substring(0, listMembers.Length - 1);
                        listMembers = listMembers.Replace("3_", "");
                        List<Contract> lsContract = ContactDAL.GetAllById(CurrentUser.ContactId, listMembers);
                        string LSgroup = "";
                        for (int i = 0; i < lsContract.Count; i++)
                        {
                            LSgroup += lsContract[i].Name + ",";
                        }
                        if (LSgroup.Length > 0)
                            LSgroup = LSgroup.Substring(0, LSgroup.Length - 1);
                        chatBoxCt.LSgroup = LSgroup;
                    }
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    chatBoxCt.Type = "12";
                    string json = System.Text.Encoding.Default.GetString(msg.Content);
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    VideoModel m = jsonSerializer.Deserialize<VideoModel>(json);
                    m.PicFileName = GetPicFileName(m.fileName);
                    m.bContant = DecodeBase64(m.contant);
                    chatBoxCt.sourceid = m.sourceid;
                    chatBoxCt.len = m.fileLength;
                    chatBoxCt.blockLength = m.blockLength;
                    chatBoxCt.contant = m.contant;
                    // The decoded picture is written under img, and the name shown is taken from
                    // the returned path after its last backslash. For example, "C:\app\img\x.jpg"
                    // gives "x.jpg". With no backslash LastIndexOf returns -1 and the whole string
                    // is kept.
                    string picName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + m.PicFileName);
                    string address = VELLENO.Helper.ImageHelper.CreateImageFromBytes(picName, m.bContant);
                    int index = address.LastIndexOf("\\");
                    chatBoxCt.filename = address.Substring(index + 1, address.Length - index-1);
                    ImageHelper.zoomauto(address, Path.GetDirectoryName(address), 250d, 400d);
                    // This branch falls back to the img folder, not FileReceive, when no receive
                    // folder is stored.
                    string filepath = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                    if (string.IsNullOrEmpty(filepath))
                    {
                        filepath = AppDomain.CurrentDomain.BaseDirectory + "img";
                    }
                    m.filepath = filepath;
                    // Text is left empty; the picture is reached through filename and contant
                    // instead.
                    chatBoxCt.Text = "";

                    chatBoxCt.ManagerId = (long)msg.SenderId;
                    chatBoxCt.UserName = ContactDAL.GetContactById((long)msg.SenderId, CurrentUser.ContactId).Name;
                    chatBoxCt.SendTime = DateTime.Now;
                    chatBoxCt.msgid = msg.Msgid;
                    chatBoxCt.model = (int)msg.Model;
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    // The full-size path is built from the local contact id and a timestamp with
                    // milliseconds. Two messages in the same millisecond would get the same path.
                    chatBoxCt.ytimgAddress = AppDomain.CurrentDomain.BaseDirectory + "FileReceive\\" + TxlConstants.ContactId + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_原图.jpg";
                    if (formM.WEBConversationId == chatBoxCt.ConversationId)
                    {
                        chatBoxCt.AudioIsRead = "1";
                    }
                    else
                    {
                        chatBoxCt.AudioIsRead = "0";
                    }
                    formM.PushContactMessage(msg.SenderId.ToString(), 2, msg.Content, chatBoxCt, msg.RecipientIds, CurrentUser.ContactId, "0");


                    if (chatBoxCt.model == 1)
                    {
                        formM.flashTime(chatBoxCt.msgid, "0");
                    }
                    #endregion

                }
                #endregion
                #region 文件消息
                if (msg.Type == 10)
                {
                    #region 显示到界面
                    ChatBoxContent chatBoxCt = new ChatBoxContent();
                    string[] recipientId = msg.RecipientIds;
                    chatBoxCt.ConversationId = msg.ConversationId.Replace("\0", "");
                    if (chatBoxCt.ConversationId.Contains("_"))
                    {

                    }
                    else
                    {
                        string listMembers = "";
                        for (int i = 0; i < recipientId.Length; i++)
                        {
                            listMembers += recipientId[i] + ",";
                        }
                        listMembers = listMembers.Substring(0, listMembers.Length - 1);
                        listMembers = listMembers.Replace("3_", "");
                        List<Contract> lsContract = ContactDAL.GetAllById(CurrentUser.ContactId, listMembers);
                        string LSgroup = "";
                        for (int i = 0; i < lsContract.Count; i++)
                        {
                            LSgroup += lsContract[i].Name + ",";
                        }
                        if (LSgroup.Length > 0)
                            LSgroup = LSgroup.Substring(0, LSgroup.Length - 1);
                        chatBoxCt.LSgroup = LSgroup;
                    }
                    chatBoxCt.AudioTime = msg.Second.ToString();
                    chatBoxCt.Type = "10";
                    string json = System.Text.Encoding.Default.GetString(msg.Content);
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    VideoModel m = jsonSerializer.Deserialize<VideoModel>(json);
                    // The byte count is shown in powers of 1024 with two decimals. For example,
                    // 800 gives "800.00 B", 1536 gives "1.50 K" and 5242880 gives "5.00 M". The
                    // int products stay below int overflow because the largest is 1024 cubed.
                    string size = "";
                    double loadsize = m.fileLength;
                    if (loadsize < 1024)
                    {
                        size = loadsize.ToString("F2") + " B";
                    }
                    else if (loadsize >= 1024 && loadsize < 1024 * 1024)
                    {
                        size = (loadsize / 1024).ToString("F2") + " K";
                    }
                    else if (loadsize >= 1024 * 1024 && loadsize < 1024 * 1024 * 1024)
                    {
                        size = (loadsize / 1024 / 1024).ToString("F2") + " M";
                    }
                    else if (loadsize >= 1024 * 1024 * 1024)
                    {
                        size = (loadsize / 1024 / 1024 / 1024).ToString("F2") + " G";
                    }
                    chatBoxCt.filesize = size;
                    chatBoxCt.len = m.fileLength;
                    chatBoxCt.blockLength = m.blockLength;
                    chatBoxCt.filename = m.fileName;
                    string filepath = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                    if (string.IsNullOrEmpty(filepath))
                    {
                        filepath = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                    }

                    // For a file offer, Text holds the receive folder, not the file name.
                    chatBoxCt.Text = filepath;
                    chatBoxCt.ManagerId = (long)msg.SenderId;
                    chatBoxCt.UserName = ContactDAL.GetContactById((long)msg.SenderId, CurrentUser.ContactId).Name;
                    chatBoxCt.SendTime = DateTime.Now;
                    chatBoxCt.msgid = msg.Msgid;
                    // Model is forced to 0 instead of taken from the packet, and this branch calls
                    // flashTime nowhere.
                    chatBoxCt.model = 0;
                    chatBoxCt.usertype = 0;
                    chatBoxCt.transtype = 0;
                    chatBoxCt.status = 10;
                    chatBoxCt.sourceid = m.sourceid;
                    if (formM.WEBConversationId == chatBoxCt.ConversationId)
                    {
                        chatBoxCt.AudioIsRead = "1";
                    }
                    else
                    {
                        chatBoxCt.AudioIsRead = "0";
                    }
                    {
                        // A FileTransmissionReq is built from the JSON header so that later block
                        // transfers for this sourceid can be matched. The token is the current
                        // message-server token narrowed to int.
                        FileTransmissionReq filemsg = new FileTransmissionReq();
                        filemsg.conversationId = chatBoxCt.ConversationId;
                        filemsg.seq = m.seq;
                        filemsg.cmd = m.cmd;
                        filemsg.senderId = chatBoxCt.ManagerId;
                        filemsg.sendTime = m.sendTime;
                        filemsg.blockLength = m.blockLength;
                        filemsg.fileLength = m.fileLength;
                        filemsg.fileName = m.fileName;
                        filemsg.opttype = m.opttype;
                        filemsg.sourceid = chatBoxCt.sourceid;
                        filemsg.token = (int)TxlConstants.MsgServerToken;
                        // A sourceid already present in dicFileMsg keeps its first request.
                        // addFileReceive is still called on every delivery, including repeats.
                        if (!formM.dicFileMsg.ContainsKey(m.sourceid.ToString()))
                        {
                            formM.dicFileMsg.Add(m.sourceid.ToString(), filemsg);
                        }
                        formM.frManager.addFileReceive(filemsg.sourceid + "", filemsg);
                    }

                    formM.PushContactMessage(msg.SenderId.ToString(), 2, msg.Content, chatBoxCt, msg.RecipientIds, CurrentUser.ContactId, "0");

                    #endregion
                }
                #endregion
            } catch(Exception e) {
                // Every failure in any branch ends here. It is logged and swallowed, so the caller
                // never sees it, and anything already pushed or written stays as it is.
                LogHelper.ErrorLog(e.ToString());
            }
        }
        /// <summary>
        /// Converts the Base64 text from the JSON payload into bytes. Null input raises
        /// ArgumentNullException and malformed text raises FormatException; neither is caught here.
        /// </summary>
        public static byte[] DecodeBase64(string result)
        {
            return Convert.FromBase64String(result);
        }

        /// <summary>
        /// Returns the file name without its folder or last extension. For example, "d/clip.v1.mp4"
        /// gives "clip.v1". A name with no dot is returned whole.
        /// </summary>
        private static string GetPicFileName(string fileName)
        {
            string name = Path.GetFileName(fileName);
            return Path.GetFileNameWithoutExtension(name);
        }
    }
}
