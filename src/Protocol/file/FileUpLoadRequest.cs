/*
 * Carries one 103 data slice: the block id, the offset within that block, a result field and the
 * raw bytes, all encoded by the shared FileBaseMsg writer.
 */
namespace IPIProtocol.file
{
    /// <summary>
    /// 103 数据片: 上传方发给接收方, 下载时由文件服务器推给下载方
    /// </summary>
    public class FileUpLoadRequest : FileBaseMsg
    {
        public const uint CMD = 103;

        public long sourceid;
        public int blockId;
        /// <summary>本片在块内的偏移</summary>
        public long position;
        public int result;
        public byte[] filedata;

        public FileUpLoadRequest(uint cmd) : base(cmd)
        {
        }

        protected override void writeBody(Writer w)
        {
            w.putLong(sourceid);
            w.putInt(blockId);
            w.putLong(position);
            w.putInt(result);
            // A null filedata is sent as length -1 and read back as null; an empty slice arrives
            // as a zero-length array.
            w.putBytes(filedata);
        }

        protected override void readBody(Reader r)
        {
            sourceid = r.getLong();
            blockId = r.getInt();
            position = r.getLong();
            result = r.getInt();
            filedata = r.getBytes();
        }
    }
}
