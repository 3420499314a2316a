using System.Collections.Generic;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 314 固定群消息 (二进制, 客户端发送与服务器推送同一格式), 字段按下列顺序:
    /// int cmd, uint seq, uint token, long groupId, int imCount, int 条数 + 每条 GroupChatReqMsg.
    /// 客户端发送时以 list[0].seq 等待 33082; 收到推送时回 33082 {cmd, groupId, seqs, result}
    /// </summary>
    public class SendStaticGroupMsgReq
    {
        public int cmd;

        public uint seq;

        public uint token;

        public long groupId;

        public int imCount;

        public List<GroupChatReqMsg> list = new List<GroupChatReqMsg>();

        public byte[] writeBody()
        {
            ImWriter w = new ImWriter();
            w.putInt(cmd);
            w.putUInt(seq);
            w.putUInt(token);
            w.putLong(groupId);
            w.putInt(imCount);
            w.putInt(list == null ? 0 : list.Count);
            if (list != null)
            {
                foreach (GroupChatReqMsg item in list)
                {
                    item.write(w);
                }
            }
            return w.toArray();
        }

        public void readBody(byte[] data)
        {
            ImReader r = new ImReader(data);
            cmd = r.getInt();
            seq = r.getUInt();
            token = r.getUInt();
            groupId = r.getLong();
            imCount = r.getInt();
            int n = r.getCount(8);
            list = new List<GroupChatReqMsg>();
            for (int i = 0; i < n; i++)
            {
                GroupChatReqMsg item = new GroupChatReqMsg();
                item.read(r);
                list.Add(item);
            }
        }
    }

    /// <summary>
    /// 固定群中的一条消息: uint seq, uint type(0 文本, 1 语音, 2 图片, 3 表情, 7/10/12 文件类), uint senderId,
    /// string sendTime, string imgType, ushort second, int count, byte[] content, string msgid, uint model
    /// </summary>
    public class GroupChatReqMsg
    {
        public uint seq;

        public uint type;

        public uint senderId;

        public string sendTime;

        public string imgType;

        public ushort second;

        /// <summary>content的字节数</summary>
        public int count;

        public byte[] content;

        public string msgid;

        public uint model;

        internal void write(ImWriter w)
        {
            w.putUInt(seq);
            w.putUInt(type);
            w.putUInt(senderId);
            w.putString(sendTime);
            w.putString(imgType);
            w.putShort(second);
            w.putInt(count);
            w.putBytes(content);
            w.putString(msgid);
            w.putUInt(model);
        }

        internal void read(ImReader r)
        {
            seq = r.getUInt();
            type = r.getUInt();
            senderId = r.getUInt();
            sendTime = r.getString();
            imgType = r.getString();
            second = r.getShort();
            count = r.getInt();
            content = r.getBytes();
            msgid = r.getString();
            model = r.getUInt();
        }
    }

    /// <summary>
    /// 固定群消息回执 (JSON): 33082 (314) / 33049 (281).
    /// 服务器对客户端314的33082应答须带 seqs:[list[0].seq], seq 填 list[0].seq 或不填
    /// </summary>
    public class SendStaticGroupMsgRsp
    {
        public int cmd;

        public int seq;

        public string groupId;

        public int[] seqs;

        public int result;
    }
}
