using System;

namespace VELLENO.Model
{
    /// <summary>
    /// 一条聊天记录
    /// </summary>
    public class MsgRecord
    {
        /// <summary>自增 id，插入时为 null</summary>
        public long? Id { get; set; }
        public string ConversationId { get; set; }
        public string SpeakerId { get; set; }
        /// <summary>"0" 文本 "1" 语音 "2" 图片 "4" 系统 "5" 文件 ...</summary>
        public string Type { get; set; }
        /// <summary>序列化的 ChatBoxContent</summary>
        public byte[] Content { get; set; }
        public DateTime OccureTime { get; set; }
        public string Text { get; set; }
        public string msgid { get; set; }
        public int model { get; set; }
        public string AudioIsRead { get; set; }
        public long sourceid { get; set; }
        /// <summary>已读 "1"/"0"</summary>
        public string IsRead { get; set; }
    }
}
