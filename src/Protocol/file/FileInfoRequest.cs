/*
 * Encodes the 101 upload handshake: file identity, size, name, sender, time, target type, block
 * layout and the sender's block table. readBody follows exactly the order that writeBody uses.
 */
using System.Collections;

namespace IPIProtocol.file
{
    /// <summary>
    /// 101 上传握手: 上传方告诉接收方(对端或文件服务器)文件信息和块表
    /// </summary>
    public class FileInfoRequest : FileBaseMsg
    {
        public const uint CMD = 101;

        public long sourceid;
        public long fileLength;
        public string fileName;
        public int senderId;
        public string sendTime;
        /// <summary>0 发往对端, 1 发往文件服务器</summary>
        public int type;
        public int blockLength;
        public int blockCount;
        public ArrayList blockTable;
        public string conversationid;

        public FileInfoRequest(uint cmd) : base(cmd)
        {
        }

        protected override void writeBody(Writer w)
        {
            w.putLong(sourceid);
            w.putLong(fileLength);
            // fileName and sendTime are length-prefixed UTF-8, so a null is sent as -1 and comes
            // back as null rather than as an empty string.
            w.putString(fileName);
            w.putInt(senderId);
            w.putString(sendTime);
            w.putInt(type);
            w.putInt(blockLength);
            w.putInt(blockCount);
            // A null table is sent as count -1 and read back as null, while an empty list is sent
            // as count 0.
            w.putBlockTable(blockTable);
            w.putString(conversationid);
        }

        protected override void readBody(Reader r)
        {
            sourceid = r.getLong();
            fileLength = r.getLong();
            fileName = r.getString();
            senderId = r.getInt();
            sendTime = r.getString();
            type = r.getInt();
            blockLength = r.getInt();
            blockCount = r.getInt();
            blockTable = r.getBlockTable();
            conversationid = r.getString();
        }
    }
}
