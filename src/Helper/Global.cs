/*
 * Holds process-wide state: a random per-session factor created when the class is first used, a
 * concurrent contact-status table, and two counters used for request sequence numbers and
 * file-name suffixes. Initialize runs once per process behind an atomic flag. It configures
 * logging, creates the working folders under the program directory, and routes unhandled
 * exceptions to be rethrown or logged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace VELLENO
{
    /// <summary>
    /// 全局状态与启动初始化
    /// </summary>
    public static class Global
    {
        private static int sequence;
        private static int sequence1;
        private static int initialized;

        /// <summary>
        /// 本次会话的加密因子：登录包（固定因子加密）里告诉服务器，之后的 TXL 报文都用它
        /// </summary>
        public static long Encrypt_Factor = NewFactor();

        /// <summary>
        /// 联系人在线状态，键 "contactId_type"，值为状态；多个接收线程同时写
        /// </summary>
        public static readonly StatusTable ContactStatus = new StatusTable();

        /// <summary>
        /// 启动时的一次性初始化：日志、工作目录、未处理异常
        /// </summary>
        public static void Initialize()
        {
            // Exchange sets the flag and returns the old value, so only the first caller on any
            // thread gets past this check; every later call returns immediately.
            if (Interlocked.Exchange(ref initialized, 1) == 1)
            {
                return;
            }
            LogHelper.Configure();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Each folder is created separately, so a failure is logged and the remaining folders
            // are still tried. CreateDirectory does nothing for a folder that already exists.
            foreach (string dir in new[] { "Data", "img", "Audio", "ImgHeard", "FileReceive" })
            {
                try
                {
                    Directory.CreateDirectory(Path.Combine(baseDir, dir));
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("创建目录失败：" + dir, ex);
                }
            }
            // 界面线程的异常抛出 Application.Run，由 Program 记录并上报
            try
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            }
            catch (InvalidOperationException)
            {
                // 已有窗口创建后不能再设置，保持默认
            }
            // Mono 不看上面的模式：点击、按键等处理里的异常交给 ThreadException（没有处理者就打印后继续），在这里重新抛出
            Application.ThreadException += (s, e) => System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.Exception).Throw();
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogHelper.ErrorLog("未处理的异常：", e.ExceptionObject as Exception);
            LogHelper.InfoLog("启动 " + Application.ProductVersion + "，加密因子已生成");
        }

        /// <summary>
        /// 请求序号：线程安全、递增、1..int.MaxValue 循环
        /// </summary>
        public static uint MakeSequence()
        {
            while (true)
            {
                int cur = sequence;
                // This is a compare-and-swap loop: if another thread changes sequence between the
                // read and the swap, the swap fails and the loop retries. Starting from 0, the
                // first value returned is 1, and after int.MaxValue the next value is 1, so 0 is
                // never returned.
                int next = cur >= int.MaxValue ? 1 : cur + 1;
                if (Interlocked.CompareExchange(ref sequence, next, cur) == cur)
                {
                    return (uint)next;
                }
            }
        }

        /// <summary>
        /// 文件名用的唯一后缀（与时间戳拼接）
        /// </summary>
        public static string MakeSequence1()
        {
            // D4 pads the number to at least four digits: 7 becomes "0007", while 12345 stays
            // "12345".
            return Interlocked.Increment(ref sequence1).ToString("D4");
        }

        private static long NewFactor()
        {
            byte[] buf = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                long f;
                do
                {
                    rng.GetBytes(buf);
                    // Masking with long.MaxValue clears the sign bit, and the loop draws again on
                    // 0, so the factor always lies between 1 and long.MaxValue.
                    f = BitConverter.ToInt64(buf, 0) & long.MaxValue;
                } while (f == 0);
                return f;
            }
        }
    }

    /// <summary>
    /// 线程安全的状态表（ContainsKey / 索引器 / Add）
    /// </summary>
    public class StatusTable : ConcurrentDictionary<string, int>
    {
        /// <summary>添加或覆盖（并发下先查后加也不会抛异常）</summary>
        public void Add(string key, int value)
        {
            this[key] = value;
        }
    }
}
