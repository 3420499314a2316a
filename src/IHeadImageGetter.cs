/*
 * Declares a lookup that returns the head image for a given contact.
 */
using VELLENO.Model;
using System.Drawing;

namespace VELLENO
{
    /// <summary>
    /// 正在使用中的，供点击查看详情调用，获得会话的头像
    /// </summary>
    public interface IHeadImageGetter
    {
        Image GetHeadImage(Contract contact);

    }

}
