namespace IPIProtocol.msg
{
    /// <summary>
    /// 312 服务器推送媒体消息 (二进制), 字段按下列顺序:
    /// uint cmd, uint Seq, long SenderId, string ConversationId, string[] RecipientIds, uint Type,
    /// uint Second, byte[] Content, string Msgid, uint Model.
    /// Type: 1 语音, 2 图片, 3 文本, 7 小视频, 10 文件, 12 图片(经文件服务器); 客户端回 33080 {cmd, seq, result}
    /// </summary>
    public class MediaImServerReq
    {
        public uint cmd;

        public uint Seq;

        public long SenderId;

        public string ConversationId;

        public string[] RecipientIds;

        public uint Type;

        public uint Second;

        public byte[] Content;

        public string Msgid;

        public uint Model;

        public byte[] writeBody()
        {
            ImWriter w = new ImWriter();
            w.putUInt(cmd);
            w.putUInt(Seq);
            w.putLong(SenderId);
            w.putString(ConversationId);
            w.putStrings(RecipientIds);
            w.putUInt(Type);
            w.putUInt(Second);
            w.putBytes(Content);
            w.putString(Msgid);
            w.putUInt(Model);
            return w.toArray();
        }

        public void readBody(byte[] data)
        {
            ImReader r = new ImReader(data);
            cmd = r.getUInt();
            Seq = r.getUInt();
            SenderId = r.getLong();
            ConversationId = r.getString();
            RecipientIds = r.getStrings();
            Type = r.getUInt();
            Second = r.getUInt();
            Content = r.getBytes();
            Msgid = r.getString();
            Model = r.getUInt();
        }
    }

    /// <summary>
    /// 33080 312的回执 (JSON)
    /// </summary>
    public class MediaImServerRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }
}
