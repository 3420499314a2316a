/*
 * Body of the 32872 download reply, which is 104 plus 0x8000: a result code followed by the source
 * id, read back in the order it was written.
 */
namespace IPIProtocol.file
{
    /// <summary>
    /// 32872 下载响应: result 0 成功, 3 文件不存在或已过期
    /// </summary>
    public class FileDownloadResponse : FileBaseMsg
    {
        public const uint CMD = 32872;

        public int result;
        public long sourceid;

        public FileDownloadResponse(uint cmd) : base(cmd)
        {
        }

        protected override void writeBody(Writer w)
        {
            w.putInt(result);
            w.putLong(sourceid);
        }

        protected override void readBody(Reader r)
        {
            result = r.getInt();
            sourceid = r.getLong();
        }
    }
}
