/*
 * Wraps a log4net logger whose configuration happens lazily, once, under a lock; each log call
 * first ensures configuration, then writes and swallows any exception. Configure applies the
 * configuration file's log4net section when one exists. It falls back to a rolling UTF-8 file plus
 * console output whenever the repository is still unconfigured or its root has no appenders.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace VELLENO
{
    /// <summary>
    /// 日志（log4net）。配置取自程序配置文件的 log4net 节；没有该节时写 log\ZALTENIA.log 并输出到控制台。
    /// 从不抛出异常。
    /// </summary>
    public static class LogHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LogHelper));
        private static readonly object cfgLock = new object();
        private static bool configured;

        /// <summary>读取配置（Global.Initialize 调用；未调用时第一次写日志时自动完成）</summary>
        public static void Configure()
        {
            lock (cfgLock)
            {
                if (configured)
                {
                    return;
                }
                // The flag is set before the attempt, so a failed configuration is never retried;
                // later log calls use whatever state log4net was left in.
                configured = true;
                try
                {
                    if (System.Configuration.ConfigurationManager.GetSection("log4net") != null)
                    {
                        XmlConfigurator.Configure();
                    }
                    Hierarchy repo = (Hierarchy)LogManager.GetRepository(typeof(LogHelper).Assembly);
                    // This check also runs after XmlConfigurator, so a section that defines no
                    // root appenders still receives the default outputs.
                    if (!repo.Configured || repo.Root.Appenders.Count == 0)
                    {
                        ConfigureDefault(repo);
                    }
                }
                catch (Exception ex)
                {
                    // The failure goes to the error console, because the logger itself may be what
                    // failed.
                    Console.Error.WriteLine("log4net 配置失败：" + ex.Message);
                }
            }
        }

        private static void ConfigureDefault(Hierarchy repo)
        {
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            RollingFileAppender file = new RollingFileAppender();
            file.File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "ZALTENIA.log");
            file.AppendToFile = true;
            // Rolls by size: once the file reaches 5MB it is moved aside, and at most five older
            // files are kept.
            file.RollingStyle = RollingFileAppender.RollingMode.Size;
            file.MaxSizeRollBackups = 5;
            file.MaximumFileSize = "5MB";
            file.Encoding = System.Text.Encoding.UTF8;
            file.Layout = layout;
            file.ActivateOptions();
            ConsoleAppender console = new ConsoleAppender();
            console.Layout = layout;
            console.ActivateOptions();
            repo.Root.AddAppender(file);
            repo.Root.AddAppender(console);
            // Level All lets every message through, including debug.
            repo.Root.Level = log4net.Core.Level.All;
            repo.Configured = true;
        }

        public static void InfoLog(string msg)
        {
            try
            {
                Configure();
                log.Info(msg);
            }
            catch
            {
            }
        }

        public static void ErrorLog(string msg)
        {
            try
            {
                Configure();
                log.Error(msg);
            }
            catch
            {
            }
        }

        public static void ErrorLog(string msg, Exception ex)
        {
            try
            {
                Configure();
                log.Error(msg, ex);
            }
            catch
            {
            }
        }
    }
}
