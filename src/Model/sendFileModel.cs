/*
 * Result of choosing a file to send, passed to the page. Every field, including the ids and the
 * length, is a string, so it all serializes as text.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 选择发送的文件，序列化给页面
    /// </summary>
    public class sendFileModel
    {
        public string result { get; set; }
        public string sourceid { get; set; }
        public string filename { get; set; }
        public string fileext { get; set; }
        public string filepathname { get; set; }
        public string filelength { get; set; }
        public string status { get; set; }
        public string msgid { get; set; }
    }
}
