/*
 * Turns an enum value into display text, such as a LoginEnum result. It returns the [Description]
 * text when there is one, the member name otherwise, and 未知错误(n) for a value with no member.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace IPIProtocol.Helper
{
    public static class EnumHelper
    {
        /// <summary>
        /// 取枚举值的[Description]文字；无描述时返回名称，未定义的值返回"未知错误(值)"
        /// </summary>
        public static string GetDescription(Enum e)
        {
            if (e == null)
            {
                return "";
            }
            if (!Enum.IsDefined(e.GetType(), e))
            {
                // The "D" format gives the raw number, so (LoginEnum)42 yields 未知错误(42).
                return "未知错误(" + e.ToString("D") + ")";
            }
            FieldInfo f = e.GetType().GetField(e.ToString());
            DescriptionAttribute a = f == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(f, typeof(DescriptionAttribute));
            return a == null ? e.ToString() : a.Description;
        }
    }
}
