// 资源类（同 Visual Studio 生成的 Resources.Designer.cs）：Resources.resx 由 Mono resgen 编成
// VELLENO.Properties.Resources.resources（见 Resources.targets）。增加资源时在 .resx 和这里各加一项。
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace VELLENO.Properties
{
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("VELLENO.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static Bitmap 错误提示
        {
            get { return (Bitmap)ResourceManager.GetObject("错误提示", resourceCulture); }
        }

        internal static Bitmap 关闭5
        {
            get { return (Bitmap)ResourceManager.GetObject("关闭5", resourceCulture); }
        }

        internal static Bitmap 关闭33
        {
            get { return (Bitmap)ResourceManager.GetObject("关闭33", resourceCulture); }
        }

        internal static Bitmap 最小化5
        {
            get { return (Bitmap)ResourceManager.GetObject("最小化5", resourceCulture); }
        }

        internal static Bitmap 最小化33
        {
            get { return (Bitmap)ResourceManager.GetObject("最小化33", resourceCulture); }
        }

        internal static Bitmap 设置5
        {
            get { return (Bitmap)ResourceManager.GetObject("设置5", resourceCulture); }
        }

        internal static Bitmap 设置33
        {
            get { return (Bitmap)ResourceManager.GetObject("设置33", resourceCulture); }
        }

        internal static Bitmap 正确提示
        {
            get { return (Bitmap)ResourceManager.GetObject("正确提示", resourceCulture); }
        }

        internal static Bitmap load
        {
            get { return (Bitmap)ResourceManager.GetObject("load", resourceCulture); }
        }

        internal static Bitmap denglu1
        {
            get { return (Bitmap)ResourceManager.GetObject("denglu1", resourceCulture); }
        }

        internal static Bitmap 密码bg
        {
            get { return (Bitmap)ResourceManager.GetObject("密码bg", resourceCulture); }
        }

        internal static Bitmap cancel
        {
            get { return (Bitmap)ResourceManager.GetObject("cancel", resourceCulture); }
        }

        internal static Bitmap denglu
        {
            get { return (Bitmap)ResourceManager.GetObject("denglu", resourceCulture); }
        }

        internal static Bitmap 账号0
        {
            get { return (Bitmap)ResourceManager.GetObject("账号0", resourceCulture); }
        }

        internal static Bitmap 密码0
        {
            get { return (Bitmap)ResourceManager.GetObject("密码0", resourceCulture); }
        }

        internal static Bitmap 手机号
        {
            get { return (Bitmap)ResourceManager.GetObject("手机号", resourceCulture); }
        }

        internal static Bitmap 验证码
        {
            get { return (Bitmap)ResourceManager.GetObject("验证码", resourceCulture); }
        }

        internal static Bitmap code
        {
            get { return (Bitmap)ResourceManager.GetObject("code", resourceCulture); }
        }

        internal static Bitmap 感叹
        {
            get { return (Bitmap)ResourceManager.GetObject("感叹", resourceCulture); }
        }

        internal static Icon grayOA
        {
            get { return (Icon)ResourceManager.GetObject("grayOA", resourceCulture); }
        }

        internal static Icon logo16
        {
            get { return (Icon)ResourceManager.GetObject("logo16", resourceCulture); }
        }
    }
}
