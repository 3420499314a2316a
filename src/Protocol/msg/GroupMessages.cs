using System;
using System.Collections.Generic;

namespace IPIProtocol.msg
{
    /// <summary>
    /// 276 创建固定群 (JSON); 服务器向成员推送 279 {cmd, seq, groupId, groupName, managerId, members}
    /// </summary>
    public class CreateGroupReq
    {
        public int cmd;

        public uint seq;

        public string groupName;

        public int token;

        public int[] members;
    }

    /// <summary>
    /// 新建群的信息 (33044 应答 / 279 推送), 客户端据此保存群
    /// </summary>
    public class CreateGroupRsp
    {
        public int cmd;

        public int seq;

        public long groupId;

        public string GroupName;

        public DateTime CreateTime;

        public long belongContact;
    }

    /// <summary>
    /// 33047 群同步推送(279)的回执 (JSON)
    /// </summary>
    public class GroupSyncPushRsp
    {
        public int cmd;

        public int seq;

        public long groupId;

        public int result;
    }

    /// <summary>
    /// 280 固定群成员/名称变更 (JSON). type 0 改名, 4 解散(targetId 为 null), 其它为增删成员;
    /// 服务器随后向成员推送 279 / 281
    /// </summary>
    public class GroupInviteReq
    {
        public int cmd;

        public int seq;

        public string groupName;

        public int token;

        public long groupId;

        public int type;

        public int[] targetId;
    }

    /// <summary>
    /// 294 讨论组改名 (JSON); 响应 33062 {cmd, seq, result}; 其它成员收到 294 推送
    /// </summary>
    public class GroMsgChangeReq
    {
        public int cmd;

        public int token;

        public int seq;

        public List<ChangeMsgGro> list;
    }

    /// <summary>
    /// 294 中的一项; recipientIds 为 "3_"+联系人ID; imGroupNameType "2" 表示名称已被指定
    /// </summary>
    public class ChangeMsgGro
    {
        public int seq;

        public string conversationId;

        public int senderId;

        /// <summary>yyMMddHHmmss</summary>
        public string sendTime;

        public string[] recipientIds;

        public string imGroupName;

        public string imGroupNameType;
    }

    /// <summary>
    /// 33062 讨论组改名推送(294)的回执 (JSON)
    /// </summary>
    public class GroMsgChangeRsp
    {
        public int cmd;

        public int seq;

        public int[] seqs;

        public int result;
    }

    /// <summary>
    /// 321 讨论组升级为固定群 (JSON); 响应 33089 {cmd, seq, groupId}; 其它成员收到 321 推送
    /// {cmd, seq, groupId, managerId, tempGroupId, tempGroupName}
    /// </summary>
    public class GropOnTem
    {
        public int cmd;

        public int seq;

        public long managerId;

        public string tempGroupId;

        public string tempGroupName;

        public long groupId;

        public string type;
    }

    /// <summary>
    /// 33089 升级推送(321)的回执 (JSON)
    /// </summary>
    public class GropOnTemRsp
    {
        public int cmd;

        public int seq;

        public long groupId;

        public int result;
    }

    /// <summary>
    /// 请求全量固定群列表 (JSON); 服务器以 327 推送
    /// </summary>
    public class StaticGroupFullReq
    {
        public int cmd;

        public int seq;

        public int token;
    }

    /// <summary>
    /// 33095 全量固定群推送(327)的回执 (JSON)
    /// </summary>
    public class GroupFullRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 33096 全量讨论组推送(328)的回执 (JSON)
    /// </summary>
    public class TempGroupFullRsp
    {
        public int cmd;

        public int seq;

        public int result;
    }

    /// <summary>
    /// 328 全量讨论组推送的头部: count 为 groupList 中的组数
    /// </summary>
    public class StaticGroupFullRsp
    {
        public int cmd;

        public int seq;

        public int count;
    }
}
