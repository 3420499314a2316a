namespace IPIProtocol.msg
{
    /// <summary>
    /// 289 心跳 (二进制): int32 cmd, int32 seq.
    /// 服务器回 33057, 文本 {cmd, seq} 或二进制 int32 33057 + int64 seq
    /// </summary>
    public class HeartBeatReq : ImSyncReq
    {
        public int cmd;

        public int seq;

        /// <summary>收到33057回应时置true</summary>
        public bool result;

        public byte[] writeBody()
        {
            ImWriter w = new ImWriter();
            w.putInt(cmd);
            w.putInt(seq);
            return w.toArray();
        }

        public void readBody(byte[] data)
        {
            ImReader r = new ImReader(data);
            cmd = r.getInt();
            seq = r.getInt();
        }
    }
}
