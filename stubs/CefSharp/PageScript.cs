// 替身的一部分：页面脚本，代替网页本身（CefSharp 替身里，页面的 JS 由它扮演）。
// When a ChromiumWebBrowser with registered objects loads a URL, `<PageScripts>/<file name of the URL>.txt` runs
// on a worker thread (appSettings key PageScripts, relative to the exe folder; unset = no script). One JSON
// array per line, in order:
//   ["method", "arg", ...]    calls that public method of a registered object (or "name.method" for the object
//                             registered as name), string args converted to the parameter types; the return
//                             value is printed
//   ["sleep", ms]             waits
// Blank lines and lines starting with # are skipped. Loading another page (or disposing the browser) stops it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    internal static class PageScript
    {
        private static readonly object printLock = new object();

        internal static void Print(string line)
        {
            lock (printLock)
            {
                Console.WriteLine(line);
                Trace.WriteLine(line);
            }
        }

        /// <summary>url 对应的脚本文件；PageScripts 未设置时为 null</summary>
        internal static string FileFor(string url)
        {
            string folder = ConfigurationManager.AppSettings["PageScripts"];
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(url))
                return null;
            string name = url;
            int cut = name.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
                name = name.Substring(0, cut);
            name = name.TrimEnd('/', '\\');
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder), name + ".txt");
        }

        internal static void Start(ChromiumWebBrowser browser, string url, int page)
        {
            string file = FileFor(url);
            if (file == null)
                return;
            if (!File.Exists(file))
            {
                Print("script: no page script " + file + " for " + url);
                return;
            }
            var thread = new Thread(() => Run(browser, file, page)) { IsBackground = true, Name = "page script " + Path.GetFileName(file) };
            thread.Start();
        }

        private static void Run(ChromiumWebBrowser browser, string file, int page)
        {
            Print("script: start " + file);
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (!browser.IsCurrent(page))
                {
                    Print("script: stopped " + file + " (page left)");
                    return;
                }
                JArray call;
                try
                {
                    call = JArray.Parse(line);
                    if (call.Count == 0 || call[0].Type != JTokenType.String)
                        throw new JsonException("first element must be the method name");
                }
                catch (JsonException ex)
                {
                    Print("script: bad line " + line + ": " + ex.Message);
                    continue;
                }
                string method = (string)call[0];
                List<JToken> args = call.Skip(1).ToList();
                if (method == "sleep")
                    Thread.Sleep(args.Count > 0 ? (int)Convert.ToDouble(Text(args[0])) : 0);
                else
                    Call(browser, method, args);
            }
            Print("script: end " + file);
        }

        /// <summary>
        /// Unlike CefSharp, where a page reaches a bound method only through the name its object
        /// was registered under, in this stub a method name without a dot is tried on each
        /// registered object in turn. The first public instance method whose JavaScript name and
        /// argument count match is invoked.
        /// </summary>
        private static void Call(ChromiumWebBrowser browser, string method, List<JToken> args)
        {
            string shown = method + "(" + string.Join(", ", args.Select(a => a.ToString(Formatting.None))) + ")";
            string objName = null, name = method;
            int dot = method.LastIndexOf('.');
            if (dot > 0)
            {
                objName = method.Substring(0, dot);
                name = method.Substring(dot + 1);
            }
            foreach (var bound in browser.Bound())
            {
                if (objName != null && bound.Key != objName)
                    continue;
                object target = bound.Value.Key;
                bool camel = bound.Value.Value.CamelCaseJavascriptNames;
                MethodInfo m = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => JsName(x.Name, camel) == name && x.GetParameters().Length == args.Count);
                if (m == null)
                    continue;
                shown = bound.Key + "." + shown;
                object result;
                try
                {
                    ParameterInfo[] ps = m.GetParameters();
                    object[] values = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                        values[i] = ToParameter(args[i], ps[i].ParameterType);
                    result = m.Invoke(target, values);
                }
                catch (Exception ex)
                {
                    Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    Print("script: " + shown + " threw " + inner.GetType().Name + ": " + inner.Message);
                    Trace.WriteLine(inner.ToString());
                    return;
                }
                // In this stub the method's result, or the exception it throws, is only printed.
                // In CefSharp it goes back to the script that made the call.
                Print("script: " + shown + " -> " + (m.ReturnType == typeof(void) ? "(void)" : result == null ? "null" : result.ToString()));
                return;
            }
            Print("script: no method " + shown + " with " + args.Count + " argument(s) on the page's objects");
        }

        private static string JsName(string name, bool camel)
        {
            return camel && name.Length > 0 ? char.ToLowerInvariant(name[0]) + name.Substring(1) : name;
        }

        private static string Text(JToken t)
        {
            return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
        }

        /// <summary>把一个 JSON 值转成参数类型：字符串按类型的转换器（不分地区）转，其余交给 Json.NET</summary>
        private static object ToParameter(JToken t, Type type)
        {
            if (t.Type == JTokenType.Null)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type == typeof(string) || type == typeof(object))
                return Text(t);
            if (t.Type == JTokenType.String)
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString((string)t);
            return t.ToObject(type);
        }
    }
}
