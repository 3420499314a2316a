/*
 * The constructor builds a throwaway copy of the client's bin directory, edits its config and
 * database, and starts it under mono. Two background threads copy stdout and stderr into one
 * locked buffer, which Output reads. Pids finds every process whose command line holds this copy's
 * exe path, so it also catches processes the client restarts. Dispose kills them, waits and
 * deletes the copy. Windows and Click drive the X display through xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace VELLENO.Tests
{
    /// <summary>
    /// 程序作为自己的进程，照 README / DESIGN §8 的样子运行：bin 目录复制一份，exe 改名（Program 只许一个 ZALTENIA 进程），
    /// 配置的 Server/Port/Url/PageScripts 指向存根服务器，主页面的页面脚本，库里是上次勾了自动登录的李娜(102)，
    /// 在本测试的 DISPLAY 上用 mono 启动。它和它重启出来的进程的输出都收下；结束时按进程号关掉这份 exe 的全部进程。
    /// </summary>
    public sealed class ClientProcess : IDisposable
    {
        public readonly string Dir, Exe;
        private readonly StringBuilder output = new StringBuilder();

        public ClientProcess(StubServer server, string name, params string[] mainPage)
        {
            // The test runner's process id in the name keeps parallel runs apart. A leftover
            // directory is deleted first.
            Dir = Path.Combine(Path.GetTempPath(), name + "-" + Process.GetCurrentProcess().Id);
            string bin = Path.Combine(StubServer.Root(), "src/bin/Debug");
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Path.Combine(Dir, "Data"));
            Directory.CreateDirectory(Path.Combine(Dir, "pages"));
            // Only top-level files are copied, so schema.sql is copied into Data separately.
            foreach (string f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            File.Copy(Path.Combine(bin, "Data/schema.sql"), Path.Combine(Dir, "Data/schema.sql"));
            Exe = Path.Combine(Dir, name + ".exe");
            File.Move(Path.Combine(Dir, "ZALTENIA.exe"), Exe);
            string config = File.ReadAllText(Path.Combine(Dir, "ZALTENIA.exe.config"));
            // Each appSettings value is replaced in place. A key missing from the config gives no
            // match and stays missing.
            foreach (string[] kv in new[] { new[] { "Server", "127.0.0.1" }, new[] { "Port", server.TxlPort.ToString() }, new[] { "Url", "127.0.0.1:" + server.HttpPort }, new[] { "PageScripts", "pages" } })
                config = Regex.Replace(config, "key=\"" + kv[0] + "\" value=\"[^\"]*\"", "key=\"" + kv[0] + "\" value=\"" + kv[1] + "\"");
            File.WriteAllText(Exe + ".config", config);
            // The config must be named after the renamed exe, so the old one is removed.
            File.Delete(Path.Combine(Dir, "ZALTENIA.exe.config"));
            File.WriteAllLines(Path.Combine(Dir, "pages/main.html.txt"), mainPage);
            // The schema runs first, then a user row marked for auto-login and its base-info row.
            // The client then finds the user the summary describes.
            Sql(File.ReadAllText(Path.Combine(Dir, "Data/schema.sql"))
                + "INSERT INTO RbUser (BelongContact, Mobile, PasswordMD5, RbStatus, IsAutoLogin, EntId, EntName, UserName, EntShortName, LoginTime)"
                + " VALUES (102, '13800000002', 'be8810554d1d992341d2b8a2bc890c09', '1', '1', 1001, '星河科技有限公司', '李娜', '星河科技', '2026-01-01 08:00:00.000');"
                + "INSERT INTO APPBaseInfo (BelongContact, Mobile, EntId) VALUES (102, '13800000002', 1001);");
            Process p = Process.Start(new ProcessStartInfo("mono", Exe) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // 各用一个线程读（见 StubServer）
            foreach (StreamReader r in new[] { p.StandardOutput, p.StandardError })
            {
                // Both readers append to the same buffer, so they lock it, and Output locks it
                // too.
                new Thread(() => { for (string l; (l = r.ReadLine()) != null; ) lock (output) output.AppendLine(l); }) { IsBackground = true }.Start();
            }
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>在它的库上执行 SQL，返回第一行第一列</summary>
        public object Sql(string sql)
        {
            // A new connection is opened for every call. ExecuteScalar returns null when the
            // statement gives no rows.
            using (SqliteConnection c = new SqliteConnection("Data Source=" + Path.Combine(Dir, "Data/ZALTENIA.db") + ";Version=3;"))
            using (SqliteCommand cmd = new SqliteCommand(sql, c))
            {
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>运行着的这份 exe 的进程（命令行里有它的路径）</summary>
        public List<int> Pids()
        {
            List<int> pids = new List<int>();
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                try
                {
                    // The mono process qualifies too, because the exe path is one of its
                    // arguments. A process that exits between the listing and the read throws
                    // IOException.
                    if (int.TryParse(Path.GetFileName(d), out pid) && File.ReadAllText(d + "/cmdline").Contains(Exe)) pids.Add(pid);
                }
                catch (IOException)
                {
                    // 进程刚结束
                }
            }
            return pids;
        }

        public static bool Until(Func<bool> done, int seconds = 60)
        {
            // Polls every 200 ms until the deadline. done() is checked once more at the end, so
            // the result matches the final state.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; ) Thread.Sleep(200);
            return done();
        }

        /// <summary>屏幕上可见的、标题为 title 的 X 窗口</summary>
        public static List<string> Windows(string title)
        {
            // Starts one xdotool process per visible window to read its name, trimming the
            // trailing newline before comparing.
            return Xdotool("search --onlyvisible --name .").Split('\n').Where(w => w != "" && Xdotool("getwindowname " + w).TrimEnd('\n') == title).ToList();
        }

        /// <summary>用户点窗口里的 (x, y)：窗口先提到最上面</summary>
        public static void Click(string window, int x, int y)
        {
            // One xdotool call chains the raise, a move relative to the window and a left click.
            Xdotool("windowraise " + window + " mousemove --window " + window + " " + x + " " + y + " click 1");
        }

        private static string Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // stdout is read to the end before WaitForExit so a full pipe cannot block the
                // child.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        public void Dispose()
        {
            foreach (int pid in Pids())
            {
                // A process may already be gone, so Kill failures are ignored.
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
            // Waits up to 10 seconds for the processes to disappear before deleting files they may
            // hold.
            Until(() => Pids().Count == 0, 10);
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
