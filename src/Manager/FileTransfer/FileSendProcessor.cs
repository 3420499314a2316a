/*
 * Uploads one local file to a file server over a FileClient connection, in a fixed order.
 * initFileSend connects and records the connection id for the source id. initFileUpload or
 * initTempFileUpload then announce the file and its block layout and load the server's resume
 * table into a FileSendMemCache. transData finally starts the upload threads. Every request goes
 * through sendMsg, which registers it by sequence number in sendMaps and waits until doDeliver,
 * which decodes incoming server data, attaches the matching response. When the upload finishes,
 * the chat record in the local database is marked done; closed and closednotify tear down the
 * connection and mark an unfinished transfer.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using IPIProtocol.file;
using System.Collections.Generic;
using IPIProtocol.msg;
using VELLENO.Model;
using VELLENO.DAL;
using IPIUtility;
using IPILib.Controls;


namespace VELLENO.Manager.FileTransfer
{
    class FileSendProcessor : FileDecodeHandler
    {
        /// <summary>
        /// Static, so the completion check at the end of upload is serialized across all threads
        /// and instances. The first thread that records completion can clear fsm before the others
        /// check it.
        /// </summary>
        private static Object thislock = new Object();

        /// <summary>
        /// Also passed to FileSendMemCache as its threadnum, so it is the number of blocks kept
        /// loaded in memory.
        /// </summary>
        private const int UP_THREAD_NUM = 5; //上传同时线程数量

        private static Semaphore semaphore = new Semaphore(0, UP_THREAD_NUM); //允许五个线程同时线程并发

        /// <summary>
        /// Blocks of this size are read into memory whole, and the same size defines the block
        /// table sent to the server.
        /// </summary>
        private const int BLOCK_SIZE = 1024 * 1024;  //文件读块大小1M
        /// <summary>
        /// A 1048576-byte block goes out in 10240-byte requests: 102 full chunks cover 1044480
        /// bytes and a 103rd carries the remaining 4096.
        /// </summary>
        private const int TRANS_SIZE = 1024 * 10;  //文件传输块大小10K

        /// <summary>
        /// 主窗体
        /// </summary>
        private MainForm form { get; set; }

        /// <summary>
        /// 文件客户端
        /// </summary>
        private FileClient client;

        /// <summary>
        /// 文件发送缓存
        /// </summary>
        public FileSendMemCache fsm { get; set; }

        /// <summary>
        /// 消息发送管理
        /// </summary>
        private VELLENO.Manager.msgmanager.MsgSendManager msm { get; set; }

        /// <summary>
        /// 是否停止标识
        /// </summary>
        private bool isstop;

        /// <summary>
        /// 文件服务器
        /// </summary>
        private FileServer server { get; set; }


        /// <summary>
        /// 客户端ID
        /// </summary>
        private String clientID { get; set; }


        /// <summary>
        /// 请求响应
        /// </summary>
        private HashMap sendMaps = new HashMap();

        /// <summary>
        /// 发送临时文件状态
        /// </summary>
        public int sendstatus { get; set; }


        /// <summary>
        /// 文件名称
        /// </summary>
        public string filename { get; set; }
        /// <summary>
        /// 选择文件路径
        /// </summary>
        public string filepath { get; set; }


        /// <summary>
        /// 网络类型,0直连，1公网
        /// </summary>
        public int servertype { get; set; }

        /// <summary>
        /// 文件服务器IP
        /// </summary>
        public string serverip { get; set; }
        /// <summary>
        /// 文件服务器端口
        /// </summary>
        public int serverport { get; set; }

        /// <summary>
        /// Maps a source id string to the clientID that initFileSend made for it. closednotify
        /// searches it by value to find which source a closed connection belonged to.
        /// </summary>
        Dictionary<string, string> sourceClientIds = new Dictionary<string, string>();

        /// <summary>
        /// 文件底层ID
        /// </summary>
        private long filesourceid { get; set; }

        /// <summary>
        /// 发送状态
        /// </summary>
        private int status { get; set; }

        public FileSendProcessor()
        {

        }


        public FileSendProcessor(MainForm formM, VELLENO.Manager.msgmanager.MsgSendManager msm)
        {
            form = formM;
            this.msm = msm;
        }

        /// <summary>
        /// 初始化文件发送
        /// </summary>
        public string initFileSend(string fileserverip, int fileserverport, string transfileName,int type,long sourceid)
        {
            bool connected=false;
            // The path must contain a backslash. The part before the last one becomes filepath and
            // the rest becomes filename, so C:\docs\a.txt gives C:\docs and a.txt. Without a
            // backslash, LastIndexOf returns -1 and Substring(0, -1) throws.
            filepath = transfileName.Substring(0, transfileName.LastIndexOf("\\"));
            filename = transfileName.Substring(transfileName.LastIndexOf("\\") + 1);

            // A fresh id is made on each call; the "N" format is 32 hex digits without hyphens. It
            // is given to the FileClient and returned to the caller.
            clientID = System.Guid.NewGuid().ToString("N");
            client = new FileClient(fileserverip, fileserverport, clientID, this,form,sourceid);
            connected = client.ConnectionTo();
            if (connected == true)
            {
                LogHelper.InfoLog("建立到服务器的连接完成");
            }
            else
            {
                // A failed connection returns null. sourceClientIds may still map the source id to null;
                // closednotify compares with ==, so such an entry just never matches.
                clientID = null;
            }
            // Only the first clientID per source id is stored. A later call for the same source
            // keeps the old mapping, so closednotify cannot match the newer connection to that
            // source.
            if (!(sourceClientIds.ContainsKey(sourceid.ToString())))
            {
                sourceClientIds.Add(sourceid.ToString(), clientID);
            }
            return clientID;
        }

        /// <summary>
        /// 停止文件传输
        /// </summary>
        public void stop()
        {
            // isstop makes every upload thread leave its loop at its next check. A thread inside
            // sendMsg only sees the flag after that call returns. closed then clears pending
            // requests and closes the client.
            isstop = true;
            status = 6;
            closed(clientID);
        }


        /// <summary>
        /// 文件初始化上传
        /// </summary>
        public bool initFileUpload(long sourceid, int senderid, string stime, int type, string[] tar,string conversationId)
        {
            // status is 1 while the announcement is pending and 2 once the cache is ready; a false
            // return leaves it at 1.
            status = 1;
            LogHelper.InfoLog("开始向服务器发送文件上传请求....");
            // This layout pass opens and closes the file, and every block in the table it yields
            // is at position 0. The positions actually used come from the server's table in the
            // response.
            FileSendMemCache blockLayout = FileSendMemCache.calculateFileTempCache(filepath + "\\" + filename, filename, BLOCK_SIZE, UP_THREAD_NUM,"0");
            FileInfoRequest req = new FileInfoRequest(FileInfoRequest.CMD);
            req.sourceid = sourceid;
            req.fileLength = blockLayout.filesize;
            req.fileName = filename;
            req.senderId = senderid;
            req.sendTime = stime;
            req.type = type;
            req.blockLength = blockLayout.blocksize;
            req.blockCount = blockLayout.blocknum;
            req.blockTable = blockLayout.toBlockList();
            req.conversationid = conversationId;
            // Blocks until doDeliver supplies the FileInfoResponse or the wait ends; null means no
            // response arrived.
            FileBaseMsg rsp = sendMsg(req);
            if (rsp != null)
            {
                FileInfoResponse rsp2 = (FileInfoResponse)rsp;
                // Result 0 is the only success value. Any other value is logged and returns false.
                if (rsp2.result == 0)
                {
                    // Type 1 also sends a FileServerTransmissionReq for this source id and one
                    // recipient through msm; other types skip this step.
                    if (type == 1)
                    {
                        FileServerTransmissionReq req1 = new FileServerTransmissionReq();
                        req1.cmd = (int)Enumeration.MessageID.FileServerTransmissionReqCmdID;
                        req1.seq = Global.MakeSequence();
                        req1.token = TxlConstants.MsgServerToken;
                        // Picks the last target that is not the current contact. If every target
                        // is the current contact, recipient[0] stays null and Convert.ToInt32 gives 0.
                        string[] recipient = new string[1];
                        for (int i = 0; i < tar.Length; i++)
                        {
                            if (tar[i] != TxlConstants.ContactId.ToString())
                            {
                                recipient[0] = tar[i];
                            }
                        }
                        req1.recipientId = Convert.ToInt32(recipient[0]);
                        req1.sourceid = req.sourceid;
                        msm.sendFileServerTransmissionReq(req1);
                    }
                    // The server's source id is kept for the progress reports in upload, while the
                    // request itself carried the caller's sourceid.
                    filesourceid = rsp2.sourceid;
                    // A cache left from an earlier call is reused rather than replaced.
                    if (fsm == null)
                    {
                        LogHelper.InfoLog("收到文件初始化请求");
                        fsm = new FileSendMemCache();
                    }
                    // Loads the server's resume table and preloads up to UP_THREAD_NUM blocks, so
                    // transData can start sending at once.
                    fsm.initSendMemFile(filepath + "\\" + filename, filename, BLOCK_SIZE, UP_THREAD_NUM, rsp2.blockTable);
                    status = 2;
                }
                else
                {
                    LogHelper.ErrorLog("文件初始化请求出错：" + rsp2.result);
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }            
        }


        /// <summary>
        /// 文件初始化上传
        /// </summary>
        public bool initTempFileUpload(long sourceid, int senderid, string stime, int type, string conversationId)
        {
            // Same sequence as initFileUpload without the FileServerTransmissionReq and its
            // recipient handling. status, return values and cache setup behave the same.
            status = 1;
            LogHelper.InfoLog("开始向服务器发送文件上传请求....");
            FileSendMemCache blockLayout = FileSendMemCache.calculateFileTempCache(filepath + "\\" + filename, filename, BLOCK_SIZE, UP_THREAD_NUM,"0");
            FileInfoRequest req = new FileInfoRequest(FileInfoRequest.CMD);
            req.sourceid = sourceid;
            req.fileLength = blockLayout.filesize;
            req.fileName = filename;
            req.senderId = senderid;
            req.sendTime = stime;
            req.type = type;
            req.blockLength = blockLayout.blocksize;
            req.blockCount = blockLayout.blocknum;
            req.blockTable = blockLayout.toBlockList();
            req.conversationid = conversationId;
            FileBaseMsg rsp = sendMsg(req);
            if (rsp != null)
            {
                FileInfoResponse rsp2 = (FileInfoResponse)rsp;
                if (rsp2.result == 0)
                {
                    filesourceid = rsp2.sourceid;
                    if (fsm == null)
                    {
                        LogHelper.InfoLog("收到文件初始化请求");
                        fsm = new FileSendMemCache();
                    }
                    fsm.initSendMemFile(filepath + "\\" + filename, filename, BLOCK_SIZE, UP_THREAD_NUM, rsp2.blockTable);
                    status = 2;
                }
                else
                {
                    LogHelper.ErrorLog("文件初始化请求出错：" + rsp2.result);
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 传输数据
        /// </summary>
        public void transData(long sourceid)
        {
            // Needs fsm prepared by initFileUpload or initTempFileUpload. It starts
            // min(UP_THREAD_NUM, blocknum) threads: 3 blocks start 3 threads, 12 blocks start 5,
            // and an empty file with blocknum 0 starts none.
            status = 3;
            //验证五个以内线程
            int num = UP_THREAD_NUM; //同时上传的线程数
            //如果文件块小于5个
            if (fsm.blocknum < UP_THREAD_NUM)
            {
                num = fsm.blocknum;
            }
            for (int i = 0; i < num; i++)
            {
                Thread thread = new Thread(upload);
                // sourceid travels boxed as object, and upload casts it back to long for each
                // request.
                thread.Start(sourceid);
            }
        }

        /// <summary>
        /// Runs on each upload thread. It takes a block from the cache and sends it chunk by chunk,
        /// waiting for the server to accept each chunk before sending the next. The thread ends
        /// when no blocks remain, on stop, or on a failed chunk, and then checks whether the whole
        /// file is done.
        /// </summary>
        public void upload(object sourceid)
        {
            FileBlock fb = null;
            string progress;
            // Each thread keeps its own reference, because the thread that finishes the file sets
            // fsm to null below.
            FileSendMemCache cache = fsm;
            while (!isstop)
            {
                if (fb == null)
                {
                    // Progress goes to the form as state "4" with the fraction of completed blocks
                    // each time the thread looks for a block; with 4 blocks that reads 0, 0.25,
                    // 0.5 and so on.
                    progress = cache.calculateTransPer().ToString();
                    form.ThreadpWEBFileFail("4", progress, filesourceid, "");
                    fb = cache.getFileBlock();
                    if (fb != null)
                    {
                        LogHelper.InfoLog("开始上传文件块，BLOCKID：" + fb.blockindex+"上传百分比："+progress);
                    }
                }
                // With no block, a finished load means nothing is left for this thread. Otherwise
                // a loader thread is still reading, so the thread waits a second and asks again.
                if (fb == null)
                {
                    if (cache.isLoadComplete())
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }
                else
                {
                    FileUpLoadRequest req = new FileUpLoadRequest(FileUpLoadRequest.CMD);
                    req.sourceid = (long)sourceid;
                    req.blockId = fb.blockindex;
                    // position tells the server the offset within the block where this chunk
                    // starts.
                    req.position = fb.transindex;
                    req.result = 0;
                    int chunkLength = TRANS_SIZE;
                    // A chunk is at most TRANS_SIZE and never runs past the bytes read for the
                    // block. With size 1048576 and transindex 1044480 only 4096 bytes remain, so
                    // the last chunk is 4096 bytes.
                    if (fb.size - fb.transindex < TRANS_SIZE)
                    {
                        chunkLength = (int)(fb.size - fb.transindex);
                    }
                    byte[] chunk = new byte[chunkLength];
                    Buffer.BlockCopy(fb.data, fb.transindex, chunk, 0, chunkLength);
                    req.filedata = chunk;
                    FileBaseMsg rsp = sendMsg(req);
                    if (rsp != null)
                    {
                        FileUpLoadResponse rsp2 = (FileUpLoadResponse)rsp;
                        if (rsp2.result == 0)
                        {
                            // The position advances only after the server accepts the chunk, so a
                            // rejected or unanswered chunk is not counted. transMap then carries
                            // the new position for the progress and completion checks.
                            fb.transindex = fb.transindex + chunkLength;
                            cache.updateTransMap(fb.blockindex, fb.transindex);
                            // A block is done when every byte read for it has been accepted;
                            // clearing fb makes the next pass fetch another block.
                            if (fb.transindex == fb.size)
                            {
                                LogHelper.InfoLog("上传块完成,blockid：" + fb.blockindex + "");
                                fb = null;
                            }
                        }
                        else
                        {
                            // A rejected chunk drops the whole connection and ends this thread
                            // without counting the chunk.
                            if (client != null)
                            {
                                LogHelper.ErrorLog("文件上传失败，返回值：" + rsp2.result + "，断开连接，重新开始");
                                closed(clientID);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // No response is handled the same way as a rejection.
                        if (client != null)
                        {
                            LogHelper.ErrorLog("文件上传失败，断开连接，重新开始");
                            closed(clientID);
                            break;
                        }
                    }
                }
            }
            // Every thread ends here, but only acts while fsm is still set.
            lock (thislock)
            {
                if (fsm != null)
                {
                    if (fsm.isTransComplete())
                    {
                        // State "5" with progress "1" reports the finished transfer, keyed by the
                        // caller's sourceid rather than filesourceid.
                        form.ThreadpWEBFileFail("5", "1", (long)sourceid, "");

                        ChatBoxContent cc = new ChatBoxContent();
                        // The chat record for this source is read, its stored ChatBoxContent is
                        // deserialized, marked with transper 1 and status 5, and written back.
                        // Without a matching record nothing is updated and fsm stays set.
                        List<MsgRecord> l = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(sourceid), TxlConstants.ContactId);
                        if (l.Count > 0)
                        {
                            MsgRecord m = l[0];
                            cc = (ChatBoxContent)NetBits.BytesToObject(m.Content);
                            cc.transper = 1;
                            cc.status = 5;
                            byte[] cdb = NetBits.ObjectToBytes(cc);
                            MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(sourceid), TxlConstants.ContactId, cdb);
                            LogHelper.InfoLog("文件传输完成" + sourceid);
                            fsm = null;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Turns the connection into a request/response call. Each request gets a new sequence
        /// number and is entered in sendMaps before it is sent, so even a fast reply finds it;
        /// doDeliver stores the reply in req.response and notifies the request. The entry is
        /// removed after the wait, so a later reply is dropped, and a null return means no reply
        /// arrived during the wait.
        /// </summary>
        public FileBaseMsg sendMsg(FileBaseMsg req)
        {
            req.seq = Global.MakeSequence();
            string key = req.seq + "";
            sendMaps.Add(key, req);
            client.SendToClient(req);
            //同步
            req.wait(30000);
            sendMaps.Remove(key);
            FileBaseMsg rsp = req.response;
            if (rsp == null)
            {
                LogHelper.ErrorLog("请求：" + req.cmd + "，序列" + req.seq + "没有响应.....");
            }
            return rsp;
        }

        /// <summary>
        /// Decodes a server reply and hands it to the request waiting in sendMaps under the same
        /// sequence number. Only FileInfoResponse and FileUpLoadResponse are decoded. Other
        /// commands, replies with no waiting request and data that fails to decode are logged or
        /// dropped, and the sender then just sees no response.
        /// </summary>
        public void doDeliver(byte[] data, uint cmd, String clientID)
        {
            try
            {
                LogHelper.InfoLog("接收到响应数据，命令字：" + cmd);
                FileBaseMsg req = null;

                switch (cmd)
                {
                    case FileInfoResponse.CMD:
                        req = new FileInfoResponse(cmd);
                        break;
                    case FileUpLoadResponse.CMD:
                        req = new FileUpLoadResponse(cmd);
                        break;
                    default:
                        LogHelper.InfoLog("收到未知的命令字:" + cmd);
                        return;
                }
                req.readObject(data);
                string key = req.seq + "";
                if (sendMaps.ContainsKey(key))
                {
                    FileBaseMsg pending = (FileBaseMsg)sendMaps.getValue(key);
                    pending.response = req;
                    pending.notify();
                }
            }catch(Exception ex)
            {
                LogHelper.ErrorLog("文件传输解包失败",ex);
            }
            return;
        }

        public void completed(long filesourceid, String clientid)
        {

        }

        /// <summary>
        /// 客户端被关闭
        /// </summary>
        public void closed(String clientid)
        {
            // After sendMaps is cleared, replies that come in match no request, and requests
            // already waiting get nothing from doDeliver. The clientid argument is only logged;
            // the connection closed is always this processor's client.
            LogHelper.InfoLog("关闭文件传输客户端连接" + clientid);
            
            sendMaps.clear();
            if (client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Marks the transfer whose connection closed. It finds the source id recorded for this
        /// clientID in sourceClientIds, where the last one enumerated wins if there are several,
        /// closes the cache's file and updates the chat record. Any exception is swallowed, such as
        /// reList[0] throwing when reList is empty.
        /// </summary>
        public void closednotify(String clientID)
        {
            try
            {
                string key = "";
                foreach (KeyValuePair<string, string> kvp in sourceClientIds)
                {
                    if (kvp.Value == clientID)
                    {
                        key = kvp.Key;
                    }
                }
                if (fsm != null)
                {
                    fsm.closeFile();
                }
                {
                    ChatBoxContent cc = new ChatBoxContent();
                    if (key != "")
                    {
                        List<MsgRecord> reList = MsgRecordsDAL.SelectFilePath(Convert.ToInt64(key), TxlConstants.ContactId);
                        MsgRecord m = reList[0];
                        cc = (ChatBoxContent)NetBits.BytesToObject(m.Content);
                        // Status 5, which upload writes on completion, and statuses 11 and 8 are
                        // left as they are; any other status becomes 12. The form then gets the
                        // resulting status with progress "0".
                        if (cc.status != 11 && cc.status != 8 && cc.status != 5)
                            cc.status = 12;
                        byte[] cdb = NetBits.ObjectToBytes(cc);
                        MsgRecordsDAL.UpdateRecordContent(Convert.ToInt64(key), TxlConstants.ContactId, cdb);
                        form.ThreadpWEBFileFail(cc.status.ToString(), "0", Convert.ToInt64(key), "");
                    }
                }
            }
            catch { }        
        }
    }
}
