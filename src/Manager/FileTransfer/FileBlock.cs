/*!
 * <summary>
 *  File传输块类型
 * </summary>
 */
namespace VELLENO.Manager.FileTransfer
{
    /// <summary>
    /// Holds one block being received. data is allocated at size bytes, and transindex counts the
    /// bytes filled so far; the block is complete when transindex equals size.
    /// </summary>
    internal class FileBlock
    {
        /// <summary>
        /// 文件块id
        /// </summary>
        public int blockindex { get; set; }

        /// <summary>
        /// 文件块大小
        /// </summary>
        public long size { get; set; }

        /// <summary>
        /// 文件块数据
        /// </summary>
        public byte[] data { get; set; }

        /// <summary>
        /// 文件块当前传输大小
        /// </summary>
        public int transindex { get; set; }

    }
}
