/*
 * Receives files over two paths and records each transfer's progress in its stored chat record.
 * When a peer pushes a file, startServer opens a local FileServer. The peer then sends a
 * FileInfoRequest, which dealInitFileTrans answers with the block table, followed by
 * FileUpLoadRequest blocks. When downloading from the file server, downloadFromFileServer or
 * downloadAcceptedFromFileServer first builds a FileReceiveMemCache; startDownLoad then connects a
 * FileClient and initDownload sends the block table, after which the same block messages arrive.
 * All state is keyed by the source id as a string: memMap holds the cache, sourceClientIds the
 * latest connection, and downClientMap tells sendResponse whether to reply through a client or
 * through the server.
 */
using VELLENO.Helper;
using VELLENO.Manager.msgmanager;
using IPIProtocol.file;
using IPIProtocol.msg;
using IPIUtility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace VELLENO.Manager.FileTransfer
{
    /// <summary>
    /// Passed as the handler object to the FileServer and to every FileClient it creates, so data
    /// arriving on either path is handled against the same maps.
    /// </summary>
    public class FileReceiverManager : FileDecodeHandler
    {
        private MainForm formM = null;
        /// <summary>
        /// Filled by addFileReceive; downloadFromFileServer depends on an entry here, while
        /// downloadAcceptedFromFileServer can rebuild one from the message record.
        /// </summary>
        public HashMap receiveMap = new HashMap();   //接收列表(k：文件ID v：文件信息)
        /// <summary>
        /// Holds one FileReceiveMemCache per source id from initialisation until completed or
        /// closednotify closes its file and removes it.
        /// </summary>
        public HashMap memMap = new HashMap();  //接收流
        public MsgSendManager msm;
        /// <summary>
        /// Holds only outbound FileClient connections; sendResponse treats any client id not found
        /// here as a connection accepted by the local server.
        /// </summary>
        private HashMap downClientMap = new HashMap();  //文件分片下载列表
        /// <summary>
        /// Cached "ip:port" from the first successful startServer call, returned unchanged by later
        /// calls while the server is listening.
        /// </summary>
        private string serverinfo;
        /// <summary>
        /// Maps a source id to the most recent connection id for that transfer; a retry or resume
        /// overwrites the entry, so closed always targets the latest connection.
        /// </summary>
        private Dictionary<string, string> sourceClientIds = new Dictionary<string, string>();
        private static FileReceiverManager instance = null;
        /// <summary>
        /// Static lock that serialises startServer, so two concurrent accept actions cannot both
        /// start the listener.
        /// </summary>
        private static object thislock = new object();
        private FileServer server { get; set; }
        /// <summary>
        /// Overwritten by every initialisation, so it only reflects the most recently initialised
        /// transfer's directory.
        /// </summary>
        private string filereceivepath { get; set; }
        public FileReceiverManager(MainForm form, MsgSendManager ms)
        {
            formM = form;
            msm = ms;
            // The server is created here but does not listen until startServer is called.
            server = new FileServer(this);
        }
        public void addFileReceive(string filesourceid, FileTransmissionReq req)
        {
            // Add on an existing key depends on HashMap's duplicate handling, so each source id
            // should be registered once.
            receiveMap.Add(filesourceid, req);
        }
        /// <summary>
        /// Only type "1" starts the local file server and sends its address; any other type sends
        /// an empty serverinfo, so the sender gets no endpoint to push to.
        /// </summary>
        public void RefuseOrAgreeFile(string members, string sourceid, string type, string sendid, FileTransmissionReq req)
        {
            string serverinfo = "";
            if (type == "1")
            {
                serverinfo = this.startServer(12993, this.formM, Convert.ToInt64(sourceid));
            }
            // Prefixes each recipient with "3_", e.g. members "12,34" becomes ["3_12","3_34"].
            string[] memberarr = members.Split(',');
            for (int i = 0; i < memberarr.Length; i++)
            {
                memberarr[i] = "3_" + memberarr[i];
            }
            // type must parse as an int and sourceid and sendid as numbers; Convert throws on
            // malformed text, and nothing here catches it.
            this.sendRefuseFile(memberarr, sourceid, Convert.ToInt32(type), sendid, serverinfo,req);
        }
        public void sendRefuseFile(string[] tar, string sourceid, int type, string sendid, string serverinfo,FileTransmissionReq Freq)
        {
            // Builds a fresh request rather than resending the received one, copying only the file
            // fields (block length, name, length, conversation) from Freq.
            FileTransmissionReq fileReq = new FileTransmissionReq();
            fileReq.seq = (int)Global.MakeSequence();
            fileReq.cmd = (int)Enumeration.MessageID.FileTransmissionReqCmdID;
            fileReq.recipientIds = tar;
            fileReq.opttype = type;
            fileReq.sourceid = Convert.ToInt64(sourceid);
            fileReq.token = (int)(TxlConstants.MsgServerToken);
            fileReq.senderId = Convert.ToInt32(sendid);
            fileReq.serverInfo = serverinfo;
            // The send time is local time formatted as a 14-digit yyyyMMddHHmmss string.
            fileReq.sendTime = DateTime.Now.ToString("yyyyMMddHHmmss"); 
            fileReq.blockLength = Freq.blockLength;
            fileReq.fileName = Freq.fileName;
            fileReq.fileLength = Freq.fileLength;
            fileReq.conversationId = Freq.conversationId;
            // When no pointers are present, a single pointer for block 0 with both positions at
            // zero is supplied.
            if (fileReq.fileTransPointers == null || fileReq.fileTransPointers.Count==0)
            {
                ArrayList args = new ArrayList();
                FileTransPointer fp = new FileTransPointer();
                fp.blockId = 0;
                fp.downLoadPointer = 0;
                fp.uploadPointer = 0;
                args.Add(fp);
                fileReq.fileTransPointers = args;
            }
            msm.sendFileTransmission(fileReq, "");

        }
        /// <summary>
        /// Returns whether the TCP connection succeeded; the transfer is registered only on
        /// success, so a failed connect leaves no entries behind.
        /// </summary>
        public bool startDownLoad(string fileserverip, int fileserverport, long filesourceid, string conversationid)
        {
            // The "N" format gives 32 hex digits with no dashes, used as the key in downClientMap
            // and as the value in sourceClientIds.
            String clientID = Guid.NewGuid().ToString("N");
            FileClient client = new FileClient(fileserverip, fileserverport, clientID, this, formM, filesourceid);
            bool flag = client.ConnectionTo();
            if (flag)
            {
                // Sends the download request before the client is added to downClientMap, and its
                // bool result is not checked here.
                initDownload(client, filesourceid, conversationid);
                downClientMap.Add(clientID, client);
                if (!sourceClientIds.ContainsKey(filesourceid.ToString()))
                {
                    sourceClientIds.Add(filesourceid.ToString(), clientID);
                }
                else
                {
                    //重新下载：换成这次的连接
                    sourceClientIds[filesourceid.ToString()] = clientID;
                }
            }
            return flag;
        }
        /**
         * 请求文件服务器初始化该文件对象
         * */
        private bool initDownload(FileClient client, long filesourceid, string conversationid)
        {
            FileReceiveMemCache mem = (FileReceiveMemCache)memMap.getValue(filesourceid + "");
            ArrayList blocktable = null;
            FileDownloadRequest fImsg = new FileDownloadRequest(32869u);
            fImsg.seq = Global.MakeSequence();
            if (mem != null)
            {
                blocktable = mem.toBlockList();
                fImsg.blockCount = mem.blocknum;
                fImsg.blockLength = mem.blocksize;
            }
            else
            {
                // Without a cache there is no block table to send, so no request goes out and
                // false is returned.
                LogHelper.ErrorLog("要接收的文件没有初始化");
                return false;
            }
            fImsg.sourceid = filesourceid;
            fImsg.blockTable = blocktable;
            fImsg.result = 0;
            fImsg.conversationid = conversationid;
            client.SendToClient(fImsg);
            LogHelper.InfoLog("向文件服务器发送下载请求协议完成");
            return true;
        }

        /**
     * 文件服务端启动
     * */
        public String startServer(int port, MainForm formM, long sourceid)
        {
            // The whole check-and-start runs under the lock, so only the first caller picks the
            // port and starts listening; later callers skip straight to the cached address.
            lock (thislock)
            {
                if (server.islisten == false)
                {
                    // Passes the requested port as the starting point; the port actually used
                    // comes from getAvailablePort and is the one published in serverinfo.
                    port = SystemUtil.getAvailablePort(port);//获取可用端口
                    String ip = SystemUtil.GetLocalIpv4();
                    server.Start(ip, port, formM, sourceid);
                    serverinfo = ip + ":" + port;
                }
            }
            // Returns the field, so when the server is already listening, the port and sourceid
            // arguments have no effect and the earlier address comes back.
            return serverinfo;

        }
        /**
         * 解码函数
         */
        public void doDeliver(byte[] data, uint cmd, String clientID)
        {
            try
            {
                switch (cmd)
                {
                    case FileUpLoadRequest.CMD: //下载
                        FileUpLoadRequest fumsg = new FileUpLoadRequest(cmd);
                        fumsg.readObject(data);
                        dealfiletrans(clientID, fumsg);
                        break;
                    case FileInfoRequest.CMD://文件传输开始
                        FileInfoRequest fimsg = new FileInfoRequest(cmd);
                        fimsg.readObject(data);
                        dealInitFileTrans(clientID, fimsg);
                        break;
                    case FileDownloadResponse.CMD:
                        FileDownloadResponse fdrmsg = new FileDownloadResponse(cmd);
                        fdrmsg.readObject(data);
                        dealfiledownloadrsp(clientID, fdrmsg);
                        break;
                    default:
                        LogHelper.InfoLog("收到未知的命令字:" + cmd);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("文件传输解包失败", ex);
            }
        }
        /// <summary>
        /// Result 0 changes nothing; result 3 sets the stored record's status to 16; any other
        /// nonzero result sets status 0. The record is read, deserialised, changed and written
        /// back.
        /// </summary>
        public void dealfiledownloadrsp(string clientid, FileDownloadResponse fdMsg)
        {
            int result = fdMsg.result;
            if (result == 0)
            {
                LogHelper.InfoLog("请求服务端下载响应成功，暂不处理：" + result);
                return;
            }
            else if (result == 3)
            {
                IPILib.Controls.ChatBoxContent chatc = new IPILib.Controls.ChatBoxContent();
                // Takes the first matching record for this source id and contact; an empty result
                // throws, and doDeliver's catch logs it.
                Model.MsgRecord mr = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(fdMsg.sourceid, TxlConstants.ContactId)[0];
                chatc = (IPILib.Controls.ChatBoxContent)NetBits.BytesToObject(mr.Content);
                chatc.status=16;
                byte[] contentbyte = NetBits.ObjectToBytes(chatc);
                VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(fdMsg.sourceid,TxlConstants.ContactId, contentbyte);
                LogHelper.InfoLog("请求服务端下载响应失败，暂不处理：" + result);
                return;
            }
            IPILib.Controls.ChatBoxContent chatc1 = new IPILib.Controls.ChatBoxContent();
            Model.MsgRecord mr1 = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(fdMsg.sourceid, TxlConstants.ContactId)[0];
            chatc1 = (IPILib.Controls.ChatBoxContent)NetBits.BytesToObject(mr1.Content);
            chatc1.status = 0;
            byte[] contentbyte1 = NetBits.ObjectToBytes(chatc1);
            VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(fdMsg.sourceid, TxlConstants.ContactId, contentbyte1);
            LogHelper.InfoLog("请求服务端下载响应失败，暂不处理：" + result);
        }

        /**
         * 
         * 接收文件数据处理
         * */
        public void dealfiletrans(string clientid, FileUpLoadRequest fumsg)
        {
            LogHelper.InfoLog("收到数据，CMD:" + fumsg.cmd + "，块ID：" + fumsg.blockId);
            long filesourceid = fumsg.sourceid;//获取文件ID
            FileReceiveMemCache mem = null;
            FileUpLoadResponse fuMsg = new FileUpLoadResponse(FileUpLoadResponse.CMD);
            fuMsg.seq = fumsg.seq;
            fuMsg.blockId = fumsg.blockId;
            fuMsg.sourceid = fumsg.sourceid;
            fuMsg.msgLength = fumsg.msgLength;
            // With no cache for this source id, the sender is told result 3 and the form is
            // notified with "0","0".
            if (!memMap.ContainsKey(filesourceid.ToString()))
            {
                fuMsg.result = 3;
                sendResponse(fuMsg, clientid);
                formM.ThreadpWEBFileFail("0", "0", filesourceid, "");
                LogHelper.ErrorLog("接收字典不存在filesourceid");
            }
            else
            {
                mem = (FileReceiveMemCache)memMap.getValue(filesourceid.ToString());
                // A key that maps to null sends no response at all and only notifies the form.
                if (mem == null)
                {
                    LogHelper.ErrorLog("处理接收数据失败NULL");
                    formM.ThreadpWEBFileFail("0", "0", filesourceid, "");
                    return;
                }
                // The acknowledgement with result 0 is sent even when addBlockData returns false;
                // completion and progress are checked only when it returns true.
                bool recordRst = mem.addBlockData(fumsg.blockId, fumsg.filedata);
                fuMsg.result = 0;
                LogHelper.InfoLog("发送消息，命令字：" + fuMsg.cmd + "，SEQ:" + fuMsg.seq + ",blockID" + fuMsg.blockId);
                sendResponse(fuMsg, clientid);
                if (recordRst)
                {
                    if (mem.fileComplete())
                    {
                        // completed closes the file and removes the cache before the record is
                        // marked, so no later block for this id can reopen it; later blocks for
                        // this id get result 3.
                        completed(fumsg.sourceid, clientid);
                        formM.ThreadpWEBFileFail("8", "1", fumsg.sourceid, "");
                        IPILib.Controls.ChatBoxContent chatc = new IPILib.Controls.ChatBoxContent();
                        Model.MsgRecord mr = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(fumsg.sourceid, TxlConstants.ContactId)[0];
                        chatc = (IPILib.Controls.ChatBoxContent)NetBits.BytesToObject(mr.Content);
                        // A finished transfer stores transper 1 and status 8 in the chat record,
                        // matching the "8","1" sent to the form.
                        chatc.transper = 1;
                        chatc.status =8;
                        byte[] contentbyte = NetBits.ObjectToBytes(chatc);
                        VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(fumsg.sourceid,TxlConstants.ContactId,contentbyte);
                    }
                    else
                    {
                        // The progress string from schedule is passed to the form with code "9".
                        string progress = mem.schedule();
                        formM.ThreadpWEBFileFail("9", progress, fumsg.sourceid, "");
                    }
                }
            }
        }
        /// <summary>
        /// Needs a receiveMap entry for the source id (added by addFileReceive); the cache is built
        /// only when none exists, so a repeated call resumes from the existing block table.
        /// </summary>
        public void downloadFromFileServer(long filesourceid, string conversationid)
        {
            FileTransmissionReq fileprotocol = (FileTransmissionReq)receiveMap.getValue(filesourceid + "");
            FileReceiveMemCache memcache = (FileReceiveMemCache)memMap.getValue(filesourceid + "");
            if (memcache == null)
            {
                // The file and block lengths are narrowed to int before the block table is
                // computed.
                ArrayList blockTable = FileReceiveMemCache.calculateFileBlock((int)fileprotocol.fileLength, (int)fileprotocol.blockLength);
                this.initReceiveFile(filesourceid, blockTable, fileprotocol.fileName, fileprotocol.blockLength, fileprotocol.fileLength, "");
            }
            this.startDownLoad(TxlConstants.FileServerIP, Convert.ToInt32(TxlConstants.FileServerPort), filesourceid, conversationid);
        }
        /// <summary>
        /// When receiveMap has no request, the length, block length and name are rebuilt from the
        /// first stored message record for this file, and an empty record list throws.
        /// </summary>
        public void downloadAcceptedFromFileServer(long filesourceid, string conversationid,string type,string filename)
        {
            FileTransmissionReq fileprotocol = (FileTransmissionReq)receiveMap.getValue(filesourceid + "");
            if (fileprotocol == null)
            {
                List<Model.MsgRecord> records = VELLENO.DAL.MsgRecordsDAL.SelectFileName(filesourceid, TxlConstants.ContactId);
                fileprotocol = new FileTransmissionReq();
                IPILib.Controls.ChatBoxContent chat = new IPILib.Controls.ChatBoxContent();
                chat = (IPILib.Controls.ChatBoxContent)NetBits.BytesToObject(records[0].Content);
                fileprotocol.fileLength = chat.len;
                fileprotocol.blockLength = chat.blockLength;
                // With type "12" the caller's filename replaces the name saved in the record.
                if (type == "12")
                {
                    fileprotocol.fileName = filename;
                }
                else
                {
                    fileprotocol.fileName = chat.filename;
                }
            }
            FileReceiveMemCache memcache = (FileReceiveMemCache)memMap.getValue(filesourceid + "");
            if (memcache == null)
            {
                ArrayList blockTable = FileReceiveMemCache.calculateFileBlock((int)fileprotocol.fileLength, (int)fileprotocol.blockLength);
                // type is passed through to the cache here, whereas downloadFromFileServer passes
                // an empty string.
                this.initReceiveFile(filesourceid, blockTable, fileprotocol.fileName, fileprotocol.blockLength, fileprotocol.fileLength, type);
            }
            this.startDownLoad(TxlConstants.FileServerIP, Convert.ToInt32(TxlConstants.FileServerPort), filesourceid, conversationid);
        }
        /**
         * 对待接收对象进行初始化
         * <p>紧为每一个要接收文件初始化</p>
         * <p>紧把块信息放到blockTable</p>
         * */
        public ArrayList initReceiveFile(long filesourceid, ArrayList blockTable, String filename, long blocklength, long filelength,string type)
        {
            FileReceiveMemCache mem = null;
            if (!memMap.ContainsKey(filesourceid.ToString()))
            {
                // The target directory comes from the form's dicPath for this source id and is
                // created if missing.
                filereceivepath = formM.dicPath[filesourceid.ToString()];
                if (!Directory.Exists(filereceivepath))
                {
                    Directory.CreateDirectory(filereceivepath);
                }
                LogHelper.InfoLog("收到文件初始化请求");
                mem = new FileReceiveMemCache();
                mem.initReceiveMemFile(filereceivepath, filename, (int)blocklength, blockTable, filelength, filesourceid, formM,type);
                memMap.Add(filesourceid.ToString(), mem);
            }
            else
            {
                mem = (FileReceiveMemCache)memMap.getValue(filesourceid.ToString());
                LogHelper.InfoLog("收到文件续传请求");
                blockTable = mem.toBlockList();
            }
            return blockTable;
        }
        /**
         * 初始化接收文件到内存
         * */
        public void dealInitFileTrans(string clientid, FileInfoRequest fiMsg)
        {
            long filesourceid = fiMsg.sourceid;//获取文件ID
            if (formM.fileId.ContainsKey(filesourceid.ToString()))
            {
                // Sets the form's fileId entry to 1 only when the id is already listed; unknown
                // ids are not added.
                formM.fileId[filesourceid.ToString()] = 1;
            }
            if (!sourceClientIds.ContainsKey(filesourceid.ToString()))
            {
                sourceClientIds.Add(filesourceid.ToString(), clientid);
            }
            else
            {
                //重新连上来续传：换成这次的连接
                sourceClientIds[filesourceid.ToString()] = clientid;
            }
            FileReceiveMemCache mem = null;
            String fileName = fiMsg.fileName;
            ArrayList blockList = null;
            if (!memMap.ContainsKey(filesourceid.ToString()))
            {
                LogHelper.InfoLog("收到文件初始化请求");
                blockList = new ArrayList();
                // A new transfer gets blockCount entries with both positions at zero; e.g.
                // blockCount 3 yields blocks 0, 1 and 2.
                for (int i = 0; i < fiMsg.blockCount; i++)
                {
                    BlockList block = new BlockList();
                    block.blockId = i;
                    block.uploadPosition = 0;
                    block.downloadPosition = 0;
                    blockList.Add(block);
                }
                filereceivepath = formM.dicPath[filesourceid.ToString()];
                if (!Directory.Exists(filereceivepath))
                {
                    Directory.CreateDirectory(filereceivepath);
                }
                mem = new FileReceiveMemCache();
                // With FileType "5" the name comes from the form's newFileName map for this id;
                // otherwise Path.GetFileName drops any sender path, so "C:\docs\a.txt" is saved as
                // "a.txt".
                if (formM.FileType == "5")
                {
                    mem.initReceiveMemFile(filereceivepath, formM.newFileName[filesourceid.ToString()], (int)fiMsg.blockLength, blockList, fiMsg.fileLength, filesourceid, formM, "");
                }
                else
                {
                    mem.initReceiveMemFile(filereceivepath, Path.GetFileName(fiMsg.fileName), (int)fiMsg.blockLength, blockList, fiMsg.fileLength, filesourceid, formM, "");
                }
                memMap.Add(filesourceid.ToString(), mem);
            }
            else
            {
                mem = (FileReceiveMemCache)memMap.getValue(filesourceid.ToString());
                LogHelper.InfoLog("收到文件续传请求");
                // On a resume the stored block table is returned, so blocks already received are
                // not requested again.
                blockList = mem.toBlockList();
            }
            FileInfoResponse fiRsp = new FileInfoResponse(FileInfoResponse.CMD);
            fiRsp.seq = fiMsg.seq;
            // Block count and size are taken from the cache, so a resume reports the original
            // layout even if this request carries other values.
            fiRsp.blockCount = mem.blocknum;
            fiRsp.blockLength = mem.blocksize;
            fiRsp.blockTable = blockList;
            fiRsp.sourceid = mem.sourceid;
            fiRsp.position = 0;
            // The conversation id is looked up from the stored record rather than taken from the
            // request.
            fiRsp.conversationid = VELLENO.DAL.MsgRecordsDAL.SelectConOnRecord(TxlConstants.ContactId, filesourceid);
            this.sendResponse(fiRsp, clientid);
        }
        /// <summary>
        /// Replies go through the FileClient when the id belongs to an outbound download; otherwise
        /// they are handed to the server under that client id.
        /// </summary>
        public void sendResponse(FileBaseMsg msg, String clientid)
        {
            if (!downClientMap.ContainsKey(clientid))
            {
                server.setMsg(clientid, msg);
            }
            else
            {
                FileClient client = (FileClient)downClientMap.getValue(clientid);
                client.SendToClient(msg);
            }
        }
        public void completed(long filesourceid, String clientid)
        {
            LogHelper.InfoLog("文件接收完成：" + filesourceid);
            // Assumes the cache still exists; its file is closed before the entry is removed.
            FileReceiveMemCache mem = (FileReceiveMemCache)memMap.getValue(filesourceid.ToString());
            mem.closeFile();
            memMap.Remove(filesourceid.ToString());
            if (downClientMap.ContainsKey(clientid))
            {
                FileClient client = (FileClient)downClientMap.getValue(clientid);
            }
        }
        /**
         * 关闭文件服务器下载文件客户端
         * */
        public void closed(String sourceid)
        {
            if (sourceClientIds.ContainsKey(sourceid))
            {
                String clientID = sourceClientIds[sourceid];
                LogHelper.InfoLog("关闭文件传输客户端连接" + clientID);
                IPILib.Controls.ChatBoxContent chatc = new IPILib.Controls.ChatBoxContent();
                Model.MsgRecord mr = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(Convert.ToInt64(sourceid), TxlConstants.ContactId)[0];
                chatc = (IPILib.Controls.ChatBoxContent)NetBits.BytesToObject(mr.Content);
                chatc.status = 11;
                byte[] contentbyte = NetBits.ObjectToBytes(chatc);
                VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(sourceid), TxlConstants.ContactId, contentbyte);
                if (downClientMap.ContainsKey(clientID))
                {
                    FileClient client = (FileClient)downClientMap.getValue(clientID);
                    // The client is removed from the map before Close, so sendResponse no longer
                    // routes to it.
                    downClientMap.Remove(clientID);
                    client.Close();
                }
                else
                {
                    //关闭客户端连接
                    server.closeClient(clientID);
                }
            }
        }
        /// <summary>
        /// Handles a dropped connection: it finds the source id whose latest connection is
        /// clientID, closes and removes that cache, and updates the record and the form.
        /// </summary>
        public void closednotify(string clientID)
        {
            try
            {
                string sourceid = "";
                // Linear search over the values; a connection replaced by a retry is no longer
                // listed, so its drop finds no source id.
                foreach (KeyValuePair<string, string> p in sourceClientIds)
                {
                    if (p.Value.Equals(clientID))
                    {
                        sourceid = p.Key;
                        break;
                    }
                }
                FileReceiveMemCache mem = (FileReceiveMemCache)memMap.getValue(sourceid);
                if (mem != null)
                {
                    mem.closeFile();
                    memMap.Remove(sourceid);
                }
                IPILib.Controls.ChatBoxContent chatc = new IPILib.Controls.ChatBoxContent();
                 // The check comes after the cache cleanup, so an unmatched id only looks up
                 // memMap under an empty key before returning.
                 if (sourceid == "")
                {
                    return;
                }
                Model.MsgRecord mr = VELLENO.DAL.MsgRecordsDAL.SelectFilePath(Convert.ToInt64(sourceid), TxlConstants.ContactId)[0];
                chatc = (IPILib.Controls.ChatBoxContent)NetBits.BytesToObject(mr.Content);
                // Records that already have status 11, 8, 5 or 16 keep it; any other status
                // becomes 13 and the partial file at Text plus filename is deleted.
                if (chatc.status != 11 && chatc.status != 8 && chatc.status != 5 && chatc.status != 16)
                {
                    chatc.status = 13;
                    try
                    {
                        // Failures of the delete are ignored so the record update below still
                        // runs.
                        File.Delete(chatc.Text + "\\" + chatc.filename);//删除未上传或者未接收完成文件
                    }
                    catch
                    {
                    }
                }
               
                byte[] contentbyte = NetBits.ObjectToBytes(chatc);
                VELLENO.DAL.MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(sourceid), TxlConstants.ContactId, contentbyte);
                // The form receives the final status, whether it was kept or set to 13, with
                // progress "0".
                formM.ThreadpWEBFileFail(chatc.status.ToString(),  "0",  Convert.ToInt64(sourceid), "");
            }
            catch
            {
            }
        }
    }
}
