using System.Collections.Generic;

namespace IPIProtocol
{
    /// <summary>
    /// 通用推送回执 (JSON): 33028 (260 状态变更), 33029 (261 通讯录更新), 34044 (1276 任务下发)
    /// </summary>
    public class ReceiveRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 33033 文本消息推送(265)的回执 (JSON)
    /// </summary>
    public class MsgSendRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 275 讨论组成员变更 (JSON); 响应 33043 {cmd, seq(外层), result}; 其它成员收到同格式的 275 推送
    /// </summary>
    public class TempGroupChangeReq
    {
        public int cmd;

        public uint token;

        public uint seq;

        public List<TempGroupChangeItem> list;
    }

    /// <summary>
    /// 275 中的一项. type 1 邀请, 2 移除, 3 退出, 5 扫码加入; recipientIds 为变更后的全部成员
    /// </summary>
    public class TempGroupChangeItem
    {
        public uint seq;

        public int type;

        public string conversationId;

        /// <summary>yyMMddHHmmss</summary>
        public string sendTime;

        public int[] targetId;

        public int senderId;

        public string[] recipientIds;

        public string imGroupName;

        public int imGroupNameType;
    }

    /// <summary>
    /// 33043 讨论组变更推送(275)的回执 (JSON), seqs 为该项的seq
    /// </summary>
    public class TempGroupChangeRsp
    {
        public int cmd;

        public int seq;

        public int[] seqs;

        public int result;
    }
}
