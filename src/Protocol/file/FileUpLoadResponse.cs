/*
 * Acknowledges one 103 slice with the 32871 reply (103 | 0x8000), sending sourceid and blockId
 * after the result.
 */
namespace IPIProtocol.file
{
    /// <summary>
    /// 32871 数据片确认, seq 与对应的 103 相同; result 0 表示已接收
    /// </summary>
    public class FileUpLoadResponse : FileBaseMsg
    {
        public const uint CMD = 32871;

        public int result;
        public long sourceid;
        public int blockId;

        public FileUpLoadResponse(uint cmd) : base(cmd)
        {
        }

        protected override void writeBody(Writer w)
        {
            w.putInt(result);
            w.putLong(sourceid);
            w.putInt(blockId);
        }

        protected override void readBody(Reader r)
        {
            // The read order here must match writeBody: result, then sourceid, then blockId.
            result = r.getInt();
            sourceid = r.getLong();
            blockId = r.getInt();
        }
    }
}
