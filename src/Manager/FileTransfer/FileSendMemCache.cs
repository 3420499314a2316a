/*
 * Splits a local file into fixed-size blocks, records how many bytes of each block the server has
 * accepted, and keeps a small in-memory queue of read blocks for the upload threads.
 * calculateFileTempCache only works out the block layout and closes the file again.
 * initSendMemFile reopens the file, seeds the sent-byte record from the server's block table and
 * preloads blocks. Upload threads then take blocks with getFileBlock, where each block taken
 * starts a thread that reads the next unsent block, and they record progress through
 * updateTransMap. transMap and fileBlockMap are shared across those threads and are locked on
 * themselves, while thislock guards file reads and closing.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using IPIProtocol.file;


namespace VELLENO.Manager.FileTransfer
{
    /// <summary>
    /// 文件发送内存缓存类
    /// </summary>
    class FileSendMemCache
    {

        /// <summary>
        /// 文件输出流
        /// </summary>
        private FileStream fs = null; 

        /// <summary>
        /// 文件发送流
        /// </summary>
        private BufferedStream bs;

        /// <summary>
        /// 读缓存锁
        /// </summary>
        private Object thislock = new Object();

        /// <summary>
        /// 文件打开标识
        /// </summary>
        private bool fileopen = false;

        /// <summary>
        /// 文件块缓存集合
        /// </summary>
        private HashMap fileBlockMap = new HashMap();

        /// <summary>
        /// 文件块传输记录
        /// </summary>
        private HashMap transMap = new HashMap();


        /// <summary>
        /// 文件路径
        /// </summary>
        public String filepath { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public String filename { get; set; }
        /// <summary>
        /// 文件路径名称
        /// </summary>
        public String filePathName { get; set; }
        /// <summary>
        /// 文件长度
        /// </summary>
        public long filesize { get; set; }
        /// <summary>
        /// 文件块大小
        /// </summary>
        public int blocksize { get; set; }
        /// <summary>
        /// 最后一块大小
        /// </summary>
        public long lastblocksize { get; set; }
        /// <summary>
        /// 文件块数量
        /// </summary>
        public int blocknum { get; set; }
        /// <summary>
        /// 加载到内存块数量
        /// </summary>
        public int loadindex { get; set; }
        /// <summary>
        /// 传输线程数量
        /// </summary>
        public int transthreadnum { get; set; }


        /// <summary>
        /// 打开文件
        /// </summary>
        public long opensendfile()
        {
            filePathName = filepath;
            // FileMode.OpenOrCreate means a missing path yields a new empty file of length 0
            // instead of an exception. blocksize must already hold a positive value, because
            // BufferedStream uses it as its buffer size.
            fs = new FileStream(filePathName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            bs = new BufferedStream(fs, blocksize);
            // The returned length is what the callers' block layout arithmetic divides.
            filesize = fs.Length;
            fileopen = true;
            return filesize;
        }

        /// <summary>
        /// Same as opensendfile except for FileMode.Open, so a missing file throws
        /// FileNotFoundException instead of being created. calculateFileTempCache uses this variant
        /// when its type is "1".
        /// </summary>
        public long opensendfile1()
        {
            filePathName = filepath;
            fs = new FileStream(filePathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            bs = new BufferedStream(fs, blocksize);
            filesize = fs.Length;
            fileopen = true;
            return filesize;
        }


        /// <summary>
        /// 关闭文件
        /// </summary>
        public void closeFile()
        {
            lock (thislock)
            {
                // The fileopen check lets readFileBlock, its error path and calculateFileTempCache
                // all call this for the same stream, and only the first call closes it.
                if (fs != null && fileopen)
                {
                    fs.Flush();
                    fs.Close();
                    fileopen = false;
                }
            }
        }

        /// <summary>
        /// 传输百分比
        /// </summary>
        public float transPer { get; set; }

        /// <summary>
        /// 计算文件传输百分比
        /// </summary>
        public float calculateTransPer()
        {

            // Counts the blocks whose recorded sent-byte count equals that block's full size and
            // divides by blocknum. With blocknum 4 and blocks 0 and 2 complete this gives 2 / 4 =
            // 0.5. Partly sent blocks add nothing, and blocknum 0 gives 0f / 0 = NaN.
            int i = 0;
            int blockid;
            long p;
            lock (transMap)
            {
                foreach (DictionaryEntry entry in transMap.Entrys())
                {
                    blockid = Convert.ToInt32(entry.Key);
                    p = Convert.ToInt32(entry.Value);
                    // Only the last block can be shorter than blocksize, so it is compared with
                    // lastblocksize; for a 2621440-byte file with 1048576-byte blocks that is
                    // 524288.
                    if (blockid == blocknum - 1)  //最后一块
                    {
                        if (p == lastblocksize)  //最后一块已传输完成
                        {
                            i = i + 1;
                        }
                    }
                    else  //其他块
                    {
                        if (p == blocksize)
                        {
                            i = i + 1;
                        }
                    }
                }
            }
            // The result is also kept in transPer.
            transPer = (float)i / blocknum;
            return transPer;
        }

        /// <summary>
        /// 更新传输记录
        /// </summary>
        public void updateTransMap(int blockid, int transindex)
        {
            // Keys and values are stored as strings, and the other methods parse them back.
            // Removing first turns the call into a replace, so there is one entry per block id and
            // the latest position wins.
            lock (transMap)
            {
                if (transMap.ContainsKey(blockid + ""))
                {
                    transMap.Remove(blockid + "");
                }
                transMap.Add(blockid+"", transindex + "");
            }
        }

        /// <summary>
        /// 计算文件传输临时文件
        /// </summary>
        public static FileSendMemCache calculateFileTempCache(string fpath, string fname, int block, int threadnum,string type)
        {
            // Builds a throwaway cache only to measure the file and lay out its blocks. Nothing is
            // loaded and the file is closed before returning, so the result serves for filesize,
            // blocknum, blocksize and toBlockList.
            FileSendMemCache fsc = new FileSendMemCache();
            fsc.filepath = fpath;
            fsc.filename = fname;
            fsc.blocksize = block;
            fsc.transthreadnum = threadnum;
            // Type "1" requires the file to exist; any other value creates a missing file empty.
            if (type == "1")
            {
                fsc.opensendfile1();
            }
            else
            {
                fsc.opensendfile();
            }
            // With blocksize 1048576 and a 2621440-byte file this gives 2 full blocks and
            // remainder 524288, so blocknum becomes 3 and the last block holds 524288 bytes.
            fsc.blocknum = (int)(fsc.filesize / fsc.blocksize);
            fsc.lastblocksize = fsc.filesize % fsc.blocksize;
            if (fsc.lastblocksize > 0)
            {
                fsc.blocknum = fsc.blocknum + 1;
            }
            // An exact multiple leaves remainder 0 and the last block is full: a 2097152-byte file
            // gives blocknum 2 and lastblocksize 1048576. An empty file gives blocknum 0 and
            // lastblocksize equal to blocksize.
            if (fsc.lastblocksize == 0)
            {
                fsc.lastblocksize = fsc.blocksize;
            }
            // Every block starts at sent position 0, so toBlockList reports the whole file as
            // unsent.
            for (int i = 0; i < fsc.blocknum; i++)
            {
                fsc.transMap.Add(i + "", 0 + "");
            }
            LogHelper.InfoLog("开始计算文件：" + fsc.filename + "，块数：" + fsc.blocknum
                + "，块大小：" + fsc.blocksize + "，加载数：" + fsc.transthreadnum + "，最后一块大小：" + fsc.lastblocksize);
            fsc.closeFile();
            return fsc;
        }

        /// <summary>
        /// Prepares the real sending cache. It reopens the file and keeps it open for
        /// readFileBlock, repeats the layout arithmetic of calculateFileTempCache, and takes each
        /// block's sent position from blockList, so the upload resumes where the server's table
        /// says it stopped. The same blockList it was given is returned.
        /// </summary>
        public ArrayList initSendMemFile(string fpath, string fname, int block, int threadnum, ArrayList blockList)
        {
            filepath = fpath;
            filename = fname;
            blocksize = block;
            transthreadnum = threadnum;
            // The stream opened here stays open until readFileBlock runs past the last block or
            // fails.
            opensendfile();

            blocknum = (int)(filesize / blocksize);
            lastblocksize = filesize % blocksize;

            if (lastblocksize > 0)
            {
                blocknum = blocknum + 1;
            }

            if (lastblocksize == 0)
            {
                lastblocksize = blocksize;
            }

            lock (transMap)
            {
                for (int i = 0; i < blockList.Count; i++)
                {
                    BlockList block1 = (BlockList)blockList[i];
                    // Blocks that the server leaves out of blockList get no entry. readFileBlock
                    // then loads them from position 0, and updateTransMap adds their entries as
                    // they are sent.
                    transMap.Add(block1.blockId + "", block1.uploadPosition + "");
                }
            }

            LogHelper.InfoLog("开始处理文件：" + filename + "，块数：" + blocknum + "，块大小：" + blocksize
                + "，加载数：" + transthreadnum + "，最后一块大小：" + lastblocksize);

            // Preloads up to transthreadnum blocks, one per upload thread. The loop ends because
            // every readFileBlock call either adds a block to fileBlockMap or moves loadindex to
            // blocknum, its error path included. If every block is already fully sent, the first
            // call skips them all, closes the file and loads nothing.
            while (fileBlockMap.Count() < transthreadnum && loadindex < blocknum)
            {
                readFileBlock();
            }

            return blockList;
        }

        /// <summary>
        /// 获取文件块
        /// </summary>
        public FileBlock getFileBlock()
        {
            // Hands out each loaded block once: it is removed from fileBlockMap under the lock
            // before returning, so two threads never get the same block. A null result means
            // either that everything is loaded and taken or that nothing is loaded yet; callers
            // tell these apart with isLoadComplete.
            lock (fileBlockMap)
            {
                FileBlock temp = null;
                if (fileBlockMap.Count() == 0 && isLoadComplete())
                {
                    return null;
                }
                if (fileBlockMap.Count() > 0)
                {
                    // Takes whichever entry the HashMap enumerates first, so blocks need not go
                    // out in index order.
                    foreach (DictionaryEntry entry in fileBlockMap.Entrys())
                    {
                        temp = (FileBlock)entry.Value;
                        break;
                    }
                    fileBlockMap.Remove(temp.blockindex + "");
                    // Each block taken frees one slot, so a new thread reads one more block in its
                    // place. This keeps roughly transthreadnum blocks in memory, and readFileBlock
                    // serializes these loader threads on thislock.
                    Thread th = new Thread(readFileBlock);
                    th.Start();
                }
                return temp;
            }
        }

        /// <summary>
        /// 文件加载完成
        /// </summary>
        public bool isLoadComplete()
        {
            // Becomes true once loadindex has passed every block, whether each was read, skipped
            // as already sent, or abandoned after a read error. Loaded blocks may still be waiting
            // in fileBlockMap or being sent.
            return loadindex == blocknum;
        }

        /// <summary>
        /// 文件传输完成
        /// </summary>
        public bool isTransComplete()
        {
            // Needs an entry for every block, so blocks missing from the server's table count as
            // unfinished until updateTransMap adds them. Each entry must also reach its full size.
            // For example, blocknum 3 with lastblocksize 524288 and entries 1048576, 1048576 and
            // 524288 gives true, and any smaller value returns false at once.
            lock (transMap)
            {
                int blockid;
                long p;
                if (transMap.Count() == blocknum)
                {
                    foreach (DictionaryEntry entry in transMap.Entrys())
                    {
                        blockid = Convert.ToInt32(entry.Key);
                        p = Convert.ToInt64(entry.Value);
                        if (blockid == blocknum - 1)  //最后一块
                        {
                            if (p < lastblocksize)
                            {
                                return false;
                            }
                        }
                        else  //其他块
                        {
                            if (p < blocksize)
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Converts the string entries of transMap back to numbers as BlockList objects and sorts
        /// them with BlockListComparer before returning.
        /// </summary>
        public ArrayList toBlockList()
        {
            ArrayList list = new ArrayList();
            BlockList block;
            foreach (DictionaryEntry entry in transMap.Entrys())
            {
                block = new BlockList();
                block.blockId = Convert.ToInt32(entry.Key);
                block.uploadPosition = Convert.ToInt64(entry.Value);
                list.Add(block);
            }
            BlockListComparer pc = new BlockListComparer();
            list.Sort(pc);  //排序
            return list;
        }

        /// <summary>
        /// 读取文件块
        /// </summary>
        public void readFileBlock()
        {
            // Loads the next block that still has bytes to send, together with its resume
            // position, into fileBlockMap. Under thislock it first moves loadindex past blocks
            // that are fully sent, stops at the first block that is not, and reads it. Past the
            // last block it closes the file instead. The lock keeps the loader threads started by
            // getFileBlock from reading or advancing loadindex at the same time.
            try
            {
                lock (this.thislock)
                {
                    int transi = 0;
                    while (loadindex < blocknum)
                    {
                        // A block with no entry has sent nothing yet, so it starts at 0.
                        transi = 0;
                        if (transMap.ContainsKey(loadindex + ""))
                        {
                            transi = Convert.ToInt32(transMap.getValue(loadindex + ""));
                        }
                        // A block counts as sent only when its recorded position equals its full
                        // size exactly. Any other value, a partly sent block included, stops the
                        // scan so that this block is the one loaded.
                        if (loadindex == blocknum - 1)  //最后一块
                        {
                            if (transi != lastblocksize)
                            {
                                break;
                            }
                            else
                            {
                                loadindex++;
                                // The last block is already complete, so nothing is loaded; the
                                // loop ends and the file is closed below.
                                continue;
                            }
                        }
                        else
                        {
                            if (transi != blocksize)
                            {
                                break;
                            }
                            else
                            {
                                loadindex++;
                                continue;
                            }
                        }
                    }
                    // Reached after skipping every remaining block or on a call after the end,
                    // when the file is no longer needed.
                    if (loadindex >= blocknum)
                    {
                        closeFile();
                        return;
                    }
                    // The last block is read at lastblocksize, so block 2 of a 2621440-byte file
                    // reads 524288 bytes.
                    int size = blocksize;
                    if (loadindex == blocknum - 1)
                    {
                        size = (int)lastblocksize;
                    }
                    Byte[] data = new byte[size];
                    // The cast to long keeps the offset from overflowing int: block 3000 with
                    // blocksize 1048576 starts at 3145728000, which is above int.MaxValue
                    // (2147483647).
                    fs.Seek((long)blocksize * loadindex, SeekOrigin.Begin);
                    // Read may return fewer bytes than size, so fileblock.size records the count
                    // actually read, and upload sends up to that count.
                    int readbytenum = bs.Read(data, 0, size);
                    LogHelper.InfoLog("加载文件到发送缓存，当前块：" + loadindex);
                    FileBlock fileblock = new FileBlock();
                    fileblock.blockindex = loadindex;
                    fileblock.data = data;
                    fileblock.size = readbytenum;
                    // transindex starts at the recorded position, so a partly sent block resumes
                    // from that offset within the block instead of from 0.
                    fileblock.transindex = transi;
                    // loadindex advances inside the fileBlockMap lock together with the Add. This
                    // way getFileBlock never sees isLoadComplete true while the block just read is
                    // still missing from the map.
                    lock (fileBlockMap)
                    {
                        loadindex++;
                        fileBlockMap.Add(fileblock.blockindex + "", fileblock);
                    }
                }

            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("读取发送文件异常", ex);
                // A block that cannot be read ends the loading, so the load loop in initSendMemFile
                // stops, and the file handle is released.
                lock (this.thislock)
                {
                    loadindex = blocknum;
                }
                closeFile();
            }
        }


    }
}
