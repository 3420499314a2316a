/*
 * Encodes and decodes the binary body of a fixed-group system notice. writeBody and readBody walk
 * the same field order through ImWriter and ImReader: the header ints, then an entry count, then
 * each StaticGroupXT as seq, type, senderId and content. Any change to one side must be made to
 * the other, or bodies will stop round-tripping.
 */
using System.Collections.Generic;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 281 固定群系统通知 (二进制), 字段按下列顺序:
    /// int cmd, uint seq, long groupId, int imCount, int 条数 + 每条 StaticGroupXT.
    /// 客户端回 33049 {cmd, groupId, seqs, result}
    /// </summary>
    public class StaticGroupXTReqMsg
    {
        public int cmd;

        public uint seq;

        public long groupId;

        public int imCount;

        public List<StaticGroupXT> list = new List<StaticGroupXT>();

        public byte[] writeBody()
        {
            ImWriter w = new ImWriter();
            w.putInt(cmd);
            w.putUInt(seq);
            w.putLong(groupId);
            w.putInt(imCount);
            // A null list is written as a count of zero, so reading that body back gives an empty
            // list rather than null.
            w.putInt(list == null ? 0 : list.Count);
            if (list != null)
            {
                foreach (StaticGroupXT item in list)
                {
                    w.putUInt(item.seq);
                    w.putUInt(item.type);
                    w.putLong(item.senderId);
                    w.putBytes(item.content);
                }
            }
            return w.toArray();
        }

        public void readBody(byte[] data)
        {
            ImReader r = new ImReader(data);
            cmd = r.getInt();
            seq = r.getUInt();
            groupId = r.getLong();
            imCount = r.getInt();
            int n = r.getCount(20);
            // The list is replaced rather than appended to, so reading into a reused object drops
            // any earlier entries.
            list = new List<StaticGroupXT>();
            for (int i = 0; i < n; i++)
            {
                StaticGroupXT item = new StaticGroupXT();
                item.seq = r.getUInt();
                item.type = r.getUInt();
                item.senderId = r.getLong();
                item.content = r.getBytes();
                list.Add(item);
            }
        }
    }

    /// <summary>
    /// 一条通知: uint seq, uint type(4 显示), long senderId, byte[] content(文本)
    /// </summary>
    public class StaticGroupXT
    {
        public uint seq;

        public uint type;

        public long senderId;

        public byte[] content;
    }
}
