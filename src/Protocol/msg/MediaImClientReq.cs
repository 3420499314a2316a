namespace IPIProtocol.msg
{
    /// <summary>
    /// 311 客户端发送媒体消息 (二进制), 字段按下列顺序:
    /// uint cmd, uint seq, uint token, uint managerId, string conversationId, int idCount, string[] recipientIds,
    /// uint type(1 语音, 2 图片, 临时文件为其filetype), string imgType, uint second, int count, byte[] content,
    /// string msgid, uint model. 响应 33079 {cmd, seq, result}
    /// </summary>
    public class MediaImClientReq
    {
        public uint cmd;

        public uint seq;

        public uint token;

        public uint managerId;

        public string conversationId;

        public int idCount;

        public string[] recipientIds;

        public uint type;

        public string imgType;

        public uint second;

        /// <summary>content的字节数</summary>
        public int count;

        public byte[] content;

        public string msgid;

        /// <summary>1 阅后即焚</summary>
        public uint model;

        public byte[] writeBody()
        {
            ImWriter w = new ImWriter();
            w.putUInt(cmd);
            w.putUInt(seq);
            w.putUInt(token);
            w.putUInt(managerId);
            w.putString(conversationId);
            w.putInt(idCount);
            w.putStrings(recipientIds);
            w.putUInt(type);
            w.putString(imgType);
            w.putUInt(second);
            w.putInt(count);
            w.putBytes(content);
            w.putString(msgid);
            w.putUInt(model);
            return w.toArray();
        }

        public void readBody(byte[] data)
        {
            ImReader r = new ImReader(data);
            cmd = r.getUInt();
            seq = r.getUInt();
            token = r.getUInt();
            managerId = r.getUInt();
            conversationId = r.getString();
            idCount = r.getInt();
            recipientIds = r.getStrings();
            type = r.getUInt();
            imgType = r.getString();
            second = r.getUInt();
            count = r.getInt();
            content = r.getBytes();
            msgid = r.getString();
            model = r.getUInt();
        }
    }

    /// <summary>
    /// 小视频请求 (JSON), 现由 293 临时文件 + 311 代替
    /// </summary>
    public class SmallVideoReq
    {
        public int cmd;

        public int seq;

        public int token;
    }
}
