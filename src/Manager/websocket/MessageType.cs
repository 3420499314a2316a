namespace VELLENO.Manager.websocket
{
    /// <summary>
    /// 推送给主窗口的消息种类
    /// </summary>
    public enum MessageType
    {
        /// <summary>联系人发来的文件</summary>
        ContactFileMessage = 1,
    }
}
