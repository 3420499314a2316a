/*
 * Encodes the body of the 104 download request on top of FileBaseMsg. writeBody and readBody go
 * through the same six fields in the same order, so a frame written at one end reads back field
 * for field at the other.
 */
using System.Collections;

namespace IPIProtocol.file
{
    /// <summary>
    /// 104 下载请求: 下载方把已持有的块表发给文件服务器, 服务器回 32872 后推送 103 数据片
    /// </summary>
    public class FileDownloadRequest : FileBaseMsg
    {
        public const uint CMD = 104;

        public long sourceid;
        public int blockCount;
        public int blockLength;
        public int result;
        public ArrayList blockTable;
        public string conversationid;

        /// <summary>
        /// The constructor does not use CMD; the caller supplies the command id that goes into the
        /// header.
        /// </summary>
        public FileDownloadRequest(uint cmd) : base(cmd)
        {
        }

        protected override void writeBody(Writer w)
        {
            w.putLong(sourceid);
            w.putInt(blockCount);
            w.putInt(blockLength);
            w.putInt(result);
            w.putBlockTable(blockTable);
            w.putString(conversationid);
        }

        protected override void readBody(Reader r)
        {
            sourceid = r.getLong();
            blockCount = r.getInt();
            blockLength = r.getInt();
            result = r.getInt();
            blockTable = r.getBlockTable();
            conversationid = r.getString();
        }
    }
}
