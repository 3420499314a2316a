/*
 * Assembles a file received in fixed-size blocks and writes it to disk. initReceiveMemFile must be
 * called first: it derives the block count and seeds the per-block progress map and the list of
 * missing blocks from the sender's block list. openreceivefile then picks a non-clashing file
 * name, records it in the stored chat message and opens the output streams. Each incoming chunk
 * goes to addBlockData, which fills an in-memory buffer per block and writes the block at its
 * offset once it is full. fileComplete, schedule and toBlockList report progress from the same
 * tables, and closeFile releases the file.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using IPIProtocol.file;
using IPIUtility;
using VELLENO.DAL;
using VELLENO.Model;
using IPILib.Controls;

/*!
 * <summary>
 *  File传输接收类型
 * </summary>
 */
namespace VELLENO.Manager.FileTransfer
{
    class FileReceiveMemCache
    {
        //文件下载路径
        public string filepath{  get; set;}
        /// <summary>
        /// 文件名
        /// </summary>
        public string filename { get; set; }
        //文件下载路径
        public string filePathName { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long filesize { get; set; }

        public long sourceid { get; set; }
        /// <summary>
        /// 块大小
        /// </summary>
        public int blocksize { get; set; }

        /// <summary>
        /// 最后一块大小
        /// </summary>
        public long lastblocksize { get; set; }

        /// <summary>
        /// 块数量
        /// </summary>
        public int blocknum { get; set; }

        /// <summary>
        /// 创建文件传输标记
        /// </summary>
        public int result { get; set; }

        /// <summary>
        /// Raw file handle used for seeking; bs wraps it with a buffer of blocksize bytes and does
        /// the writing.
        /// </summary>
        private FileStream fs;
        private BufferedStream bs;

        /// <summary>
        /// 用于文件操作的锁
        /// </summary>
        private object thislock = new object();

        /// <summary>
        /// 当下载为文件时,block存储管理类
        /// </summary>
        private HashMap fileBlockMap = new HashMap();

        /// <summary>
        /// 文件传输成功块记录集合
        /// </summary>
        private HashMap transMap = new HashMap();

        /// <summary>
        /// 文件传输剩余块编号集合
        /// </summary>
        private ArrayList restList = new ArrayList();

        public MainForm Mform;

        public int loadindex { get; set; }

        /// <summary>
        /// 剩余块所占比例，小数
        /// </summary>
        public float transPer { get; set; }

        public string Type;
        

        //准备下载文件
        public void openreceivefile()
        {
            // Only a bare leaf name is accepted, so the file is created directly under filepath.
            // Names with directory parts, empty names, "." and ".." throw IOException.
            string leafname = Path.GetFileName(filename);
            if (string.IsNullOrEmpty(leafname) || leafname != filename || leafname == "." || leafname == "..")
            {
                throw new IOException("无效的文件名：" + filename);
            }
            filePathName = filepath + "\\" + filename;
            int i = 1;//重名计数器
            string[] filenames = filename.Split('.');
            string tempfilename = filename;
            // Each pass rebuilds the name from the original dot-separated parts with the next
            // counter, inserting "(i)" before the last extension. For example, "a.txt" becomes
            // "a(1).txt", then "a(2).txt"; "report.tar.gz" becomes "report.tar(1).gz"; a name
            // without dots becomes "readme(1)".
            while (File.Exists(filePathName))
            {
                filePathName = filepath + "\\";
                for (int j = 0; j < filenames.Length; j++)
                {
                    if (j == filenames.Length - 2 || filenames.Length == 1)
                    {
                        filePathName += filenames[j] + "(" + i.ToString() + ").";
                    }
                    else
                    {
                        filePathName += filenames[j] + ".";
                    }
                }
                // Drops the trailing dot left after the last part.
                filePathName = filePathName.Substring(0, filePathName.Length - 1);
                // tempfilename is the final leaf name, later stored in the message record and sent
                // to the form.
                tempfilename = filePathName.Replace(filepath + "\\", "");
                i++;
            }
            // The first matching record's content is deserialized, its filename is replaced by the
            // final name unless Type matches the value tested below, and the content is written
            // back.
            List<MsgRecord> msgRecordsList = MsgRecordsDAL.SelectFileName(sourceid,TxlConstants.ContactId);
            ChatBoxContent cbContent = (ChatBoxContent)NetBits.BytesToObject(msgRecordsList[0].Content);
            if(Type != "12")
            cbContent.filename = tempfilename;
            byte[] content = NetBits.ObjectToBytes(cbContent);
            MsgRecordsDAL.UpdateRecordContent(sourceid, TxlConstants.ContactId, content);
            // The JSON text is assembled by hand from sourceid and the name as returned by
            // Mform.stringToJson.
            string fileNameJson = "{sourceid:'" + sourceid + "',FileName:'" + Mform.stringToJson(tempfilename) + "'}";
            Mform.ThreadpFileName(fileNameJson);
            // The loop above ensured no file existed at this path when checked, so this normally
            // creates a new file.
            fs = new FileStream(filePathName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            // The buffer is one block long, matching the largest single write.
            bs = new BufferedStream(fs, blocksize);
        }

        /// <summary>
        /// 根据文件块信息增加文件块
        /// </summary>
        /// <param name="block"></param>
        /// <param name="data"></param>
        public bool addBlockData(int blockid, byte[] data)
        {
            FileBlock fblock = null;
            //初始化文件块信息
            if (!fileBlockMap.ContainsKey(blockid + ""))
            {
                fblock = new FileBlock();
                fblock.blockindex = blockid;
                //如果是最后一块
                if (blockid == blocknum - 1)
                {
                    fblock.size = lastblocksize;
                }
                else
                {
                    fblock.size = blocksize;
                }
                fblock.transindex = 0;
                fblock.data = new byte[fblock.size];
                fileBlockMap.Add(blockid + "", fblock);
            }
            else
            {
                fblock = (FileBlock)fileBlockMap.getValue(blockid + "");
            }
            //将data保存到数据块
            System.Buffer.BlockCopy(data, 0, fblock.data, fblock.transindex, data.Length);
            fblock.transindex = fblock.transindex + data.Length;

            //将该传送块记录到传送对照表
            if (transMap.ContainsKey(blockid + ""))
            {
                transMap.Remove(blockid + "");
            }
            transMap.Add(blockid + "", fblock.transindex + "");


            //如果该data是一个块的最后一块，开始把整个块数据写到文件
            if (fblock.transindex == fblock.size)
            {
                writeFileBlock(fblock);
                fileBlockMap.Remove(blockid + "");

                //去除已经接收的block
                restList.Remove(blockid+"");
                LogHelper.InfoLog("开始写文件，Block:" + fblock.blockindex + "，大小：" + fblock.size + "，剩余大小：" + restList.Count);

                // Fraction of blocks still missing: 3 left out of 10 gives 0.3, which schedule
                // reports as "0.7".
                transPer = ((float)restList.Count / blocknum);
                //回收数据块
                fblock.data = null;
                fblock = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 判断是否已经下载完成
        /// </summary>
        /// <returns></returns>
        public bool fileComplete()
        {
            // True once every block listed at initialization has been written.
            if (restList.Count == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 传输进度
        /// </summary>
        /// <returns></returns>
        public string schedule()
        {
            float per = (1 - transPer);
            return per+ "";
        }

        /// <summary>
        /// 初始化文件接收缓冲区
        /// </summary>
        /// <param name="fpath">文件路径</param>
        /// <param name="bsize">文件块大小</param>
        /// <param name="blockList">文件接收对照表(filebegin返回的对照表)</param>
        /// <param name="fsize">文件总大小</param>
        /// <param name="sid">sourceid文件传输唯一id</param>
        public void initReceiveMemFile(string fpath,string fname, int bsize,ArrayList blockList, long fsize,long sid,MainForm formM,string type)
        {
            Mform = formM;
            this.filepath = fpath;
            this.filename = fname;
            this.Type = type;
            this.blocksize = bsize;
            this.filesize = fsize;
            this.sourceid = sid;
            // Example: filesize 2500 with blocksize 1000 gives 2 full blocks plus a 500-byte
            // remainder, so blocknum is 3 and lastblocksize is 500. Filesize 2000 gives blocknum 2
            // and lastblocksize 1000. A blocksize of 0 throws DivideByZeroException.
            blocknum = (int)(filesize / blocksize);
            lastblocksize = filesize % blocksize;
            if(lastblocksize>0)
            blocknum=blocknum+1;
            if (lastblocksize == 0)
            {
                lastblocksize = blocksize;
            }

            //先把全部block转换到map和list中
            for (int i = 0; i < blockList.Count; i++)
            {
                BlockList block = (BlockList)blockList[i];

                transMap.Add(block.blockId + "", block.uploadPosition + "");
                restList.Add(block.blockId + "");


            }
            LogHelper.InfoLog("初始化文件接收完成，共需接收块数：" + restList.Count);
            // The file is opened only after the block tables are ready; this throws if the name is
            // invalid.
            openreceivefile();
        }
        
        /// <summary>
        /// 当使用文件传输时，计算文件block和block对象集合
        /// </summary>
        /// <param name="filesize">文件大小</param>
        /// <param name="blocksize">文件切割块大小</param>
        /// <returns></returns>
        public static ArrayList calculateFileBlock(int filesize,int blocksize)
        {
            // Uses the same block count rule as initReceiveMemFile: 2500 bytes in 1000-byte blocks
            // yields ids 0, 1 and 2, each with uploadPosition 0.
            int blocknum = filesize / blocksize;
            int lastblocksize = filesize % blocksize;
            if(lastblocksize>0)
                blocknum=blocknum+1;
            if (lastblocksize == 0)
            {
                lastblocksize = blocksize;
            }


            ArrayList blocklist = new ArrayList();
            for (int i = 0; i < blocknum; i++)
            {
                BlockList block = new BlockList();
                block.blockId = i;
                block.uploadPosition = 0;
                blocklist.Add(block);
            }
            return blocklist;
        }

        /// <summary>
        /// 关闭文件块占用的缓冲区
        /// </summary>
        public void closeFile()
        {
            if (fs != null)
            {
                // Only fs is flushed and closed; bs holds no pending data, because each block
                // write flushes it.
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// 写文件块
        /// </summary>
        /// <param name="fb"></param>
        private void writeFileBlock(FileBlock fb)
        {
            // The lock keeps each seek and its write together, so concurrent blocks can't land at
            // each other's offsets.
            lock (thislock)
            {
                // The long cast keeps the offset from overflowing int: 1,048,576-byte blocks at
                // index 3000 start at 3,145,728,000.
                fs.Seek((long)blocksize * fb.blockindex, SeekOrigin.Begin);

                bs.Write(fb.data, 0, fb.transindex);
                // Flushing after every block pushes the bytes to fs before the next block
                // repositions it.
                bs.Flush();
                fileBlockMap.Remove(fb.blockindex + "");
            }
        }

        /// <summary>
        /// 返回已经成功传输的块对象,用于返回给文件传输发送方对话
        /// </summary>
        /// <returns></returns>
        public ArrayList toBlockList()
        {
            ArrayList blockList = new ArrayList();
            // Each entry becomes a BlockList holding the id and bytes received; sorting by id
            // gives ascending block order whatever the map order.
            foreach (DictionaryEntry de in transMap.Entrys())
            {
                BlockList block = new BlockList();
                block.blockId = Convert.ToInt32(de.Key);
                block.uploadPosition = Convert.ToInt64(de.Value);
                blockList.Add(block);
            }
            BlockListComparer blcomp = new BlockListComparer();
            blockList.Sort(blcomp);
            return blockList;
        }
    }
}
