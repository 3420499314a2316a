/*
 * Handles an incoming batch of static-group messages: it parses the request bytes and at once
 * sends back an acknowledgement that lists the sequence number of each message in the batch. It
 * then blocks until the main form reports its page as loaded, converts each message into a
 * ChatBoxContent according to its numeric type, and hands it to the form through
 * PushContactMessage. Types 0 and 3 carry text, type 1 is written to an mp3 file, type 2 to an
 * image with a thumbnail, and types 10, 7 and 12 carry a JSON VideoModel. The code reads and
 * writes form state such as pageLoaded, WEBConversationId, dicFileMsg and frManager, and uses
 * GroupDAL, ContactDAL and LoginDAL lookups keyed by TxlConstants.ContactId or
 * CurrentUser.ContactId.
 */
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Model;
using IPILib.Controls;
using IPIProtocol.msg;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// Delivery handler for one request kind, built on BaseDataDeliver; it declares no fields of
    /// its own and works through the inherited formM, wsm and CurrentUser members.
    /// </summary>
    public class SendStaticGroupReqMsg : BaseDataDeliver
    {
        /// <summary>
        /// Passes every dependency straight to the base constructor and keeps no state of its own.
        /// </summary>
        public SendStaticGroupReqMsg(MainForm form, websocket.WSManager ws, CommonTxlManager ctm, Contract user) :
            base(form, ws, ctm, user)
        {

        }
        /// <summary>
        /// Runs on the calling thread and blocks it for at least two seconds, and for as long as
        /// the page is not loaded. The ack always goes out before any message is shown, so the
        /// caller is told of success even if every later message fails.
        /// </summary>
        public override void doDeliver(byte[] data)
        {
            try
            {
                SendStaticGroupMsgReq msgReq = new SendStaticGroupMsgReq();
                // Fills groupId, imCount and list from the raw body; if this throws, the outer
                // catch logs it and no ack is sent.
                msgReq.readBody(data);
                SendStaticGroupMsgRsp msgAck = new SendStaticGroupMsgRsp();
                msgAck.cmd = 33082;
                // Strips NUL padding for the ack, so a fixed-width "g1\0\0" becomes "g1". The
                // display code below uses msgReq.groupId.ToString() without this stripping.
                msgAck.groupId = msgReq.groupId.ToString().Replace("\0", "");
                // The array is sized from imCount rather than from list, so a list shorter than
                // imCount throws IndexOutOfRangeException before the ack is sent.
                msgAck.seqs = new int[msgReq.imCount];
                for (int i = 0; i < msgReq.imCount; i++)
                {
                    msgAck.seqs[i] = (int)msgReq.list[i].seq;
                }
                // Success is reported before any message has been handled.
                msgAck.result = 1;
                // Sending first means the acknowledgement does not wait on page loading or on the
                // per-message work below.
                this.wsm.send(msgAck);
                // Blocks this thread, polling once a second, until the main form sets pageLoaded to a
                // nonzero value. If it never does, the batch is never shown.
                while (this.formM.pageLoaded == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                // Adds a fixed two-second pause after the page reports loaded, before the first
                // message is pushed.
                System.Threading.Thread.Sleep(2000);
                // The type checks are independent ifs. A message whose type matches none of them
                // is skipped without notice. Each message has its own catch, so one that fails
                // does not lose the rest of the batch.
                foreach (GroupChatReqMsg msg in msgReq.list)
                {
                    try
                    {
                        // Type 0 decodes the payload bytes with Encoding.Default, whose code page
                        // depends on the runtime and the system, so both sides must agree on that
                        // encoding.
                        if (msg.type == 0)//文字消息
                        {

                            ChatBoxContent ct = new ChatBoxContent();
                            ct.Text = System.Text.Encoding.Default.GetString(msg.content);
                            ct.SendTime = DateTime.Now;
                            ct.ManagerId = Convert.ToInt64(msg.senderId);
                            ct.ConversationId = msgReq.groupId.ToString();
                            ct.Type = "0";
                            ct.msgid = msg.msgid;
                            ct.model = (int)msg.model;
                            ct.IsStaticGroup = "1";
                            // Reads the static-group flag for the conversation from the local
                            // database, keyed by TxlConstants.ContactId.
                            ct.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, ct.ConversationId);
                            // If GetContactById returns null, reading Name throws and the
                            // per-message catch drops this message.
                            ct.UserName = ContactDAL.GetContactById(Convert.ToInt64(ct.ManagerId), CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, ct.ConversationId);
                            // The member list is comma-separated, so "a,b" becomes ["a","b"]; an
                            // empty string still yields one empty element.
                            string[] str = members.Split(',');  //接收方
                            // The second argument is 1 for text and voice, 3 for image, type 3,
                            // and type 7, and 2 for types 10 and 12.
                            formM.PushContactMessage(ct.ManagerId.ToString(), 1, msg.content, ct, str, CurrentUser.ContactId, "1");
                            // flashTime runs only when the sender's model is 1; it is passed "0"
                            // here, and the audio length for voice and type 7.
                            if (ct.model == 1)
                            {
                                formM.flashTime(ct.msgid, "0");
                            }
                        }
                        if (msg.type == 1)//语音消息
                        {

                            DateTime now = DateTime.Now;
                            string timestamp = now.ToString("yyyyMMddHHmmss");
                            // The name is the timestamp to the second followed by
                            // Global.MakeSequence1(), which separates files created within the
                            // same second; the trailing + "" forces a string.
                            string fileName = timestamp + Global.MakeSequence1() + "";
                            // The final file is Audio\ + senderId + that name + ".mp3", under the
                            // application base directory.
                            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio\\" + msg.senderId + fileName + ".mp3");
                            // FileMode.OpenOrCreate does not truncate, so without this delete a
                            // longer older file of the same name would keep its trailing bytes
                            // after the new data.
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }
                            FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                            fs.Write(msg.content, 0, msg.content.Length);
                            fs.Dispose();
                            fs.Close();

                            ChatBoxContent cty = new ChatBoxContent();

                            // Text holds only the file name relative to the Audio folder, not the
                            // full path.
                            cty.Text = msg.senderId + fileName + ".mp3";
                            cty.SendTime = DateTime.Now;
                            cty.ManagerId = Convert.ToInt64(msg.senderId);
                            cty.ConversationId = msgReq.groupId.ToString();
                            cty.Type = "1";
                            cty.msgid = msg.msgid;
                            cty.model = (int)msg.model;
                            cty.IsStaticGroup = "1";
                            // Voice length comes from msg.second and is also passed to flashTime
                            // below.
                            cty.AudioTime = msg.second.ToString();
                            cty.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, cty.ConversationId);
                            cty.UserName = ContactDAL.GetContactById(Convert.ToInt64(cty.ManagerId), CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, cty.ConversationId);
                            string[] str = members.Split(',');
                            formM.PushContactMessage(cty.ManagerId.ToString(), 1, msg.content, cty, str, CurrentUser.ContactId, "1");
                            if (cty.model == 1)
                            {
                                formM.flashTime(cty.msgid, cty.AudioTime);
                            }
                        }
                        if (msg.type == 2)//图片信息
                        {

                            DateTime now = DateTime.Now;
                            string timestamp = now.ToString("yyyyMMddHHmmss");
                            string fileName = timestamp + Global.MakeSequence1() + "";
                            // The base path has no extension; CreateImageFromBytes returns the
                            // real path it wrote, and that path is used for loading and for the
                            // thumbnail.
                            string imageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + msg.senderId + fileName);
                            string path = ImageHelper.CreateImageFromBytes(imageFile, msg.content);
                            // The value returned from the sender-plus-name form becomes the
                            // bubble's Text.
                            string strimg = ImageHelper.CreateImageFromBytes1(msg.senderId + fileName, msg.content);
                            // Writes a thumbnail bounded by 250 and 400 into the same folder as
                            // the saved image.
                            ImageHelper.zoomauto(path, Path.GetDirectoryName(path), 250, 400);  //生成缩略图
                            ChatBoxContent ctx = new ChatBoxContent();

                            // Backslashes are converted to the platform separator before loading,
                            // so the path works where the separator differs.
                            Image img = Image.FromFile(path.Replace('\\', Path.DirectorySeparatorChar));

                            // Image.FromFile keeps its file locked until disposed, so the pixels
                            // are copied into a new Bitmap and the original is released at once.
                            Bitmap bitmap = new Bitmap(img);
                            img.Dispose();
                            // The decoded picture is attached at index 0 of the bubble.
                            ctx.AddForeignImage(0, bitmap);
                            ctx.Text = strimg;
                            ctx.ConversationId = msgReq.groupId.ToString();
                            ctx.ManagerId = Convert.ToInt64(msg.senderId);
                            ctx.IsStaticGroup = "1";
                            ctx.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, ctx.ConversationId);
                            ctx.UserName = ContactDAL.GetContactById(Convert.ToInt64(ctx.ManagerId), CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, ctx.ConversationId);
                            string[] str = members.Split(',');
                            ctx.Type = "2";
                            ctx.SendTime = DateTime.Now;
                            ctx.msgid = msg.msgid;
                            ctx.model = (int)msg.model;

                            // Unlike types 0 and 1, the sender is passed as
                            // msg.senderId.ToString() rather than ManagerId.
                            formM.PushContactMessage(msg.senderId.ToString(), 3, msg.content, ctx, str, CurrentUser.ContactId, "1");
                            if (ctx.model == 1)
                            {
                                formM.flashTime(ctx.msgid, "0");
                            }

                        }
                        // Handled like type 0: the payload is decoded as text, but it is pushed
                        // with kind 3 instead of 1.
                        if (msg.type == 3)//表情信息
                        {

                            ChatBoxContent ctx = new ChatBoxContent();
                            ctx.Text = System.Text.Encoding.Default.GetString(msg.content);
                            ctx.ConversationId = msgReq.groupId.ToString();
                            ctx.ManagerId = Convert.ToInt64(msg.senderId);
                            ctx.IsStaticGroup = "1";
                            ctx.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, ctx.ConversationId);
                            ctx.UserName = ContactDAL.GetContactById(Convert.ToInt64(ctx.ManagerId), CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, ctx.ConversationId);
                            string[] str = members.Split(',');
                            ctx.Type = "3";
                            ctx.SendTime = DateTime.Now;
                            ctx.msgid = msg.msgid;
                            ctx.model = (int)msg.model;
                            formM.PushContactMessage(msg.senderId.ToString(), 3, msg.content, ctx, str, CurrentUser.ContactId, "1");
                            if (ctx.model == 1)
                            {
                                formM.flashTime(ctx.msgid, "0");
                            }
                        }
                        // For type 10 the payload is a JSON VideoModel that describes a file to
                        // fetch, not the media itself.
                        if (msg.type == 10)//小视频消息
                        {

                            ChatBoxContent ctx = new ChatBoxContent();

                            ctx.ConversationId = msgReq.groupId.ToString();
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, ctx.ConversationId);

                            string[] strArr = members.Split(',');
                            // Only conversation ids without an underscore rebuild the member list.
                            // For example ["3_5","3_6"] joins to "3_5,3_6," then, with the comma
                            // trimmed and "3_" removed, to "5,6".
                            if (!ctx.ConversationId.Contains("_"))
                            {
                                string strII = "";
                                for (int i = 0; i < strArr.Length; i++)
                                {
                                    strII = strII + strArr[i] + ",";
                                }
                                // Split always returns at least one element, so strII ends with a
                                // comma here and removing one character cannot go negative.
                                strII = strII.Substring(0, strII.Length - 1);
                                strII = strII.Replace("3_", "");
                                ContactDAL.GetAllById(CurrentUser.ContactId, strII);
                            }
                            ctx.AudioTime = msg.second.ToString();
                            ctx.Type = "10";

                            string json = System.Text.Encoding.Default.GetString(msg.content);
                            JavaScriptSerializer jss = new JavaScriptSerializer();
                            // Malformed JSON makes Deserialize throw, and the per-message catch
                            // skips this message.
                            VideoModel vm = jss.Deserialize<VideoModel>(json);
                            string filesize = "";
                            // Casting to double avoids integer division. For example 500 gives
                            // "500.00 B", 1536 gives "1.50 K" and 3145728 gives "3.00 M"; a
                            // negative length falls into the B branch.
                            long bigLength = vm.fileLength;
                            if (bigLength < 1024)
                                filesize = bigLength.ToString("F2") + " B";
                            else if (bigLength >= 1024 && bigLength < 1048576)
                                filesize = (bigLength / (double)1024).ToString("F2") + " K";
                            else if (bigLength >= 1048576 && bigLength < 1073741824)
                                filesize = (bigLength / (double)1024 / (double)1024).ToString("F2") + " M";
                            else if (bigLength >= 1073741824)
                                filesize = (bigLength / (double)1024 / (double)1024 / (double)1024).ToString("F2") + " G";
                            ctx.filesize = filesize;
                            ctx.len = bigLength;
                            ctx.blockLength = vm.blockLength;
                            ctx.filename = vm.fileName;
                            // Uses the user's saved receive folder when set, otherwise
                            // BaseDirectory + "FileReceive", which relies on BaseDirectory ending
                            // with a separator.
                            string pathTem = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                            if (string.IsNullOrEmpty(pathTem))
                            {
                                pathTem = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                            }
                            // For this type, Text holds the destination folder rather than message
                            // text.
                            ctx.Text = pathTem;
                            ctx.ManagerId = msg.senderId;
                            ctx.UserName = ContactDAL.GetContactById(msg.senderId, CurrentUser.ContactId).Name;
                            ctx.SendTime = DateTime.Now;
                            ctx.msgid = msg.msgid;
                            // Model is forced to 0, so this type never calls flashTime.
                            ctx.model = 0;
                            ctx.IsStaticGroup = "1";
                            ctx.usertype = 0;
                            ctx.transtype = 0;
                            // Status 10 is set only for this type.
                            ctx.status = 10;
                            ctx.sourceid = vm.sourceid;
                            // The message counts as read at once when its conversation is the one
                            // currently shown in the form.
                            if (formM.WEBConversationId == ctx.ConversationId)
                            {
                                ctx.AudioIsRead = "1";
                            }
                            else
                            {
                                ctx.AudioIsRead = "0";

                            }
                            // The receive request copies transfer details from the JSON, but the
                            // sender comes from the message and the token from
                            // TxlConstants.MsgServerToken, cast to int.
                            FileTransmissionReq fileReconv = new FileTransmissionReq();
                            fileReconv.conversationId = ctx.ConversationId;
                            fileReconv.seq = vm.seq;
                            fileReconv.cmd = vm.cmd;
                            fileReconv.senderId = ctx.ManagerId;
                            fileReconv.sendTime = vm.sendTime;
                            fileReconv.blockLength = vm.blockLength;
                            fileReconv.fileLength = vm.fileLength;
                            fileReconv.fileName = vm.fileName;
                            fileReconv.opttype = vm.opttype;
                            fileReconv.sourceid = ctx.sourceid;
                            fileReconv.token = (int)TxlConstants.MsgServerToken;
                            // Dictionary.Add throws on a duplicate key, so a repeated sourceid
                            // keeps its first request.
                            if (!formM.dicFileMsg.ContainsKey(vm.sourceid.ToString()))
                            {
                                formM.dicFileMsg.Add(vm.sourceid.ToString(), fileReconv);
                            }

                            // frManager is called on every delivery, including a repeated
                            // sourceid.
                            formM.frManager.addFileReceive(fileReconv.sourceid + "", fileReconv);
                            // Pushed with kind 2 and the full member array.
                            formM.PushContactMessage(msg.senderId.ToString(), 2, msg.content, ctx, strArr, CurrentUser.ContactId, "1");

                        }
                        // A type 7 message is shown with Type "8", so the bubble type differs from
                        // the wire type.
                        if (msg.type == 7)//视频消息
                        {

                            ChatBoxContent ctx = new ChatBoxContent();

                            ctx.ConversationId = msgReq.groupId.ToString();
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, ctx.ConversationId);

                            string[] strArr = members.Split(',');
                            if (!ctx.ConversationId.Contains("_"))
                            {

                                string strII = "";
                                for (int j = 0; j < strArr.Length; j++)
                                {
                                    strII = strII + strArr[j] + ",";
                                }
                                strII = strII.Substring(0, strII.Length - 1);
                                strII = strII.Replace("3_", "");
                                ContactDAL.GetAllById(CurrentUser.ContactId, strII);
                            }
                            ctx.AudioTime = msg.second.ToString();
                            ctx.Type = "8";
                            string json = System.Text.Encoding.Default.GetString(msg.content);
                            JavaScriptSerializer jss = new JavaScriptSerializer();
                            VideoModel vm = jss.Deserialize<VideoModel>(json);
                            // Takes the video's file name without folder or extension as the thumbnail
                            // name, so "clips\abc.mp4" gives "abc" and "abc" stays "abc".
                            vm.PicFileName = Path.GetFileNameWithoutExtension(vm.fileName);
                            // contant carries the thumbnail as Base64. Invalid Base64 throws
                            // FormatException here, which is caught below and drops this message.
                            vm.bContant = DecodeBase64(vm.contant);
                            // The bubble keeps the transfer details so the full video can be
                            // requested later.
                            ctx.sourceid = vm.sourceid;
                            ctx.len = vm.fileLength;
                            ctx.blockLength = vm.blockLength;
                            ctx.filename = vm.fileName;
                            ctx.IsStaticGroup = "1";
                            // The thumbnail is saved under img using the video's base name, so two
                            // videos with the same base name share one thumbnail file.
                            string pic1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + vm.PicFileName);


                            string pic = ImageHelper.CreateImageFromBytes(pic1, vm.bContant);
                            string pic2 = ImageHelper.CreateImageFromBytes1(vm.PicFileName, vm.bContant);
                            // Writes a 250 by 400 bounded thumbnail next to the saved picture.
                            ImageHelper.zoomauto(pic, Path.GetDirectoryName(pic), 250, 400);  //生成缩略图
                            // After the picture is written, the Base64 text and its bytes are
                            // cleared from the model.
                            vm.contant = "";

                            vm.bContant = null;

                            // The same saved-folder lookup with the same FileReceive fallback as
                            // type 10; here it is stored as filePath.
                            string pathTem = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                            if (string.IsNullOrEmpty(pathTem))
                            {
                                pathTem = AppDomain.CurrentDomain.BaseDirectory + "FileReceive";
                            }
                            vm.filepath = pathTem;
                            // Text carries the thumbnail's base name, without extension.
                            ctx.Text = vm.PicFileName;
                            ctx.filePath = pathTem;
                            ctx.ManagerId = msg.senderId;
                            ctx.UserName = ContactDAL.GetContactById(msg.senderId, CurrentUser.ContactId).Name;
                            ctx.SendTime = DateTime.Now;
                            ctx.msgid = msg.msgid;
                            ctx.model = (int)msg.model;
                            ctx.AudioTime = msg.second.ToString();
                            if (formM.WEBConversationId == ctx.ConversationId)
                            {
                                ctx.AudioIsRead = "1";
                            }
                            else
                            {
                                ctx.AudioIsRead = "0";
                            }

                            // Pushed with kind 3, the same kind as images, together with the
                            // member array.
                            formM.PushContactMessage(msg.senderId.ToString(), 3, msg.content, ctx, strArr, CurrentUser.ContactId, "1");
                            if (ctx.model == 1)
                            {
                                formM.flashTime(ctx.msgid, ctx.AudioTime);
                            }

                        }
                        // Type 12 carries a JSON VideoModel whose Base64 contant is saved as a
                        // picture.
                        if (msg.type == 12)//图片找图小视频消息
                        {

                            ChatBoxContent ctx = new ChatBoxContent();

                            ctx.ConversationId = msgReq.groupId.ToString();
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, ctx.ConversationId);

                            string[] strArr = members.Split(',');
                            // When the id has no underscore, LSgroup becomes the looked-up contact
                            // names joined by commas; otherwise LSgroup is never set for this
                            // type.
                            if (!ctx.ConversationId.Contains("_"))
                            {
                                string strII = "";
                                for (int j = 0; j < strArr.Length; j++)
                                {
                                    strII = strII + strArr[j] + ",";
                                }
                                strII = strII.Substring(0, strII.Length - 1);
                                strII = strII.Replace("3_", "");
                                // For example, contacts named A and B give "A,B," and then "A,B"
                                // after the trim below.
                                List<Contract> contractList = ContactDAL.GetAllById(CurrentUser.ContactId, strII);
                                string strName = "";
                                for (int j = 0; j < contractList.Count; j++)
                                {
                                    strName = strName + contractList[j].Name + ",";
                                }
                                // If no contacts come back, strName stays empty.
                                strName = strName.TrimEnd(',');
                                ctx.LSgroup = strName;
                            }

                            // No duration is shown for this type.
                            ctx.AudioTime = "0";
                            ctx.Type = "12";
                            string json = System.Text.Encoding.Default.GetString(msg.content);
                            JavaScriptSerializer jss = new JavaScriptSerializer();
                            VideoModel vm = jss.Deserialize<VideoModel>(json);
                            vm.PicFileName = Path.GetFileNameWithoutExtension(vm.fileName);
                            vm.bContant = DecodeBase64(vm.contant);
                            ctx.sourceid = vm.sourceid;
                            ctx.len = vm.fileLength;
                            ctx.blockLength = vm.blockLength;
                            // Unlike type 7, the Base64 thumbnail text is kept on the bubble.
                            ctx.contant = vm.contant;
                            string pic1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + vm.PicFileName);
                            string pic = ImageHelper.CreateImageFromBytes(pic1, vm.bContant);
                            // Takes everything after the last backslash, so "C:\app\img\abc.jpg"
                            // gives "abc.jpg"; with no backslash, index1 is -1 and the whole
                            // string is kept.
                            int index1 = pic.LastIndexOf("\\");
                            ctx.filename = pic.Substring(index1 + 1, pic.Length - index1 - 1);
                            ImageHelper.zoomauto(pic, Path.GetDirectoryName(pic), 250, 400);  //生成缩略图

                            // The fallback folder here is img, not FileReceive; the result goes
                            // only to vm.filepath.
                            string pathTem = LoginDAL.GetFilePathById(TxlConstants.ContactId);
                            if (string.IsNullOrEmpty(pathTem))
                            {
                                pathTem = AppDomain.CurrentDomain.BaseDirectory + "img";
                            }
                            vm.filepath = pathTem;
                            ctx.Text = "";
                            ctx.ManagerId = msg.senderId;
                            ctx.UserName = ContactDAL.GetContactById(msg.senderId, CurrentUser.ContactId).Name;
                            ctx.SendTime = DateTime.Now;
                            ctx.msgid = msg.msgid;
                            ctx.model = (int)msg.model;
                            // The full-size image address is always under BaseDirectory
                            // FileReceive. It is built from ContactId and a millisecond timestamp
                            // with a fixed suffix, whatever folder the user has saved.
                            ctx.ytimgAddress = AppDomain.CurrentDomain.BaseDirectory + "FileReceive\\" + TxlConstants.ContactId.ToString() + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_原图.jpg";
                            if (formM.WEBConversationId == ctx.ConversationId)
                            {
                                ctx.AudioIsRead = "1";
                            }
                            else
                            {
                                ctx.AudioIsRead = "0";

                            }

                            // This type alone passes "0" as the last argument, and it passes
                            // ManagerId as the sender.
                            formM.PushContactMessage(ctx.ManagerId.ToString(), 2, msg.content, ctx, strArr, CurrentUser.ContactId, "0");
                            if (ctx.model == 1)
                            {
                                formM.flashTime(ctx.msgid, "0");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A message that fails is only logged; the rest of the batch is still shown.
                        LogHelper.ErrorLog(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure before the messages are shown is only logged, and the ack may
                // already have been sent.
                LogHelper.ErrorLog(ex.ToString());
            }
        }
        /// <summary>
        /// Thin wrapper over Convert.FromBase64String; invalid text throws FormatException and null
        /// throws ArgumentNullException.
        /// </summary>
        public static byte[] DecodeBase64(string result)
        {
            return Convert.FromBase64String(result);
        }
    }
}
