/*
 * JSON content of a short-video or temporary-file message. It holds file names and path, a source
 * id, total and block lengths, a sequence number, command and operation codes, and the send time
 * as text.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 小视频 / 临时文件消息的 JSON 内容
    /// </summary>
    public class VideoModel
    {
        public string fileName { get; set; }
        public string PicFileName { get; set; }
        /// <summary>base64 预览图</summary>
        public string contant { get; set; }
        public byte[] bContant { get; set; }
        public string filepath { get; set; }
        public long sourceid { get; set; }
        public long fileLength { get; set; }
        public long blockLength { get; set; }
        public int seq { get; set; }
        public int cmd { get; set; }
        public int opttype { get; set; }
        public string sendTime { get; set; }
    }
}
