// 替身：CefSharp（IWebBrowser、BindingOptions、WebBrowserExtensions.ExecuteScriptAsync）。
// Stand-in for the embedded Chromium: nothing is rendered. What the program tells the page is printed as
// `page: fn(args)`; the page's own part is played by a page script (PageScript.cs).
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace CefSharp
{
    /// <summary>绑定选项：CamelCaseJavascriptNames 为真（缺省）时页面用首字母小写的方法名。</summary>
    public class BindingOptions
    {
        public bool CamelCaseJavascriptNames { get; set; } = true;
    }

    public interface IWebBrowser
    {
        /// <summary>当前页面的地址</summary>
        string Address { get; }

        void Load(string url);

        /// <summary>把 C# 对象以 name 绑定给页面（同步绑定）</summary>
        void RegisterJsObject(string name, object objectToBind, BindingOptions options = null);
    }

    public static class WebBrowserExtensions
    {
        /// <summary>调用页面里的 JS 函数 methodName(args)：这里把调用打印到控制台和日志。</summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string methodName, params object[] args)
        {
            if (browser == null)
                throw new ArgumentNullException(nameof(browser));
            string script = methodName + "(" + string.Join(", ", (args ?? new object[0]).Select(ToJs)) + ")";
            PageScript.Print("page: " + script);
        }

        /// <summary>参数写成 JS 字面量，同 CefSharp：字符串加双引号转义，数字不分地区，bool 小写</summary>
        internal static string ToJs(object arg)
        {
            if (arg == null)
                return "null";
            if (arg is string s)
                return JsonConvert.ToString(s);
            if (arg is bool b)
                return b ? "true" : "false";
            if (arg is IConvertible c && !(arg is DateTime) && !(arg is char) && !(arg is Enum))
                return c.ToString(CultureInfo.InvariantCulture);
            return JsonConvert.SerializeObject(arg);
        }
    }
}
