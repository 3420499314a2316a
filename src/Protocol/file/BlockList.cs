/*!
 * <summary>
 *   块表中的一项: 某个文件块目的端已持有的字节数
 * </summary>
 */
namespace IPIProtocol.file
{
    public class BlockList
    {
        /// <summary>块号, 从0开始</summary>
        public int blockId;

        /// <summary>该块已上传(目的端已持有)的字节数</summary>
        public long uploadPosition;

        /// <summary>该块已下载的字节数</summary>
        public long downloadPosition;
    }
}
