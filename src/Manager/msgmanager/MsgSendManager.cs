/*
 * Builds outgoing instant-messaging protocol requests and hands each one to the single WSManager
 * that the constructor creates, after registering handlers for incoming command numbers on that
 * same manager. Each send method stamps a command number and a fresh sequence from
 * Global.MakeSequence, and usually the server token from TxlConstants, then passes the request to
 * a matching wsm method. One-to-one sends build the conversation id from the two contact ids with
 * the smaller number first, while group sends use the given id or get one from GetConversationId.
 * Image and audio sends read a file from disk, turn it into bytes, serialize the request with
 * writeBody and pass both bytes and request to wsm. Top and recall requests are stored in
 * wsm.dicReq under their sequence text before they are sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VELLENO.DAL;
using VELLENO.Helper;
using VELLENO.Manager.websocket;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.MessageProtocol;
using IPIProtocol.msg;
using System;
using System.Drawing;
using System.IO;

namespace VELLENO.Manager.msgmanager
{
    public class MsgSendManager
    {
        /// <summary>
        /// Created in the constructor and public, so other code can reach the same connection;
        /// every send in this class goes through it.
        /// </summary>
        public WSManager wsm;
        private CommonTxlManager txlmanager;
        /// <summary>
        /// Used for its dicTempFile store of pending file sends and for the msgManager that
        /// getMsgToken retries through.
        /// </summary>
        private MainForm formM;
        /// <summary>
        /// ContactId becomes managerId and the first "3_" recipient of one-to-one sends, and Phone
        /// seeds generated MD5 conversation ids.
        /// </summary>
        public Contract CurrentUser;
        /// <summary>
        /// Read and extended only by GetConversationId, where it decides whether a webguid may
        /// still receive a new id.
        /// </summary>
        private List<string> usedWebGuids;
        /// <summary>
        /// Every receiver gets the same form, wsm, manager and user. Each is keyed by the decimal
        /// text of its command number, since "" + 265 yields "265". Four of them (312, 313, 314 and
        /// 281) are registered through adddicDataReceiver instead of adddicMsgReceiver.
        /// </summary>
        public MsgSendManager(MainForm form, CommonTxlManager manager, Contract user)
        {
            this.txlmanager = manager;
            formM = form;
            CurrentUser = user;
            // Must be created before the registrations below, because each one is added to this
            // instance and each receiver is also given it.
            wsm = new WSManager(form, manager);
            wsm.adddicMsgReceiver("" + 265, new ServerSendMsgReceiver(form, wsm, manager, user));// 收到的im消息单聊
            wsm.adddicMsgReceiver("" + 1276, new PhoneBookNoticePushReceiver(form, wsm, manager, user));// 任务下发
            wsm.adddicMsgReceiver("" + 33032, new ClientSendRspReceiver(form, wsm, manager, user));//发送im消息单聊
            wsm.adddicMsgReceiver("" + 33079, new MediaClientSendRspReceiver(form, wsm, manager, user));//发送im消息单聊
            wsm.adddicMsgReceiver("" + 261, new ContactUpdateNoticeReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 260, new StateChangeNoticeReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33066, new StatusBatchNoticeReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33043, new TempGroupChangRspReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 275, new TempGroupChangeReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 328, new TempGroupFullReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 279, new TempGroupCreateReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 291, new FileTransmissionReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 292, new FileServerTransmissionReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33059, new FileTransmissionRspReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33060, new FileServerTransmissionRspReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 290, new FileOptedOtherClient(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 301, new ReceiverVedioRsp(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33061, new TempFileRsp(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 315, new ReadStatusReq(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 316, new ReadStatusOffReq(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 321, new GropOnTemReq(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33089, new GropOnTemRspA(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 268, new RadiateReqReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33031, new RadiateRspReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33092, new IsTopRspReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 325, new IsTopReqReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 326, new synIsTopReqReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 33097, new RecallMsgRspReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 330, new RecallMsgReqReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 331, new OfflineRecallMsgReqReceiver(form, wsm, manager, user));
            wsm.adddicMsgReceiver("" + 327, new StaticGroupFullReqReceiver(form, wsm, manager, user));
            wsm.adddicDataReceiver("" + 312, new MediaServerSendReceiver(form, wsm, manager, user));
            wsm.adddicDataReceiver("" + 313, new OfflineServerMsgReceiver(form, wsm, manager, user)); //收到离线消息
            wsm.adddicMsgReceiver("" + 33062, new ChangeGroServerMsgReceiver(form, wsm, manager, user));//变更固定群组
            wsm.adddicMsgReceiver("" + 294, new ChangeGroServerMsgReqReceiver(form, wsm, manager, user));//变更固定群组
            wsm.adddicMsgReceiver("" + 33082, new SendStaticGroupRspMsg(form, wsm, manager, user));
            wsm.adddicDataReceiver("" + 314, new SendStaticGroupReqMsg(form, wsm, manager, user));
            wsm.adddicDataReceiver("" + 281, new SendStaticGroupXTReqMsg(form, wsm, manager, user));
        }
        /// <summary>
        /// Sends a request carrying only a command number and a sequence, with no token or contact
        /// ids.
        /// </summary>
        public void sendLineStatus()
        {
            LineStatusReq req = new LineStatusReq();
            req.cmd = 298;
            // Convert.ToInt32 throws instead of wrapping if the sequence falls outside the int
            // range; every other send here converts its sequence in the same way.
            req.seq = Convert.ToInt32(Global.MakeSequence());
            this.wsm.sendLineStatus(req);
        }
        /// <summary>
        /// Re-sends a file message kept in formM.dicTempFile under sourceid, using its stored
        /// bytes, request and contact list; an unknown sourceid sends nothing.
        /// </summary>
        public void sendFileTempMsg(long sourceid)
        {
            if (formM.dicTempFile.ContainsKey(sourceid))
            {
                byte[] databyte = formM.dicTempFile[sourceid].data;
                MediaImClientReq req = formM.dicTempFile[sourceid].req;
                string[] Qcontacts = formM.dicTempFile[sourceid].Qcontacts;
                // The three trailing empty strings fill name and guid parameters that a temporary
                // resend does not use.
                this.wsm.sendTempDataGroMsg(databyte, req, "", Qcontacts,"","","");
            }
        }
        public void sendFileTransmission(FileTransmissionReq req, string msgid)
        {
            this.wsm.sendFileTransmission(req, msgid);
        }
        /// <summary>
        /// Returns the token from wsm, and while that is empty it sleeps one second and asks
        /// formM.msgManager again, blocking the calling thread. If formM.msgManager is this
        /// instance, the wait repeats until a token arrives. A null token is not equal to "" and is
        /// returned at once.
        /// </summary>
        public string getMsgToken()
        {
            string Token = this.wsm.getMsgToken();
            if (Token == "")
            {
                Thread.Sleep(1000);
                Token = formM.msgManager.getMsgToken();
            }
            return Token;
        }
        public void sendFileServerTransmissionReq(FileServerTransmissionReq req)
        {
            this.wsm.sendFileServerTransmissionReq(req);
        }
        public void initConnect()
        {
            wsm.initConnect();
        }
        /// <summary>
        /// Sends a read receipt for msgid to the readers stored for this message and conversation,
        /// or to the comma-separated members when no stored list exists.
        /// </summary>
        public void SendReadStatus(string msgid, string members, string type, string ConversationId)
        {
            MsgReadedReq item = new MsgReadedReq();
            item.cmd = 315;
            item.seq = Convert.ToInt32(Global.MakeSequence());
            item.token = Convert.ToInt32(TxlConstants.MsgServerToken);
            // An empty result means no saved read-status recipients, so the caller's member list
            // is used. For example, "12,34" becomes the two recipients "12" and "34".
            string ReadId = MsgChatDAL.GetReadStatusId(TxlConstants.ContactId, msgid, ConversationId);
            if (ReadId == "")
            {
                item.recipientIds = members.Split(',');
            }
            else
            {
                item.recipientIds = ReadId.Split(',');
            }
            item.sendId = TxlConstants.ContactId.ToString();
            item.msgId = msgid;
            // isReaded and type are always 0 here, so only msgId, recipients and conversation tell
            // one receipt from another.
            item.isReaded = 0;
            item.type = 0;
            item.reciveTime = System.DateTime.Now;
            // type must be numeric text, or Convert.ToInt32 throws before anything is sent.
            item.grouptype = Convert.ToInt32(type);
            item.conversationId = ConversationId;
            this.wsm.sendReadStatus(item);
        }
        /// <summary>
        /// Sends the same content to all contacts in batches of at most 1000 recipient ids, one
        /// sendRadiate call per batch. The same item is refilled for each batch, with a new
        /// sequence each time.
        /// </summary>
        public void sendRadiateS(List<Contract> lstCon, string type, string content)
        {
            SendRadiateReqcs item = new SendRadiateReqcs();
            // With 2500 contacts listCount is 3 and listCountEnd is 500, so the batches hold 1000,
            // 1000 and 500 ids. With an exact multiple such as 2000, listCount is still 3 and the
            // last batch is an empty array. With no contacts, one send goes out with no
            // recipients.
            int listCount = lstCon.Count / 1000 + 1;
            int listCountEnd = lstCon.Count % 1000;
            for (int i = 0; i < listCount; i++)
            {
                if (listCount == 1)
                {
                    item.recipientIds = new string[lstCon.Count];
                }
                else
                {
                    if (i < listCount - 1)
                    {
                        item.recipientIds = new string[1000];
                    }
                    else
                    {
                        item.recipientIds = new string[listCountEnd];
                    }
                }
                for (int j = 0; j < item.recipientIds.Length; j++)
                {
                    // Batch i covers list indexes i*1000 up to i*1000 plus the batch length minus
                    // one, so the second batch reads contacts 1000 to 1999.
                    item.recipientIds[j] = lstCon[j + i * 1000].ContactId.ToString();
                }

                item.cmd = 263;
                item.seq = Convert.ToInt32(Global.MakeSequence());
                item.content = content;
                item.type = Convert.ToInt32(type);
                item.token = Convert.ToInt32(TxlConstants.MsgServerToken);
                item.senderId = TxlConstants.ContactId;
                this.wsm.sendRadiate(item);
            }
        }
        /// <summary>
        /// Sends a top or reminder change for a conversation and records it in wsm.dicReq under its
        /// sequence text before sending.
        /// </summary>
        public void sendIsTop(string conversationId, string topType)
        {
            sendTopReq item = new sendTopReq();
            item.cmd = 324;
            item.seq = Convert.ToInt32(Global.MakeSequence());
            item.conversationId = conversationId;
            // "2" keeps topType 2 and sets reminedStatus 1, while "3" is sent as topType 2 with
            // reminedStatus 0. Any other value goes out unchanged and reminedStatus keeps its
            // default.
            if (topType == "2")
            {
                item.reminedStatus = 1;
            }
            if (topType == "3")
            {
                topType = "2";
                item.reminedStatus = 0;
            }
            item.topType = Convert.ToInt32(topType);
            IMWaitReq waitReq = new IMWaitReq();
            waitReq.sendIsTop = item;
            // The lock is taken on dicReq itself, so it excludes only code that locks the same
            // object. The entry is added before send, so it already exists when the request
            // leaves.
            lock (this.wsm.dicReq)
            {
                this.wsm.dicReq.Add(item.seq.ToString(), waitReq);
            }
            this.wsm.send(item);
        }
        /// <summary>
        /// Asks to recall msgId in a conversation for the given members, using the same
        /// register-then-send pattern as sendIsTop.
        /// </summary>
        public void recallSend(string conId, string msgId, long[] members)
        {
            RecallReq item = new RecallReq();
            item.cmd = 329;
            item.seq = Convert.ToInt32(Global.MakeSequence());
            item.conversationId = conId;
            item.msgId = msgId;
            item.members = members;
            IMWaitReq waitReq = new IMWaitReq();
            waitReq.recallreq = item;
            lock (this.wsm.dicReq)
            {
                this.wsm.dicReq.Add(item.seq.ToString(), waitReq);
            }
            this.wsm.send(item);
        }
        /// <summary>
        /// Sends content with a null recipient list and, unlike sendRadiateS, sets no token.
        /// </summary>
        public void sendRadiateS1(string type, string content)
        {
            SendRadiateReqcs item = new SendRadiateReqcs();
            item.recipientIds = null;
            item.cmd = 263;
            item.seq = Convert.ToInt32(Global.MakeSequence());
            item.content = content;
            item.type = Convert.ToInt32(type);
            item.senderId = TxlConstants.ContactId;
            this.wsm.sendRadiate(item);
        }

        /// <summary>
        /// Sends a text message to one contact. The conversation id is the two contact ids joined
        /// by "_" with the smaller number first, so 42 and 7 give "7_42" from either side.
        /// </summary>
        public void PrepareSendingMsgPeo(string content, string MycontactId, string contactId, string FriendName, string msgId, string model)
        {
            try
            {
                ImMessageReq item = new ImMessageReq();
                item.cmd = 264;
                item.content = content;
                item.seq = Convert.ToInt32(Global.MakeSequence());
                // Qcontacts holds the plain ids passed to wsm, while recipientIds uses the "3_"
                // prefix and takes the first id from CurrentUser, not from MycontactId.
                string[] Qcontacts = new string[]{ MycontactId, contactId};
                string[] recipientIds = new string[] {"3_"+this.CurrentUser.ContactId.ToString(),"3_" + contactId};
                string conversation = "";
                // Both ids are compared as integers, so non-numeric text throws here and the catch
                // below ends the send.
                if (Convert.ToInt32(MycontactId) < Convert.ToInt32(contactId))
                {
                    conversation = MycontactId + "_" + contactId;
                }
                else
                {
                    conversation = contactId + "_" + MycontactId;
                }
                long conversationCurrentId;
                // Both outcomes assign the current user's id, so the result does not change
                // managerId.
                if (MsgSessionHelper.IsExistConversation(conversation, out conversationCurrentId, Qcontacts, this.CurrentUser))
                {
                    item.managerId = Convert.ToInt32(this.CurrentUser.ContactId);
                }
                else
                {
                    item.managerId = Convert.ToInt32(this.CurrentUser.ContactId);
                }
                item.conversationId = conversation;
                item.conversationIdNew = "";
                item.recipientIds = recipientIds;
                item.token = Convert.ToInt32(TxlConstants.MsgServerToken);
                item.msgid = msgId;
                item.model = Convert.ToInt32(model);
                this.wsm.sendMsg(item, Qcontacts, FriendName,"","");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Sends a text message to a group given as comma-separated contact ids; unlike the
        /// one-to-one version it has no catch, so errors reach the caller.
        /// </summary>
        public void PrepareSendingMsgGroup(string conversation, string webguid, string content, string contactId, string MycontactId, string discussGroupName, string msgid, string model)
        {
            ImMessageReq item = new ImMessageReq();
            item.cmd = 264;
            item.content = content;
            item.seq = Convert.ToInt32(Global.MakeSequence());
            string[] Qcontacts = contactId.Split(',');
            // Each id gets the "3_" prefix, so "5,9" becomes "3_5" and "3_9", while Qcontacts
            // keeps the plain ids.
            string[] recipientIds = Qcontacts.Select(x => "3_" + x).ToArray();
            long conversationCurrentId;
            // Runs on the caller's conversation value, before GetConversationId may replace an
            // empty one.
            if (MsgSessionHelper.IsExistConversation(conversation, out conversationCurrentId, Qcontacts, this.CurrentUser))
            {
                item.managerId = Convert.ToInt32(this.CurrentUser.ContactId);
            }
            else
            {
                item.managerId = Convert.ToInt32(this.CurrentUser.ContactId);
            }
            // A non-empty conversation is kept; an empty one is swapped for a generated id under
            // the rules of GetConversationId.
            conversation = GetConversationId(conversation, webguid);
            item.conversationId = conversation;
            item.conversationIdNew = "";
            item.recipientIds = recipientIds;
            item.token = Convert.ToInt32(TxlConstants.MsgServerToken);
            item.msgid = msgid;
            item.model = Convert.ToInt32(model);
            this.wsm.sendMsg(item, Qcontacts, "", discussGroupName,webguid);
        }
        /// <summary>
        /// Sends an image file to one contact as a type 2 media request, with the conversation id
        /// built as in PrepareSendingMsgPeo.
        /// </summary>
        public void SendImagePeo(string ImageAddress, string MycontactId, string contactId, string FriendName, string msgid, string model)
        {
            FileStream fileStream = new FileStream(ImageAddress, FileMode.Open, FileAccess.Read);
            // Image.FromStream needs its stream to stay open while the image is in use, so the
            // image and then the stream are disposed only after both ImageToBytes calls.
            Image image = Image.FromStream(fileStream);
            MediaImClientReq item = new MediaImClientReq();
            item.cmd = 311;
            // The image is encoded once for content and a second time below for count, so count is
            // the length of the second encoding.
            item.content = ImageHelper.ImageToBytes(image);
            item.seq =Convert.ToUInt32(Global.MakeSequence());
            string[] Qcontacts = new string[] { MycontactId, contactId };
            string[] recipientIds = new string[] { "3_" + this.CurrentUser.ContactId.ToString(),"3_" + contactId };
            string conversation = "";
            if (Convert.ToInt32(MycontactId) < Convert.ToInt32(contactId))
            {
                conversation = MycontactId + "_" + contactId;
            }
            else
            {
                conversation = contactId + "_" + MycontactId;
            }
            long conversationCurrentId;
            if (MsgSessionHelper.IsExistConversation(conversation, out conversationCurrentId, Qcontacts, this.CurrentUser))
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId);
            }
            else
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId); 
            }
            item.conversationId = conversation;
            // The type is always marked "jpg" and second 0, whatever the file's actual format.
            item.imgType = "jpg";
            item.idCount = recipientIds.Length;
            item.second = 0;
            item.type = 2;
            item.recipientIds = recipientIds;
            item.count = ImageHelper.ImageToBytes(image).Length;
            image.Dispose();
            fileStream.Dispose();
            item.token = Convert.ToUInt32(TxlConstants.MsgServerToken);
            item.msgid = msgid;
            item.model = Convert.ToUInt32(model);
            // Keeps only the file name after the last backslash. A path with no backslash gives -1
            // + 1 = 0 and is kept whole.
            ImageAddress = ImageAddress.Substring(ImageAddress.LastIndexOf('\\') + 1);
           
            byte[] bytes = item.writeBody();
            this.wsm.sendDataPeoMsg(bytes, item, ImageAddress, Qcontacts, FriendName);
        }
        /// <summary>
        /// Group version of SendImagePeo: recipients come from the comma list with "3_" prefixes,
        /// and an empty conversation is resolved through GetConversationId.
        /// </summary>
        public void SendImgGro(string conversation, string webguid, string ImageAddress, string MycontactId, string contactId, string discussGroupName, string msgid, string model)
        {
            FileStream fileStream = new FileStream(ImageAddress, FileMode.Open, FileAccess.Read);
            Image image = Image.FromStream(fileStream);
            MediaImClientReq item = new MediaImClientReq();
            item.cmd = 311;
            item.content = ImageHelper.ImageToBytes(image);
            item.seq = Convert.ToUInt32(Global.MakeSequence());
            string[] Qcontacts = contactId.Split(',');
            string[] recipientIds = Qcontacts.Select(x => "3_" + x).ToArray();
            long conversationCurrentId;
            if (MsgSessionHelper.IsExistConversation(conversation, out conversationCurrentId, Qcontacts, this.CurrentUser))
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId);
            }
            else
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId);
            }
            conversation = GetConversationId(conversation, webguid);
            item.conversationId = conversation;
            item.imgType = "jpg";
            item.idCount = recipientIds.Length;
            item.second = 0;
            item.type = 2;
            item.count = ImageHelper.ImageToBytes(image).Length;
            // The image and its stream are released only after the second ImageToBytes call, since
            // Image.FromStream needs its stream to stay open while the image is used.
            image.Dispose();
            fileStream.Dispose();
            item.recipientIds = recipientIds;
            item.token = Convert.ToUInt32(TxlConstants.MsgServerToken);
            item.msgid = msgid;
            item.model = Convert.ToUInt32(model);
            byte[] bytes = item.writeBody();
            // Shortening the path after writeBody has no effect on the serialized bytes, because
            // the path is never stored in item.
            ImageAddress = ImageAddress.Substring(ImageAddress.LastIndexOf('\\') + 1);
            this.wsm.sendDataGroMsg(bytes, item, ImageAddress, Qcontacts, "", discussGroupName,webguid);
        }

        /// <summary>
        /// Sends a type 1 change that adds the listed contacts to a conversation, wrapped in a
        /// one-item list under command 275. The item and the wrapper each get their own sequence.
        /// </summary>
        public void OnAddGroupItems(string ConversationId, string AddContact, string MycontactId, string AllContact, string DiscussGroupName, string groupType)
        {
            TempGroupChangeItem req = new TempGroupChangeItem();
            req.seq = Global.MakeSequence();
            req.type = 1;
            req.conversationId = ConversationId;
            // Two-digit year, month, day, hour, minute and second, giving 12 digits with no
            // separators.
            req.sendTime = System.DateTime.Now.ToString("yyMMddHHmmss");
            string[] changecontacts = AddContact.Split(',');
            string[] allcontacts = AllContact.Split(',');
            int[] targetId = new int[changecontacts.Length];
            // Entries that int.TryParse rejects, such as an empty piece from a trailing comma,
            // become 0 instead of throwing.
            for (int i = 0; i < changecontacts.Length; i++)
            {
                int.TryParse(changecontacts[i], out targetId[i]);
            }
            string sendtype = "1";
            req.targetId = targetId;
            req.senderId = Convert.ToInt32(MycontactId);
            // Recipients here are the plain ids from AllContact, without the "3_" prefix that
            // ChangeGroMsg adds.
            req.recipientIds = allcontacts;
            req.imGroupName = DiscussGroupName;
            req.imGroupNameType = Convert.ToInt32(groupType);
            TempGroupChangeReq changereq = new TempGroupChangeReq();
            changereq.cmd = 275;
            changereq.token = TxlConstants.MsgServerToken;
            changereq.seq = Global.MakeSequence();
            List<TempGroupChangeItem> list = new List<TempGroupChangeItem>();
            list.Add(req);
            changereq.list = list;
            wsm.sendGroupItemChangeMsg(changereq, req, sendtype);
        }

        /// <summary>
        /// Sends a removal change built like OnAddGroupItems, where the type tells leaving apart
        /// from removing others.
        /// </summary>
        public void OnQuitGroupItems(string ConversationId, string AddContact, string MycontactId, string AllContact, string DiscussGroupName, string groupType)
        {
            TempGroupChangeItem req = new TempGroupChangeItem();
            string sendtype = "";
            // Type 3 applies only when AddContact is exactly MycontactId. With MycontactId "42",
            // "42" gives 3, but "42,7" gives 2 even though it includes the sender.
            if (AddContact == MycontactId)
            {
                sendtype = "3";
                req.type = 3;
            }
            else
            {
                sendtype = "2";
                req.type = 2;
            }
            string[] changecontacts = AddContact.Split(',');
            string[] allcontacts = AllContact.Split(',');
            req.seq = Global.MakeSequence();
            req.conversationId = ConversationId;
            req.sendTime = System.DateTime.Now.ToString("yyMMddHHmmss");
            int[] targetId = new int[changecontacts.Length];
            for (int i = 0; i < changecontacts.Length; i++)
            {
                int.TryParse(changecontacts[i], out targetId[i]);
            }
            req.targetId = targetId;
            req.senderId = Convert.ToInt32(MycontactId);
            req.recipientIds = allcontacts;
            req.imGroupName = DiscussGroupName;
            req.imGroupNameType = Convert.ToInt32(groupType);
            TempGroupChangeReq changereq = new TempGroupChangeReq();
            changereq.cmd = 275;
            changereq.token = TxlConstants.MsgServerToken;
            changereq.seq = Global.MakeSequence();
            List<TempGroupChangeItem> list = new List<TempGroupChangeItem>();
            list.Add(req);
            changereq.list = list;
            wsm.sendGroupItemChangeMsg(changereq, req, sendtype);
        }
        /// <summary>
        /// Asks to create a group with the listed members. managerId is passed to
        /// sendGroupCreateMsg and is not put in the request.
        /// </summary>
        public void CreateGroup(string groupName, string member, string managerId)
        {
            CreateGroupReq req = new CreateGroupReq();
            req.cmd = 276;
            req.seq = Global.MakeSequence();
            req.groupName = groupName;
            req.token = Convert.ToInt32(TxlConstants.MsgServerToken);
            string[] members = member.Split(',');
            req.members = new int[members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                // Unlike the TryParse used for group changes, Convert.ToInt32 throws on any
                // non-numeric or empty entry, so nothing is sent.
                req.members[i] = Convert.ToInt32(members[i]);
            }
            wsm.sendGroupCreateMsg(req, req.members, groupName,managerId);
        }
        /// <summary>
        /// Sends a membership change for a group whose id must parse as a long.
        /// </summary>
        public void ChangeGroupPeo(string groupId, string groupName, string members, string type)
        {
            GroupInviteReq req = new GroupInviteReq();
            req.cmd = 280;
            req.seq = (int)Global.MakeSequence();
            req.groupName = groupName;
            req.token = Convert.ToInt32(TxlConstants.MsgServerToken);
            req.groupId = Convert.ToInt64(groupId);
            req.type = Convert.ToInt32(type);
            string[] memberIds = members.Split(',');
            // Types "0" and "4" send a null target list and ignore members; every other type sends
            // each member parsed as an int.
            if (type == "0" || type == "4")
            {
                req.targetId = null;
            }
            else
            {
                req.targetId = new int[memberIds.Length];
                for (int i = 0; i < memberIds.Length; i++)
                {
                    req.targetId[i] = Convert.ToInt32(memberIds[i]);
                }
            }
            wsm.sendStaticGroupChangeMsg(req);
        }
        /// <summary>
        /// Returns the given id when it is non-empty. Otherwise it builds an MD5 of "I", the user's
        /// phone and a millisecond timestamp. While usedWebGuids is null, a new id is produced on
        /// every call. Once the list exists, a webguid seen before gets back an empty id.
        /// </summary>
        public string GetConversationId(string conversation, string webguid)
        {
            if (conversation == null || conversation == "")
            {
                if (usedWebGuids == null)
                {
                    conversation = EncryptHelper.UseMd5("I" + CurrentUser.Phone + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                }
                else
                {
                    if (!usedWebGuids.Contains(webguid))
                    {
                        usedWebGuids.Add(webguid);
                        conversation = EncryptHelper.UseMd5("I" + CurrentUser.Phone + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
                    }
                }
            }
            return conversation;
        }

        /// <summary>
        /// Renames a conversation. When no id is given it builds one from an MD5 of "I", the phone
        /// and a millisecond timestamp, without the webguid check in GetConversationId.
        /// </summary>
        public void ChangeGroMsg(string conversationId, string MycontactId, string AllContact, string newGroupName)
        {
            GroMsgChangeReq req = new GroMsgChangeReq();
            req.cmd = 294;
            req.token = (int)TxlConstants.MsgServerToken;
            req.seq = (int)Global.MakeSequence();
            ChangeMsgGro data = new ChangeMsgGro();
            data.seq = (int)Global.MakeSequence();
            if (conversationId == null || conversationId == "")
            {
                conversationId = EncryptHelper.UseMd5("I" + CurrentUser.Phone + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
            }
            data.conversationId = conversationId;
            data.senderId = Convert.ToInt32(MycontactId);
            data.sendTime = System.DateTime.Now.ToString("yyMMddHHmmss");
            string[] allcontacts = AllContact.Split(',');
            // The array is prefixed in place, so "5,9" becomes "3_5" and "3_9" before being used
            // as recipients.
            for (int i = 0; i < allcontacts.Length; i++)
            {
                allcontacts[i] = "3_" + allcontacts[i];
            }
            data.recipientIds = allcontacts;
            data.imGroupName = newGroupName;
            data.imGroupNameType = "2";


            List<ChangeMsgGro> list = new List<ChangeMsgGro>();
            list.Add(data);
            req.list = list;
            wsm.sendGroupChangeMsg(req, data);
        }
        /// <summary>
        /// Sends a request tying a temporary group to the current user, with groupId fixed at 0 and
        /// type "0".
        /// </summary>
        public void sendGroOnTem(string tempGroupId, string tempGroupName)
        {
            GropOnTem req = new GropOnTem();
            req.cmd = 321;
            req.seq = (int)Global.MakeSequence();
            req.managerId = TxlConstants.ContactId;
            req.tempGroupId = tempGroupId;
            req.tempGroupName = tempGroupName;
            req.groupId = 0;
            req.type = "0";
            this.wsm.sendGroupOnTemMsg(req);
        }

        /// <summary>
        /// Sends one message to a group. content is the text itself for type 0, but a file path for
        /// type 2 (image) and type 1 (audio).
        /// </summary>
        public void sendStaticMsg(string groupid, string type, string content, string msgid, string model, string second)
        {
            SendStaticGroupMsgReq sendReq = new SendStaticGroupMsgReq();
            sendReq.cmd = 314;
            sendReq.seq = Global.MakeSequence();
            sendReq.token = TxlConstants.MsgServerToken;
            sendReq.groupId = Convert.ToInt64(groupid);
            sendReq.imCount = 1;
            GroupChatReqMsg item = new GroupChatReqMsg();
            item.seq = Global.MakeSequence();
            item.type = Convert.ToUInt32(type);
            item.senderId = (uint)TxlConstants.ContactId;
            // DateTime.ToString() uses the current culture's format, unlike the fixed yyMMddHHmmss
            // used in the group-change methods.
            item.sendTime = System.DateTime.Now.ToString();
            item.imgType = "jpg";
            item.second = 0;
            if (item.type == 0)
            {
                // Text is encoded with the platform's default encoding, so the receiving side has
                // to decode it with the same one.
                item.content = System.Text.Encoding.Default.GetBytes(content);
            }
            else if (item.type == 2)
            {
                FileStream fileStream = new FileStream(content, FileMode.Open, FileAccess.Read);
                // The finally block closes the file even when Image.FromStream or the encoding
                // throws.
                try
                {
                    Image image = Image.FromStream(fileStream);
                    item.content = ImageHelper.ImageToBytes(image);
                    image.Dispose();
                }
                finally
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
            else if (item.type == 1)
            {
                item.imgType = "";
                // Only audio keeps its duration. second must fit 0 to 65535, or Convert.ToUInt16
                // throws.
                item.second = Convert.ToUInt16(second);
                FileStream fileStream = new FileStream(content, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, (int)fileStream.Length);
                fileStream.Dispose();
                item.content = buffer;
            }
            // Other type values fill no content, so count reads whatever content holds by default.
            item.count = item.content.Length;
            item.msgid = msgid;
            item.model = Convert.ToUInt32(model);
            sendReq.list = new List<GroupChatReqMsg>();
            sendReq.list.Add(item);
            byte[] bodyb = sendReq.writeBody();
            this.wsm.sendDataStaticMsg(bodyb, sendReq);
        }
        /// <summary>
        /// Sends a pending file from formM.dicTempFile to a group as a single-item request; an
        /// unknown sourceid sends nothing.
        /// </summary>
        public void sendStaticFileMsg(long sourceid)
        {
            if (formM.dicTempFile.ContainsKey(sourceid))
            {
                MediaImClientReq req = formM.dicTempFile[sourceid].req;
                SendStaticGroupMsgReq sendReq = new SendStaticGroupMsgReq();
                sendReq.cmd = 314;
                sendReq.seq = Global.MakeSequence();
                sendReq.token = TxlConstants.MsgServerToken;
                // The stored conversation id is reused as the group id, so it must be numeric
                // text, or Convert.ToInt64 throws.
                sendReq.groupId = Convert.ToInt64(req.conversationId);
                sendReq.imCount = 1;
                GroupChatReqMsg item = new GroupChatReqMsg();
                // The item keeps the stored request's sequence, type, duration, bytes and msgid,
                // while model is reset to 0 and imgType to empty.
                item.seq = req.seq;
                item.second = (ushort)req.second;
                item.type = Convert.ToUInt32(req.type);
                item.senderId = (uint)TxlConstants.ContactId;
                item.sendTime = System.DateTime.Now.ToString();
                item.imgType = "";
                item.content = req.content;
                item.count = item.content.Length;
                item.msgid = req.msgid;
                item.model = 0;
                sendReq.list = new List<GroupChatReqMsg>();
                sendReq.list.Add(item);
                byte[] bodyb = sendReq.writeBody();
                this.wsm.sendDataStaticMsg(bodyb, sendReq);
            }
        }

        /// <summary>
        /// Sends an audio file to one contact as a type 1 media request with its raw file bytes and
        /// a duration in seconds.
        /// </summary>
        public void SendAudioPeo(string Address, string MycontactId, string contactId, string FriendName, string msgid, string model, string second)
        {
            FileStream fileStream = new FileStream(Address, FileMode.Open, FileAccess.Read);
            // The buffer is sized from the file length, and count below is set from this same
            // buffer.
            byte[] buffer = new byte[fileStream.Length];
            fileStream.Read(buffer, 0, (int)fileStream.Length);
            MediaImClientReq item = new MediaImClientReq();
            item.content = buffer;
            item.cmd = 311;
            item.seq = Convert.ToUInt32(Global.MakeSequence());
            string[] Qcontacts = new string[] { MycontactId, contactId };
            string[] recipientIds = new string[] {"3_"+this.CurrentUser.ContactId.ToString(), "3_"+contactId };
            string conversation = "";
            if (Convert.ToInt32(MycontactId) < Convert.ToInt32(contactId))
            {
                conversation = MycontactId + "_" + contactId;
            }
            else
            {
                conversation = contactId + "_" + MycontactId;
            }
            long conversationCurrentId;
            if (MsgSessionHelper.IsExistConversation(conversation, out conversationCurrentId, Qcontacts, this.CurrentUser))
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId);
            }
            else
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId);
            }
            item.conversationId = conversation;
            item.imgType = "";
            item.idCount = recipientIds.Length;
            // Convert.ToUInt16 throws for values outside 0 to 65535, such as "-1".
            item.second = Convert.ToUInt16(second);
            item.type = 1;
            item.recipientIds = recipientIds;
            item.count = buffer.Length;
            fileStream.Dispose();
            item.token = Convert.ToUInt32(TxlConstants.MsgServerToken);
            item.msgid = msgid;
            item.model = Convert.ToUInt32(model);
            // Only the file name after the last backslash goes to sendDataPeoMsgAudio.
            Address = Address.Substring(Address.LastIndexOf('\\') + 1);
            
            byte[] bytes = item.writeBody();
            this.wsm.sendDataPeoMsgAudio(bytes, item, Address, Qcontacts, FriendName);
        }

        /// <summary>
        /// Group version of SendAudioPeo: recipients get the "3_" prefix and an empty conversation
        /// is resolved through GetConversationId.
        /// </summary>
        public void SendAudioGro(string conversation, string webguid, string Address, string MycontactId, string contactId, string discussGroupName, string msgid, string model, string second)
        {
            FileStream fileStream = new FileStream(Address, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[fileStream.Length];
            fileStream.Read(buffer, 0, (int)fileStream.Length);
            MediaImClientReq item = new MediaImClientReq();
            item.content = buffer;
            item.cmd = 311;
            item.seq = Convert.ToUInt32(Global.MakeSequence());
            string[] Qcontacts = contactId.Split(',');
            string[] recipientIds = Qcontacts.Select(x => "3_" + x).ToArray();
            long conversationCurrentId;
            if (MsgSessionHelper.IsExistConversation(conversation, out conversationCurrentId, Qcontacts, this.CurrentUser))
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId);
            }
            else
            {
                item.managerId = Convert.ToUInt32(this.CurrentUser.ContactId); 
            }
            // Runs after IsExistConversation, so that check sees the caller's original, possibly
            // empty, conversation.
            conversation = GetConversationId(conversation, webguid);
            item.conversationId = conversation;
            item.imgType = "";
            item.idCount = recipientIds.Length;
            item.second = Convert.ToUInt16(second);
            item.type = 1;
            item.count = buffer.Length;
            fileStream.Dispose();
            item.recipientIds = recipientIds;
            item.token = Convert.ToUInt32(TxlConstants.MsgServerToken);
            item.msgid = msgid;
            item.model = Convert.ToUInt32(model);
            // The body is serialized only after every field, including recipients and token, has
            // been set.
            byte[] bytes = item.writeBody();
            Address = Address.Substring(Address.LastIndexOf('\\') + 1);
            this.wsm.sendDataGroMsgAudio(bytes, item, Address, Qcontacts, "", discussGroupName,webguid);
        }
    }

}
