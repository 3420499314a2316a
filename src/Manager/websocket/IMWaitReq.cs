/*
 * Holds the data for one request that waits for a server reply. Each request kind fills only the
 * fields it needs, such as the file fields for transfers or the group fields for membership
 * changes, and leaves the rest at their defaults. Beyond what it inherits from ImSyncReq it has no
 * behaviour of its own. So whoever builds a request and whoever later consumes it must agree on
 * which fields a given kind sets.
 */
using IPIProtocol;
using IPIProtocol.msg;

namespace VELLENO.Manager.websocket
{
    /// <summary>
    /// 一个等待服务器应答的IM请求: WSManager.dicReq 以seq为键保存, 应答到达时取出交给对应的接收器
    /// </summary>
    public class IMWaitReq : ImSyncReq
    {
        /// <summary>1 图片, 2 临时文件媒体, 12 语音; 固定群为消息类型; 280 为变更类型</summary>
        public int type;

        public string msgid;

        public string conversationId;

        public string conversationIdNew;

        /// <summary>成员ID(不带前缀)</summary>
        public string[] Qcontacts;

        public string content;

        public string FriendName;

        public string DiscussGroupName;

        public string WEBguid;

        public string managerId;

        public int token;

        public int model;

        public string ImageAddress;

        public int second;

        public string sendTime;

        public string imgType;

        public byte[] Bcontent;

        // 文件
        public FileTransmissionReq filereq;

        public long filelength;

        public string filename;

        public string filesourceid;

        // 群
        public int[] Groupmem;

        public long groupId;

        /// <summary>"1" 邀请, "2" 移除, "3" 退出</summary>
        public string ADtype;

        public TempGroupChangeReq tempGroupChangeReq;

        public GroMsgChangeReq groMsgChangeReq;

        public ChangeMsgGro changeMsgGro;

        public GropOnTem grop;

        public sendTopReq sendIsTop;

        public RecallReq recallreq;
    }
}
