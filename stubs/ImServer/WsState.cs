// IM 消息服务器（WsServer.cs）的内存状态：未确认的聊天消息（发件箱）、离线推送、讨论组、固定群、置顶/免打扰。
// 服务器重启后清空。
using System;
using System.Collections.Generic;
using IPIProtocol.msg;

namespace ImServer
{
    /// <summary>一条发给某些人的聊天消息；收件人回执(33033/33080/33081/33082)前留在其发件箱，重连时补发</summary>
    public class ChatItem
    {
        /// <summary>服务器序号：265/312 的 seq、313/314 中条目的 seq，回执按它销账</summary>
        public uint Seq;
        public long SenderId, ManagerId;
        /// <summary>单聊 "小_大"、讨论组 MD5；固定群为群号</summary>
        public string ConversationId;
        public string[] RecipientIds;
        /// <summary>0 文本(264)，1 语音，2 图片，7/10/12 文件类，11 撤回提示</summary>
        public uint Type, Second, Model;
        public byte[] Content;
        public string Text, Msgid;
        public DateTime SendTime = DateTime.Now;
        /// <summary>在线时以 265 文本推送（264 来的文字），否则 312</summary>
        public bool Json;
        /// <summary>固定群消息（314）：群号与条目（条目 seq 已换成 Seq）</summary>
        public long GroupId;
        public GroupChatReqMsg GroupItem;
    }

    /// <summary>讨论组：首条消息或成员变更时登记</summary>
    public class Discussion
    {
        public string Id, Name = "";
        /// <summary>2 名称已指定</summary>
        public int NameType = 1;
        public long ManagerId;
        public List<long> Members = new List<long>();
        public DateTime Created = DateTime.Now;
    }

    public class FixedGroup
    {
        public long Id, ManagerId;
        public string Name;
        public List<long> Members = new List<long>();
        public DateTime Created = DateTime.Now;
    }

    public class TopState
    {
        public int ConSort, RemindStatus;
    }

    /// <summary>一个联系人在服务器上的东西</summary>
    public class Mailbox
    {
        public readonly List<ChatItem> Outbox = new List<ChatItem>();
        /// <summary>不在线时攒下的推送：JObject 为文本帧，byte[] 为二进制帧；上线时依次发出</summary>
        public readonly List<object> Pending = new List<object>();
        /// <summary>离线期间被撤回的已收消息（331）</summary>
        public readonly List<object> Recalls = new List<object>();
        /// <summary>离线期间别人问"已读了吗"（316）</summary>
        public readonly List<object> ReadQueries = new List<object>();
        public readonly Dictionary<string, TopState> Tops = new Dictionary<string, TopState>();
    }

    public class ImState
    {
        public readonly Dictionary<long, Mailbox> Boxes = new Dictionary<long, Mailbox>();
        public readonly Dictionary<string, Discussion> Discussions = new Dictionary<string, Discussion>();
        public readonly Dictionary<long, FixedGroup> Groups = new Dictionary<long, FixedGroup>();
        private long lastId;

        public Mailbox Box(long contactId)
        {
            Mailbox b;
            if (!Boxes.TryGetValue(contactId, out b)) Boxes[contactId] = b = new Mailbox();
            return b;
        }

        /// <summary>群号、文件 sourceid：毫秒时间×10 单调递增，重启后不与以前的重复，且小于 2^53（网页能精确表示）</summary>
        public long NewId()
        {
            lastId = Math.Max(lastId + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 10);
            return lastId;
        }
    }
}
