/*
 * Body of the 32869 upload handshake reply (101 | 0x8000): result, block layout, a position and
 * the receiver's block table, written and read in one fixed order.
 */
using System.Collections;

namespace IPIProtocol.file
{
    /// <summary>
    /// 32869 上传握手响应: result 0 表示可以上传, blockTable 为接收方已持有的字节数(用于续传)
    /// </summary>
    public class FileInfoResponse : FileBaseMsg
    {
        public const uint CMD = 32869;

        public int result;
        public long sourceid;
        public int blockCount;
        public int blockLength;
        public long position;
        public ArrayList blockTable;
        public string conversationid;

        public FileInfoResponse(uint cmd) : base(cmd)
        {
        }

        protected override void writeBody(Writer w)
        {
            w.putInt(result);
            w.putLong(sourceid);
            w.putInt(blockCount);
            w.putInt(blockLength);
            // position is 8 bytes that sit between blockLength and the table; moving it in only
            // writeBody or only readBody would shift every later field.
            w.putLong(position);
            w.putBlockTable(blockTable);
            w.putString(conversationid);
        }

        protected override void readBody(Reader r)
        {
            result = r.getInt();
            sourceid = r.getLong();
            blockCount = r.getInt();
            blockLength = r.getInt();
            position = r.getLong();
            blockTable = r.getBlockTable();
            conversationid = r.getString();
        }
    }
}
