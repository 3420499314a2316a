/*
 * Processes a server push that carries one conversation's batch of offline chat messages.
 * doDeliver parses the raw bytes, replies to the server with the batch's conversation id and
 * sequence numbers, pauses two seconds, and then converts each message into a ChatBoxContent
 * according to its numeric type. Audio and image payloads are written under the application
 * folder, and file messages are also registered with the main form's file-transfer bookkeeping.
 * Conversation ids without an underscore get member names and a disturb flag from the local
 * stores. The state it shares with the rest of the program lives on formM (WEBConversationId,
 * dicFileMsg, frManager, flashTime) and in the DAL classes.
 */
#pragma warning disable CS0168
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPILib.Controls;
using IPIProtocol;
using IPIProtocol.msg;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// formM, wsm and CurrentUser, used throughout doDeliver, are inherited from BaseDataDeliver
    /// and are not declared here.
    /// </summary>
    public class OfflineServerMsgReceiver : BaseDataDeliver
    {
        public int status = 0;
        /// <summary>
        /// Adds no state of its own and hands every argument to the base constructor.
        /// </summary>
        public OfflineServerMsgReceiver(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        { }

        /// <summary>
        /// Acknowledges the batch first, then turns each message into a ChatBoxContent and hands
        /// the whole list to the main window in one call. An exception from one message is caught
        /// and logged inside the loop, so only that message is left out; the rest of the batch,
        /// already acknowledged, is still pushed.
        /// </summary>
        public override void doDeliver(Byte[] data)
        {
            // The outer try also covers parsing and the reply, so a request that fails in readBody
            // throws before wsm.send and no reply goes out.
            try
            {
                MediaImServerOfflineReq req = new MediaImServerOfflineReq();
                // Fills req from the raw frame, including the conversation id, sequence values,
                // ManagerId and the list of offline messages.
                req.readBody(data);
                MediaImServerOfflineRsp rsp = new MediaImServerOfflineRsp();
                rsp.cmd = 33081;//通知IMS，MD本次离线消息拉取完毕
                // Strips NUL characters from the id, so a padded "abc\0\0" becomes "abc". Later
                // Contains("_") checks and comparisons with WEBConversationId rely on the stripped
                // value, and most branches reuse rsp.conversationId for that reason.
                rsp.conversationId = req.ConversationId.Replace("\0", "");
                // seqs and seq are copied unchanged from the request, so the reply carries the
                // same sequence values the server sent.
                rsp.seqs = req.Seqs;
                rsp.result = 1;
                rsp.seq = req.seq;
                // The reply goes out before any message in the batch is converted, so a later
                // failure in the loop does not change what the server was told.
                wsm.send(rsp);
                // Blocks the calling thread for two seconds after the reply and before any message
                // is converted.
                System.Threading.Thread.Sleep(2000);
                // A null or empty message list skips the whole block, so PushOffLineMessage is not
                // called at all for that batch.
                if (req.LstOfflineMessages != null && req.LstOfflineMessages.Count > 0)
                {
                    List<ChatBoxContent> lstCB = new List<ChatBoxContent>();
                    // The type checks below are separate ifs, but a message has one type and so
                    // enters at most one branch. A type matching none of them adds nothing to
                    // lstCB and is skipped silently.
                    foreach (MediaImServerBase mb in req.LstOfflineMessages)
                    {
                        try
                        {
                            // The audio branch writes the payload bytes to an .mp3 file and
                            // attaches that file to the entry.
                            if (mb.type == 1)//音频消息
                            {
                                // The name is the current local time to the second followed by
                                // Global.MakeSequence1(). The sequence part is what separates two
                                // audio messages saved within the same second.
                                string fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + Global.MakeSequence1() + "";

                                // The result has the form
                                // BaseDirectory\Audio\{SenderId}{timestamp}{sequence}.mp3, so the
                                // sender id is glued to the front of the generated name with no
                                // separator.
                                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio\\" + mb.SenderId + fileName + ".mp3");
                                // FileMode.OpenOrCreate below opens an existing file without
                                // truncating it. Deleting first keeps a longer old file from
                                // leaving stale bytes after the new, shorter content.
                                if (File.Exists(path))
                                {
                                    File.Delete(path);
                                }
                                // The Audio folder must already exist. FileStream does not create
                                // directories, and a missing folder throws and drops this message.
                                FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                                // The whole Content array is written in one call. A null Content
                                // throws here and the message is dropped by the inner catch.
                                fs.Write(mb.Content, 0, mb.Content.Length);
                                fs.Close();
                                ChatBoxContent cb = new ChatBoxContent();
                                string[] recipients = mb.RecipientIds;

                                cb.RecipientIds = mb.RecipientIds;
                                // Every entry in a batch gets the same conversation id, taken from
                                // the request rather than from the individual message.
                                cb.ConversationId = rsp.conversationId;


                                // Member-name lookup runs only for conversation ids with no
                                // underscore. Ids that contain one keep LSgroup and Disturb unset.
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    // The recipient ids are joined with a trailing comma. For
                                    // ["3_101","3_102"] the loop builds "3_101,3_102,".
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    // Trims the trailing comma. With zero recipients the string is
                                    // empty, Substring(0, -1) throws, and the catch drops this
                                    // message. A null RecipientIds array fails the same way at
                                    // recipients.Length.
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    // Removes every "3_" substring, wherever it occurs. After the
                                    // trim the example "3_101,3_102" becomes "101,102", which is
                                    // the form passed to GetAllById.
                                    grContactStr = grContactStr.Replace("3_", "");
                                    // Names are looked up by the current user's ContactId together
                                    // with the comma-joined id list. The names are then joined in
                                    // the order the returned list gives, not necessarily the
                                    // recipient order.
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    // Same trim on names. GetAllById can return no contacts (members
                                    // not in the local address book); the name then stays empty.
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    // The disturb lookup keys on TxlConstants.ContactId, while the
                                    // name lookups in this method use CurrentUser.ContactId.
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }

                                // Second is stored as text. The same string is later passed to
                                // flashTime for burn-after-reading audio.
                                cb.AudioTime = mb.Second.ToString();

                                // Text holds the file name without its folder, which matches the
                                // last segment of path above.
                                cb.Text = (mb.SenderId) + fileName + ".mp3";
                                cb.Bcontent = mb.Content;
                                cb.ManagerId = mb.SenderId;
                                // Attaches the written file at index 0 with its length in whole
                                // seconds, cast from Second.
                                cb.AddForeignAudio(0, path, (int)mb.Second);
                                // A sender that GetContactById cannot resolve would make .Name
                                // throw here if the lookup returns null, and the inner catch then
                                // drops the message.
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                // Audio, image (type 2) and text entries keep the server's send
                                // time. The video, type 12 and file branches use DateTime.Now
                                // instead.
                                cb.SendTime = mb.SendTime;
                                cb.msgid = mb.Msgid;
                                cb.model = (int)mb.Model;
                                cb.Type = "1";
                                // Fills in an id when the server sent none. With ContactId 500,
                                // seq 42 and millisecond 7, the id becomes "500_427", because seq
                                // and millisecond are concatenated without a separator.
                                if (cb.msgid == "" || cb.msgid == null)
                                {
                                    cb.msgid = TxlConstants.ContactId + "_" + mb.seq + DateTime.Now.Millisecond;
                                }
                                // This runs after the fallback above, so flashTime always receives
                                // a non-empty id together with the audio length.
                                if (cb.model == 1)//阅后即焚
                                {
                                    formM.flashTime(cb.msgid, cb.AudioTime);
                                }
                                lstCB.Add(cb);
                            }
                            // The video branch parses a JSON description from the payload and
                            // saves its embedded image under the img folder.
                            if (mb.type == 7)//视频
                            {
                                ChatBoxContent cb = new ChatBoxContent();
                                string[] recipients = mb.RecipientIds;
                                cb.RecipientIds = mb.RecipientIds;
                                // Computes the same stripped id as rsp.conversationId, but reads
                                // it from req directly.
                                cb.ConversationId = req.ConversationId.Replace("\0", "");
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }
                                cb.AudioTime = mb.Second.ToString();
                                cb.Type = "8";
                                // Encoding.Default is the machine's ANSI code page in .NET
                                // Framework, so the JSON decodes correctly only if the sender used
                                // a compatible encoding.
                                string json = System.Text.Encoding.Default.GetString(mb.Content);
                                JavaScriptSerializer js = new JavaScriptSerializer();
                                // Fields missing from the JSON keep their defaults. A null or
                                // invalid payload throws and drops the message.
                                VELLENO.Model.VideoModel q = js.Deserialize<VELLENO.Model.VideoModel>(json);
                                // Drops the folder and extension, so "clip.mp4" becomes "clip".
                                // This becomes the image file name and the entry's Text.
                                q.PicFileName = Path.GetFileNameWithoutExtension(q.fileName);
                                // Convert.FromBase64String throws on null or malformed input, and the
                                // catch then drops this message.
                                q.bContant = DecodeBase64(q.contant);
                                // Path.Combine receives a single already-concatenated string here,
                                // so the path is exactly BaseDirectory + "img\" + PicFileName.
                                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "img\\" + q.PicFileName);
                                // The returned imagePath, not the input path, is what the resize
                                // below and the other branches work from. CreateImageFromBytes1
                                // also receives the bytes, but its result is not used in this
                                // branch.
                                string imagePath = ImageHelper.CreateImageFromBytes(path, q.bContant);
                                ImageHelper.CreateImageFromBytes1(q.PicFileName, q.bContant);

                                // Resizes the saved image in place in its own folder, with the
                                // bounds 250 and 400.
                                ImageHelper.zoomauto(imagePath, Path.GetDirectoryName(imagePath), 250, 400);
                                // The base64 text and decoded bytes on q are cleared once the
                                // image is on disk. cb.Bcontent still holds the full original
                                // payload.
                                q.contant = "";
                                q.bContant = null;
                                // A per-user receive folder takes priority. An empty or null
                                // setting falls back to BaseDirectory\FileReceive.
                                string filepath = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                                if (string.IsNullOrEmpty(filepath))
                                    filepath = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                                q.filepath = filepath;
                                cb.Text = q.PicFileName;
                                cb.filePath = filepath;
                                cb.Bcontent = mb.Content;
                                cb.sourceid = q.sourceid;
                                cb.len = q.fileLength;
                                cb.blockLength = q.blockLength;
                                cb.filename = q.fileName;
                                cb.ManagerId = mb.SenderId;
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                cb.SendTime = DateTime.Now;
                                // This branch has no generated fallback, so an empty Msgid from
                                // the server reaches flashTime as is.
                                cb.msgid = mb.Msgid;
                                cb.model = (int)mb.Model;
                                cb.AudioTime = mb.Second.ToString();
                                // An entry counts as read ("1") only when its conversation equals
                                // formM.WEBConversationId at the moment of conversion.
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                if (cb.model == 1)//阅后即焚
                                {
                                    formM.flashTime(cb.msgid, cb.AudioTime);
                                }
                                lstCB.Add(cb);
                            }
                            // The type 12 branch also decodes an embedded base64 image from JSON.
                            // Unlike the neighbouring branches, it sets no Disturb value.
                            if (mb.type == 12)//图片
                            {
                                ChatBoxContent cb = new ChatBoxContent();
                                string[] recipients = mb.RecipientIds;
                                cb.RecipientIds = mb.RecipientIds;
                                cb.ConversationId = req.ConversationId.Replace("\0", "");
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                }
                                cb.AudioTime = mb.Second.ToString();
                                cb.Type = "12";
                                string json = System.Text.Encoding.Default.GetString(mb.Content);
                                JavaScriptSerializer js = new JavaScriptSerializer();
                                VELLENO.Model.VideoModel q = js.Deserialize<VELLENO.Model.VideoModel>(json);
                                q.PicFileName = Path.GetFileNameWithoutExtension(q.fileName);
                                // The same decode as in the video branch, but here cb.contant
                                // below keeps the base64 text on the entry.
                                q.bContant = DecodeBase64(q.contant);
                                cb.sourceid = q.sourceid;
                                cb.len = q.fileLength;
                                cb.blockLength = q.blockLength;
                                cb.contant = q.contant;

                                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "img\\" + q.PicFileName);
                                string imagePath = ImageHelper.CreateImageFromBytes(path, q.bContant);
                                // Keeps only the part after the last backslash, so
                                // "C:\app\img\abc.jpg" gives "abc.jpg". With no backslash, index
                                // is -1 and the whole string is kept.
                                int index = imagePath.LastIndexOf("\\");
                                cb.filename = imagePath.Substring(index + 1, imagePath.Length - index - 1);
                                ImageHelper.zoomauto(imagePath, Path.GetDirectoryName(imagePath), 250, 400);
                                // For this type the fallback folder is BaseDirectory\img, not
                                // FileReceive.
                                string filepath = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                                if (string.IsNullOrEmpty(filepath))
                                    filepath = AppDomain.CurrentDomain.BaseDirectory + "img";
                                q.filepath = filepath;
                                cb.Text = "";
                                cb.ManagerId = mb.SenderId;
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                cb.SendTime = DateTime.Now;
                                cb.msgid = mb.Msgid;
                                cb.model = (int)mb.Model;
                                cb.AudioTime = mb.Second.ToString();
                                // Builds a timestamped path in FileReceive, to the millisecond,
                                // for the full-size image. Only the path is stored; nothing is
                                // written to it here.
                                cb.ytimgAddress = AppDomain.CurrentDomain.BaseDirectory + "FileReceive\\" + TxlConstants.ContactId + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_原图.jpg";
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                if (cb.model == 1)//阅后即焚
                                {
                                    // Burn-after-reading images pass "0" instead of a duration, as
                                    // the plain image and text branches below also do.
                                    formM.flashTime(cb.msgid, "0");
                                }
                                lstCB.Add(cb);
                            }
                            // The file branch records the file's metadata and queues a
                            // FileTransmissionReq. It saves no file bytes here.
                            if (mb.type == 10)//文件
                            {
                                ChatBoxContent cb = new ChatBoxContent();
                                string[] recipients = mb.RecipientIds;
                                cb.RecipientIds = mb.RecipientIds;
                                cb.ConversationId = req.ConversationId.Replace("\0", "");
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }
                                cb.AudioTime = mb.Second.ToString();
                                cb.Type = "10";
                                string json = System.Text.Encoding.Default.GetString(mb.Content);
                                JavaScriptSerializer js = new JavaScriptSerializer();
                                VELLENO.Model.VideoModel q = js.Deserialize<VELLENO.Model.VideoModel>(json);

                                string yvideoSize = "";

                                // Picks the unit by size with two decimals. For example, 500
                                // becomes "500.00 B", 1536 becomes 1536/1024 = "1.50 K", and
                                // 3145728 becomes "3.00 M". A negative length falls into the first
                                // branch.
                                long len = q.fileLength;
                                if (len < 1024)
                                {
                                    yvideoSize = len.ToString("F2") + " B";
                                }
                                else if (len >= 1024 && len < 1024 * 1024)
                                {
                                    yvideoSize = (len / 1024d).ToString("F2") + " K";
                                }
                                else if (len >= 1024 * 1024 && len < 1024 * 1024 * 1024)
                                {
                                    yvideoSize = (len / 1024d / 1024).ToString("F2") + " M";
                                }
                                else if (len >= 1024 * 1024 * 1024)
                                {
                                    yvideoSize = (len / 1024d / 1024 / 1024).ToString("F2") + " G";
                                }
                                cb.filesize = yvideoSize;

                                cb.len = len;
                                cb.blockLength = q.blockLength;
                                cb.filename = q.fileName;
                                string filepath = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                                if (string.IsNullOrEmpty(filepath))
                                    filepath = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                                // For files, Text carries the receive folder rather than message
                                // text.
                                cb.Text = filepath;
                                cb.Bcontent = mb.Content;
                                cb.ManagerId = mb.SenderId;
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                cb.SendTime = DateTime.Now;
                                cb.msgid = mb.Msgid;
                                // model is forced to 0, so a file entry never triggers flashTime,
                                // whatever the server sent.
                                cb.model = 0;
                                cb.usertype = 0;
                                cb.transtype = 0;
                                cb.status = 10;
                                cb.sourceid = q.sourceid;
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                // The transfer request copies seq, cmd, sendTime, opttype and the
                                // sizes from the parsed JSON, not from the message frame.
                                FileTransmissionReq fr = new FileTransmissionReq();
                                fr.conversationId = cb.ConversationId;
                                fr.seq = q.seq;
                                fr.cmd = q.cmd;
                                fr.senderId = cb.ManagerId;
                                fr.sendTime = q.sendTime;
                                fr.blockLength = q.blockLength;
                                fr.fileLength = q.fileLength;
                                fr.fileName = q.fileName;
                                fr.opttype = q.opttype;
                                fr.sourceid = cb.sourceid;
                                // The token comes from the current message-server token held in
                                // TxlConstants.
                                fr.token = (int)TxlConstants.MsgServerToken;
                                // Dictionary.Add throws on a duplicate key, so a second file with
                                // the same sourceid keeps the first request in dicFileMsg.
                                if (!formM.dicFileMsg.ContainsKey(q.sourceid.ToString()))
                                {
                                    formM.dicFileMsg.Add(q.sourceid.ToString(), fr);
                                }
                                // addFileReceive is called even when dicFileMsg already held the
                                // key, so a repeated sourceid still reaches frManager.
                                formM.frManager.addFileReceive(fr.sourceid + "", fr);
                                lstCB.Add(cb);
                            }

                            // The type 2 branch saves raw image bytes, with no JSON wrapper.
                            if (mb.type == 2)//图片
                            {
                                string fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + Global.MakeSequence1() + "";
                                // Produces BaseDirectory\img\{SenderId}{timestamp}{sequence}, with
                                // no extension added here.
                                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "img\\" + mb.SenderId + fileName);
                                string imagePath = ImageHelper.CreateImageFromBytes(path, mb.Content);
                                string picPath = ImageHelper.CreateImageFromBytes1(mb.SenderId + fileName, mb.Content);
                                ImageHelper.zoomauto(imagePath, Path.GetDirectoryName(imagePath), 250, 400);
                                ChatBoxContent cb = new ChatBoxContent();
                                // Image.FromFile keeps the file locked until disposed. Copying
                                // into a new Bitmap and disposing the original releases the file
                                // while the entry keeps its own copy.
                                Image imgs = System.Drawing.Image.FromFile(imagePath.Replace('\\', Path.DirectorySeparatorChar));
                                Image bmp = new Bitmap(imgs); //重新申请一块内存空间 

                                imgs.Dispose();
                                cb.AddForeignImage(0, bmp);

                                cb.RecipientIds = mb.RecipientIds;
                                cb.Text = picPath;
                                cb.Bcontent = mb.Content;
                                // glyID is taken from the request's ManagerId, so it is the same
                                // for every entry in the batch.
                                cb.glyID = req.ManagerId.ToString();
                                cb.ConversationId = rsp.conversationId;

                                cb.ManagerId = mb.SenderId;
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                string[] recipients = mb.RecipientIds;
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }
                                cb.Type = "2";
                                cb.SendTime = mb.SendTime;
                                cb.msgid = mb.Msgid;
                                cb.model = (int)mb.Model;
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                if (cb.msgid == "" || cb.msgid == null)
                                {
                                    cb.msgid = TxlConstants.ContactId + "_" + mb.seq + DateTime.Now.Millisecond;
                                }
                                if (cb.model == 1)//阅后即焚
                                {
                                    formM.flashTime(cb.msgid, "0");
                                }
                                lstCB.Add(cb);
                            }
                            // Type 3 decodes the payload as text like type 0, but leaves Bcontent
                            // unset.
                            if (mb.type == 3)//文本3
                            {
                                ChatBoxContent cb = new ChatBoxContent();
                                // Decoded with the machine's ANSI code page, so sender and
                                // receiver must agree on the encoding.
                                cb.Text = System.Text.Encoding.Default.GetString(mb.Content);
                                cb.glyID = req.ManagerId.ToString();
                                cb.ConversationId = rsp.conversationId;
                                cb.ManagerId = mb.SenderId;
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                string[] recipients = mb.RecipientIds;
                                cb.RecipientIds = mb.RecipientIds;
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }
                                cb.Type = "3";
                                cb.SendTime = mb.SendTime;
                                cb.msgid = mb.Msgid;
                                cb.model = (int)mb.Model;
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                if (cb.msgid == "" || cb.msgid == null)
                                {
                                    cb.msgid = TxlConstants.ContactId + "_" + mb.seq + DateTime.Now.Millisecond;
                                }
                                if (cb.model == 1)//阅后即焚
                                {
                                    formM.flashTime(cb.msgid, "0");
                                }
                                lstCB.Add(cb);
                            }
                            // Type 0 keeps both the decoded text and the raw bytes on the entry.
                            if (mb.type == 0)//文本
                            {
                                ChatBoxContent cb = new ChatBoxContent();
                                cb.Text = System.Text.Encoding.Default.GetString(mb.Content);
                                cb.Bcontent = mb.Content;
                                cb.SendTime = mb.SendTime;
                                // SenderId goes through Convert.ToInt64 here, while the other
                                // branches assign it directly.
                                cb.ManagerId = Convert.ToInt64(mb.SenderId);
                                cb.glyID = req.ManagerId.ToString();
                                cb.ConversationId = rsp.conversationId;
                                cb.Type = "0";
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                string[] recipients = mb.RecipientIds;
                                cb.RecipientIds = mb.RecipientIds;
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }
                                cb.msgid = mb.Msgid;
                                cb.model = (int)mb.Model;
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                if (cb.msgid == "" || cb.msgid == null)
                                {
                                    cb.msgid = TxlConstants.ContactId + "_" + mb.seq + DateTime.Now.Millisecond;
                                }
                                if (cb.model == 1)//阅后即焚
                                {
                                    formM.flashTime(cb.msgid, "0");
                                }
                                lstCB.Add(cb);
                            }
                            // Type 11 entries are built like plain text entries and carry the
                            // payload as text.
                            if (mb.type == 11)//撤回消息回执 
                            {
                                ChatBoxContent cb = new ChatBoxContent();
                                cb.Text = System.Text.Encoding.Default.GetString(mb.Content);
                                cb.Bcontent = mb.Content;
                                cb.SendTime = mb.SendTime;
                                cb.ManagerId = Convert.ToInt64(mb.SenderId);
                                cb.glyID = req.ManagerId.ToString();
                                cb.ConversationId = rsp.conversationId;
                                cb.Type = "11";
                                cb.UserName = ContactDAL.GetContactById(mb.SenderId, CurrentUser.ContactId).Name;
                                string[] recipients = mb.RecipientIds;
                                cb.RecipientIds = mb.RecipientIds;
                                if (!cb.ConversationId.Contains("_"))
                                {
                                    string grContactStr = "";
                                    for (int gi = 0; gi < recipients.Length; gi++)
                                    {
                                        grContactStr += recipients[gi] + ",";
                                    }
                                    grContactStr = grContactStr.Substring(0, grContactStr.Length - 1);
                                    grContactStr = grContactStr.Replace("3_", "");
                                    List<Contract> contacts = ContactDAL.GetAllById(CurrentUser.ContactId, grContactStr);
                                    string nameStr = "";
                                    for (int gi = 0; gi < contacts.Count; gi++)
                                    {
                                        nameStr += contacts[gi].Name + ",";
                                    }
                                    if (nameStr.Length > 0)
                                        nameStr = nameStr.Substring(0, nameStr.Length - 1);
                                    cb.LSgroup = nameStr;
                                    cb.Disturb = VELLENO.DAL.LoginDAL.GetDisturbStatus(TxlConstants.ContactId, cb.ConversationId);
                                }
                                cb.msgid = mb.Msgid;
                                // model is forced to 0, so no flashTime call is made for this
                                // type.
                                cb.model = 0;
                                if (formM.WEBConversationId == cb.ConversationId)
                                {
                                    cb.AudioIsRead = "1";
                                }
                                else
                                {
                                    cb.AudioIsRead = "0";
                                }
                                if (cb.msgid == "" || cb.msgid == null)
                                {
                                    cb.msgid = TxlConstants.ContactId + "_" + mb.seq + DateTime.Now.Millisecond;
                                }
                                lstCB.Add(cb);
                            }
                        }
                        catch (Exception ex)
                        {
                            // 一条消息出错只丢这一条：整批已经回执，其余消息照样入库、推给界面
                            LogHelper.ErrorLog(ex.ToString());
                        }
                    }
                    // All entries reach the main window together, in the order the server listed
                    // them. A message that threw above is simply missing from the list.
                    formM.PushOffLineMessage(3, lstCB, CurrentUser.ContactId, "0");
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged (a batch that cannot be read, for example).
                // Because the acknowledgement was sent before processing, the server is not told
                // about the failure here.
                LogHelper.ErrorLog(ex.ToString());
            }
        }
        /// <summary>
        /// A thin wrapper used by the video and type 12 branches. For example, "AQID" decodes to
        /// the bytes 1, 2 and 3.
        /// </summary>
        public static byte[] DecodeBase64(string result)
        {
            return Convert.FromBase64String(result);
        }
    }
}
