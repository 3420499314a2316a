/*
 * Declares the name and icon lookups a notification tip uses, keyed by contact or group ID.
 */
using System.Drawing;

namespace VELLENO.Forms
{
    /// <summary>
    /// 供正在使用中的MessageNotifyTipForm调用的。
    /// </summary>
    public interface ITwinkleNotifySupporter
    {
        string GetContactName(string contactID);
        string GetGroupName(string groupID);
        Icon GetHeadIcon(string contactID);
        Icon Icon64 { get; }
        Icon NoneIcon64 { get; }
        Icon GroupIcon { get; }
    }

    /// <summary>
    /// Marks an unhandled message's source as a contact or a group.
    /// </summary>
    public enum UnhandleMessageType
    {
        Contact,
        Group
    }

}
