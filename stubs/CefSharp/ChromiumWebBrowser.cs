// 替身：CefSharp.WinForms.ChromiumWebBrowser —— 一个普通的 Control。
// It remembers the URL (ctor / Load) and the registered objects; once it has a window handle (its form is
// shown), each page it loads plays that page's script (PageScript.cs) against the registered objects, once the
// UI thread has finished the work in hand.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, KeyValuePair<object, BindingOptions>> objects =
            new Dictionary<string, KeyValuePair<object, BindingOptions>>();
        private int page;          // 每加载一次加一：旧页面的脚本随之停下
        private int started = -1;  // 已开始播放脚本的页面

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public void Load(string url)
        {
            lock (sync)
            {
                Address = url;
                page++;
            }
            TryStart();
        }

        public void RegisterJsObject(string name, object objectToBind, BindingOptions options = null)
        {
            if (objectToBind == null)
                throw new ArgumentNullException(nameof(objectToBind));
            lock (sync)
            {
                if (objects.ContainsKey(name))
                    throw new ArgumentException("对象 " + name + " 已经注册过", nameof(name));
                objects[name] = new KeyValuePair<object, BindingOptions>(objectToBind, options ?? new BindingOptions());
            }
            TryStart();
        }

        /// <summary>已注册对象的快照（名称 → 对象、选项）</summary>
        internal List<KeyValuePair<string, KeyValuePair<object, BindingOptions>>> Bound()
        {
            lock (sync)
                return new List<KeyValuePair<string, KeyValuePair<object, BindingOptions>>>(objects);
        }

        /// <summary>第 n 次加载的页面是否仍在显示</summary>
        internal bool IsCurrent(int n)
        {
            lock (sync)
                return n == page && !IsDisposed && !Disposing;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            TryStart();
        }

        protected override void Dispose(bool disposing)
        {
            lock (sync)
                page++;
            base.Dispose(disposing);
        }

        // 有窗口、有地址、有绑定对象时，页面才算加载：播放它的脚本（每个页面一次）
        private void TryStart()
        {
            string url;
            int n;
            lock (sync)
            {
                if (!IsHandleCreated || objects.Count == 0 || string.IsNullOrEmpty(Address) || started == page)
                    return;
                started = n = page;
                url = Address;
            }
            // 真浏览器的页面加载完才调用进来：等界面线程做完手头的事（如 Show() 之后的几行）再开始
            BeginInvoke(new Action(() => PageScript.Start(this, url, n)));
        }
    }
}
