/*
 * Moves one conversation's offline batch to and from bytes through ImWriter and ImReader.
 * writeBody writes the header fields, then an entry count, then each MediaImServerBase into the
 * same writer. readBody reads them back in exactly that order, so any field added to one method
 * must be added at the same position in the other. MediaImServerOfflineRsp is the separate JSON
 * acknowledgement for the batch.
 */
using System;
using System.Collections.Generic;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 313 服务器推送一个会话的离线消息 (二进制), 字段按下列顺序:
    /// uint cmd, uint seq, string ConversationId, long ManagerId, int[] Seqs,
    /// int 条数 + 每条 MediaImServerBase. 客户端回 33081 {cmd, conversationId, seqs, result, seq}
    /// </summary>
    public class MediaImServerOfflineReq
    {
        public uint cmd;

        public uint seq;

        public string ConversationId;

        /// <summary>会话管理员(群主)</summary>
        public long ManagerId;

        /// <summary>本批消息的seq, 回执原样带回</summary>
        public int[] Seqs;

        public List<MediaImServerBase> LstOfflineMessages = new List<MediaImServerBase>();

        public byte[] writeBody()
        {
            ImWriter w = new ImWriter();
            w.putUInt(cmd);
            w.putUInt(seq);
            w.putString(ConversationId);
            w.putLong(ManagerId);
            w.putInts(Seqs);
            // A null list and an empty list both encode as count 0 with no entries, so after a
            // round trip the reader always ends up with an empty, non-null list.
            w.putInt(LstOfflineMessages == null ? 0 : LstOfflineMessages.Count);
            if (LstOfflineMessages != null)
            {
                foreach (MediaImServerBase mb in LstOfflineMessages)
                {
                    // Every entry appends into the shared writer w with no per-entry length
                    // prefix, so the reader can find where one entry ends only by parsing all of
                    // its fields in order.
                    mb.write(w);
                }
            }
            return w.toArray();
        }

        public void readBody(byte[] data)
        {
            ImReader r = new ImReader(data);
            cmd = r.getUInt();
            seq = r.getUInt();
            ConversationId = r.getString();
            ManagerId = r.getLong();
            Seqs = r.getInts();
            int n = r.getCount(8);
            // The list is replaced rather than cleared or appended to, so any messages held before
            // readBody are dropped.
            LstOfflineMessages = new List<MediaImServerBase>();
            for (int i = 0; i < n; i++)
            {
                MediaImServerBase mb = new MediaImServerBase();
                mb.read(r);
                LstOfflineMessages.Add(mb);
            }
        }
    }

    /// <summary>
    /// 离线消息中的一条: uint seq, uint type, long SenderId, string[] RecipientIds, uint Second,
    /// string SendTime(yyyyMMddHHmmss), byte[] Content, string Msgid, uint Model.
    /// type: 0/3 文本, 1 语音, 2 图片, 7 小视频, 10 文件, 11 撤回提示, 12 图片(经文件服务器)
    /// </summary>
    public class MediaImServerBase
    {
        public uint seq;

        public uint type;

        public long SenderId;

        public string[] RecipientIds;

        public uint Second;

        public DateTime SendTime;

        public byte[] Content;

        public string Msgid;

        public uint Model;

        /// <summary>
        /// write and read work on the caller's writer or reader instead of building their own byte
        /// arrays. The enclosing batch therefore supplies the framing and the entry count.
        /// </summary>
        internal void write(ImWriter w)
        {
            w.putUInt(seq);
            w.putUInt(type);
            w.putLong(SenderId);
            w.putStrings(RecipientIds);
            w.putUInt(Second);
            w.putTime(SendTime);
            w.putBytes(Content);
            w.putString(Msgid);
            w.putUInt(Model);
        }

        internal void read(ImReader r)
        {
            seq = r.getUInt();
            type = r.getUInt();
            SenderId = r.getLong();
            RecipientIds = r.getStrings();
            Second = r.getUInt();
            SendTime = r.getTime();
            Content = r.getBytes();
            Msgid = r.getString();
            Model = r.getUInt();
        }
    }

    /// <summary>
    /// 33081 离线消息回执 (JSON)
    /// </summary>
    public class MediaImServerOfflineRsp
    {
        public int cmd;

        public uint seq;

        public string conversationId;

        public int[] seqs;

        public int result;
    }
}
