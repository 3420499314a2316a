/*
 * Packs and unpacks the 16-byte TXL frame header. MessageInfo.writeObject fills in TotalLength and
 * then calls Write, and MessageMapping.Decode calls Read before it touches the body.
 */
using IPIUtility;

namespace IPIProtocol
{
    /// <summary>
    /// TXL消息头，16字节，网络字节序：
    /// 0-1 zip标志(1=消息体deflate压缩)，2-3 命令字，4-7 (status&lt;&lt;24)|整帧长度，8-11 序列号，12-15 保留(0)。
    /// 响应命令字 = 请求命令字 | 0x8000。
    /// </summary>
    public class MessageHeader
    {
        public const int LENGTH = 16;

        public ushort zip { get; set; }

        public ushort Command_Id { get; set; }

        /// <summary>结果码（0-255，占长度字的高8位）</summary>
        public int status { get; set; }

        /// <summary>整帧长度（含头），由writeObject/Decode填写</summary>
        public int TotalLength { get; set; }

        public uint Sequence_Id { get; set; }

        public MessageHeader(ushort commandId)
        {
            Command_Id = commandId;
        }

        public void Write(byte[] frame)
        {
            NetBits.putushort(frame, 0, zip);
            NetBits.putushort(frame, 2, Command_Id);
            // Status and length share one word: status 1 with length 40 gives 0x01000028. A status
            // above 255, or a negative one such as -1 (which becomes 255), or a length above
            // 0xFFFFFF loses its high bits.
            NetBits.putInt(frame, 4, ((uint)(status & 0xFF) << 24) | ((uint)TotalLength & 0xFFFFFF));
            NetBits.putInt(frame, 8, Sequence_Id);
            NetBits.putInt(frame, 12, 0);
        }

        public static MessageHeader Read(byte[] frame)
        {
            MessageHeader h = new MessageHeader(NetBits.getushort(frame, 2));
            uint word = NetBits.getInt(frame, 4);
            h.zip = NetBits.getushort(frame, 0);
            // The top byte comes back as 0-255 and the low 24 bits as the length, which undoes the
            // packing in Write.
            h.status = (int)(word >> 24);
            h.TotalLength = (int)(word & 0xFFFFFF);
            h.Sequence_Id = NetBits.getInt(frame, 8);
            return h;
        }
    }
}
