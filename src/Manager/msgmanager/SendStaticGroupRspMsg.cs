/*
 * Turns the server's reply to a static-group send into a chat entry. doDeliver first waits for the
 * main form to finish loading. It then checks the reply's result. If the result is 1, it builds a
 * ChatBoxContent from the pending request according to msg.type: 0 and 3 as text, 1 as an mp3 file
 * and 2 as an image file. It hands that item to formM with the group's member ids. A result other
 * than 1, or an exception while building the item, reports the request's msgid to ThreadpSendFail.
 * Request types other than 0 to 3 produce no entry and no failure.
 */
using System;
using VELLENO.Manager.websocket;
using IPIProtocol.msg;
using VELLENO.Manager;
using VELLENO.Model;
using IPILib.Controls;
using VELLENO.DAL;
using VELLENO.Helper;
using System.IO;
using System.Drawing;
using System.Text;

namespace VELLENO.Manager.msgmanager
{
    /// <summary>
    /// 发送消息
    /// </summary>
    public class SendStaticGroupRspMsg : BaseMsgDeliver
    {

        public SendStaticGroupRspMsg(MainForm form, WSManager ws, CommonTxlManager ctm, Contract user)
            : base(form, ws, ctm, user)
        { 
    
        }

        /// <summary>
        /// obj is read through dynamic, so a reply object without a result member throws at run
        /// time. That throw happens outside the inner try, so the outer catch only logs it and the
        /// message is never marked failed.
        /// </summary>
        public override void doDeliver(object obj, IMWaitReq msg)
        {
            try 
            {
                // Blocks this thread, polling once a second, until formM.pageLoaded is non-zero. The
                // handler never returns while it stays 0.
                while (formM.pageLoaded == 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }

                // With no matching request there is no msgid to mark as failed, so the reply is
                // only logged and dropped.
                if (msg == null)
                {
                    LogHelper.ErrorLog("消息发送响应消息没有找到指定的请求....");

                    return;
                }
                // Only a result of exactly 1 counts as success; 0 and every other value take the
                // ThreadpSendFail branch below.
                if (((dynamic)obj).result == 1)
                {
                    try
                    {
                        ChatBoxContent item = new ChatBoxContent();
                        if (msg.type == 0)
                        {
                            // The bytes are decoded with the machine's default encoding, so text
                            // survives only if it was encoded the same way when sent.
                            item.Text = Encoding.Default.GetString(msg.Bcontent);
                            item.SendTime = DateTime.Now;
                            // managerId is parsed as a 32-bit integer; a non-numeric or
                            // out-of-range value throws here, and the inner catch marks the
                            // message as failed.
                            item.ManagerId = Convert.ToInt32(msg.managerId);
                            item.ConversationId = msg.conversationId;
                            item.Type = "0";
                            item.msgid = msg.msgid;
                            item.model = msg.model;
                            item.IsStaticGroup = "1";
                            item.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, msg.conversationId);
                            item.UserName=VELLENO.DAL.ContactDAL.GetContactById(Convert.ToInt64(msg.managerId),CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, item.ConversationId);
                            // The group's member ids come back as one comma-separated string; an
                            // empty string still yields a single empty element, not an empty
                            // array.
                            string[] rs = members.Split(',');
                            // A message in the conversation currently open in the form
                            // (WEBConversationId) is marked read ("1"); any other conversation
                            // gets "0".
                            if (formM.WEBConversationId == item.ConversationId)
                            {
                                item.AudioIsRead = "1";
                            }
                            else
                            {
                                item.AudioIsRead = "0";
                            }
                            // Text (type 0) and audio (type 1) pass 1 as the second argument,
                            // while images (type 2) and type 3 pass 3.
                            formM.PushContactMessage2(item.ManagerId.ToString(), 1, msg.Bcontent, item, rs, CurrentUser.ContactId, msg);
                            // flashTime is called only for model 1; audio passes its duration,
                            // every other type passes "0".
                            if (item.model == 1)
                                formM.flashTime(item.msgid, "0");
                        }
                        if (msg.type == 1)
                        {
                            // The file name is a 14-digit yyyyMMddHHmmss timestamp plus a sequence
                            // value. Prefixed with managerId, sender 12 gives "12" + timestamp +
                            // sequence + ".mp3".
                            string name1 = System.DateTime.Now.ToString("yyyyMMddHHmmss") + Global.MakeSequence1();
                            // The file goes into an Audio folder under the application base
                            // directory. FileStream does not create folders, so a missing Audio
                            // folder throws and the message is marked failed.
                            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio\\" + msg.managerId + name1 + ".mp3");
                            // OpenOrCreate does not truncate an existing file, so an older file
                            // that is longer would leave stale bytes after the new audio; deleting
                            // it first prevents that.
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }
                            FileStream f = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                            f.Write(msg.Bcontent, 0, msg.Bcontent.Length);
                            f.Dispose();
                            f.Close();
                            // Only the file name is stored, not the full path, so readers of Text
                            // must resolve it against the Audio folder.
                            item.Text = msg.managerId + name1 + ".mp3";
                            item.SendTime = DateTime.Now;
                            item.ManagerId = Convert.ToInt32(msg.managerId);
                            item.ConversationId = msg.conversationId;
                            item.Type = "1";
                            item.msgid = msg.msgid;
                            item.model = msg.model;
                            item.IsStaticGroup = "1";
                            item.AudioTime = msg.second.ToString();
                            item.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, msg.conversationId);
                            item.UserName=VELLENO.DAL.ContactDAL.GetContactById(Convert.ToInt64(msg.managerId),CurrentUser.ContactId).Name;

                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, item.ConversationId);
                            string[] rs = members.Split(',');
                            formM.PushContactMessage2(item.ManagerId.ToString(), 1, msg.Bcontent, item, rs, CurrentUser.ContactId, msg);
                            if (item.model == 1)
                                formM.flashTime(item.msgid, item.AudioTime);
                        }
                        if (msg.type == 2)
                        {
                            string name1 = System.DateTime.Now.ToString("yyyyMMddHHmmss") + Global.MakeSequence1().ToString();
                            // Two image files are written: path1 under the img folder, and a
                            // second one from CreateImageFromBytes1. The path returned for the
                            // second file becomes Text.
                            string path1 = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img\\" + msg.managerId + name1);
                            string path = ImageHelper.CreateImageFromBytes(path1, msg.Bcontent);
                            string image1Path = ImageHelper.CreateImageFromBytes1(msg.managerId + name1, msg.Bcontent);
                            // zoomauto is given the first file's path, its folder and the bounds
                            // 250 and 400 before that file is loaded for display.
                            ImageHelper.zoomauto(path, System.IO.Path.GetDirectoryName(path), 250d, 400d);
                            // Image.FromFile keeps the file locked until disposed, so the picture
                            // is copied into a new Bitmap and the loaded image released, leaving
                            // the file free.
                            Image image1 = Image.FromFile(path.Replace('\\', Path.DirectorySeparatorChar));
                            Image image2 = new Bitmap(image1);
                            image1.Dispose();
                            item.AddForeignImage(0, image2);
                            item.Text = image1Path;
                            item.ConversationId = msg.conversationId;
                            item.ManagerId = Convert.ToInt32(msg.managerId);
                            item.IsStaticGroup = "1";
                            item.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, msg.conversationId);
                            item.UserName=VELLENO.DAL.ContactDAL.GetContactById(Convert.ToInt64(msg.managerId),CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, item.ConversationId);
                            string[] rs = members.Split(',');
                            item.Type = "2";
                            item.SendTime = DateTime.Now;
                            item.msgid = msg.msgid;
                            item.model = msg.model;
                            if (formM.WEBConversationId == item.ConversationId)
                            {
                                item.AudioIsRead = "1";
                            }
                            else
                            {
                                item.AudioIsRead = "0";
                            }
                            formM.PushContactMessage2(msg.managerId, 3, msg.Bcontent, item, rs, CurrentUser.ContactId, msg);
                            if (item.model == 1)
                                formM.flashTime(item.msgid, "0");
                        }
                        if (msg.type == 3)
                        {
                            // Type 3 is decoded and pushed like text but uses the image-style
                            // arguments.
                            item.Text = Encoding.Default.GetString(msg.Bcontent);
                            item.ConversationId = msg.conversationId;
                            item.ManagerId = Convert.ToInt32(msg.managerId);
                            item.IsStaticGroup = "1";
                            item.LSgroup = GroupDAL.GetIsStaticGroup(TxlConstants.ContactId, msg.conversationId);
                            item.UserName=VELLENO.DAL.ContactDAL.GetContactById(Convert.ToInt64(msg.managerId),CurrentUser.ContactId).Name;
                            string members = GroupDAL.GetMembersById(TxlConstants.ContactId, item.ConversationId);
                            string[] rs = members.Split(',');
                            item.Type = "3";
                            item.SendTime = DateTime.Now;
                            item.msgid = msg.msgid;
                            item.model = msg.model;
                            if (formM.WEBConversationId == item.ConversationId)
                            {
                                item.AudioIsRead = "1";
                            }
                            else
                            {
                                item.AudioIsRead = "0";
                            }
                            formM.PushContactMessage2(msg.managerId, 3, msg.Bcontent, item, rs, CurrentUser.ContactId, msg);
                            if (item.model == 1)
                                formM.flashTime(item.msgid, "0");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any failure after a successful result, such as file I/O, a lookup or
                        // parsing, is logged and the request's msgid is reported as failed.
                        LogHelper.ErrorLog(ex.ToString());
                        formM.ThreadpSendFail(null, null, null, msg.msgid);
                    }
                }
                else
                {
                    formM.ThreadpSendFail(null, null, null, msg.msgid);
                }
            }
            catch (System.Exception ex)
            {
                // Reached only for failures outside the inner block, such as the dynamic result
                // read, and these are logged without marking the message failed.
                LogHelper.ErrorLog(ex.ToString());
            }
        }
    }

}
