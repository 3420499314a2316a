/*
 * Starts the desktop client in one of three ways. With any command-line argument it initializes
 * global state, shows the update dialog modally and then runs the login form built from the first
 * argument. Without arguments it first looks for another process of the same executable; if there
 * is none it runs the same update-then-login sequence. On any exception from that sequence it logs
 * the error, posts a report to the message server when its address and port are known, and kills
 * its own process. If another instance exists, it finds a window by title and sends it a
 * WM_COPYDATA message instead of opening a second UI.
 */
using VELLENO.Forms;
using VELLENO.Model;
using IPIProtocol;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace VELLENO
{
    static class Program
    {
        // 接收其他应用程序信息
        public const int SW_RESTORE = 9;
        /// <summary>
        /// Message id that lets this process pass a small data block to a window in another
        /// process; Windows copies the block across the process boundary.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;
        public static IntPtr formhwnd;
        /// <summary>
        /// With a null class name only the window title is matched; IntPtr.Zero comes back when no
        /// window has that title.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName,
   string lpWindowName);
        /// <summary>
        /// SendMessage is synchronous: it returns only after the target window has handled the
        /// message, so the struct passed by ref stays valid for the whole call.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(
        int hWnd, // handle to destination window 
        int Msg, // message
        int wParam, // first message parameter
        ref Login.CopyDataStruct lParam // second message parameter
        );
        [DllImport("user32.dll ", EntryPoint = "SwitchToThisWindow", SetLastError = true)]
        private static extern void SwitchToThisWindow(
               IntPtr hWnd, // Handle to window that should be activated
               bool fAltTab // Restore the window if minimized.  Should be false the first time SetForegroundWindow is called and true for subsequent calls.
               );
        [DllImport("user32.dll", EntryPoint = "ShowWindow", CharSet = CharSet.Auto)]
        public static extern int ShowWindow(
         IntPtr hwnd,
         int nCmdShow
        );
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs, the clipboard and COM
        /// controls.
        /// </summary>
        [STAThread]
        static void Main(string[] Args)
        {
            // Any argument, even an empty string, takes this path, and it skips the
            // running-instance check.
            if (Args.Length > 0)
            {
                // These must run before any form is created, since
                // SetCompatibleTextRenderingDefault throws once a window exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Global.Initialize();
                UpdateDataForm updatedataform = new UpdateDataForm();
                // ShowDialog blocks until the update form closes, so the login form is built only
                // afterwards; forms shown modally are not disposed on close, hence the explicit
                // Dispose.
                updatedataform.ShowDialog();
                updatedataform.Dispose();
                // Only the first argument is used; any further arguments are ignored.
                string opt = Args[0];
                Login login = new Login(opt);
                Application.Run(login);
                // A start with an argument ends here and does not go on to the normal start below.
                return;
            }
            // A null result means no other process with the same executable name was found.
            if (RunningInstance() == null)
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Global.Initialize();
                    UpdateDataForm updatedataform = new UpdateDataForm();
                    updatedataform.ShowDialog();
                    updatedataform.Dispose();
                    Login login = new Login();
                    Application.Run(login);
                }
                catch (Exception ex)
                {
                    // The error is logged locally first, so it is recorded even if the report
                    // below cannot be sent.
                    LogHelper.ErrorLog("系统异常退出：", ex);
                    HttpWebRequest req;
                    if(!string.IsNullOrEmpty(VELLENO.Model.MsgServer.MsgServerIP) && !string.IsNullOrEmpty(VELLENO.Model.MsgServer.MsgServerPort))
                    {
                        req = (HttpWebRequest)WebRequest.Create("http://" + VELLENO.Model.MsgServer.MsgServerIP + ":" + VELLENO.Model.MsgServer.MsgServerPort + "/IMServer/clientException");
                        Encoding encoding = Encoding.UTF8;
                        string operation = "操作系统："+Environment.OSVersion.ToString();
                        int clientType = 2;
                        string lCev = Application.ProductVersion.ToString();
                        long lEntId = VELLENO.Model.MsgServer.EntId;
                        string lContactId = VELLENO.Model.MsgServer.Mobile;
                        string lorginfo = ex.ToString();
                        string password = "YOUR_PASSWORD";
                        // The body uses unquoted keys and single-quoted values. Only the exception
                        // text passes through JsonConvert.ToString with a single-quote delimiter,
                        // which escapes its quotes and line breaks; the other values are inserted
                        // as they are.
                        string postData = "{clientModel:'" + operation + "',clientType:'" + clientType + "',clientVersion:'" + lCev + "',entId:'" + lEntId + "',contactId:'" + lContactId + "',errorInfo:" + Newtonsoft.Json.JsonConvert.ToString(lorginfo, '\'') + ",password:'" + password + "'}";
                        byte[] postDataBytes = Encoding.UTF8.GetBytes(postData);
                        req.Method = "POST";
                        req.ContentType = "text/plain";
                        // The length is the UTF-8 byte count, not the string length: "操作系统：" is 5
                        // characters but 15 bytes.
                        req.ContentLength = postDataBytes.Length;
                        try
                        {
                            using (Stream stream = req.GetRequestStream())
                            {
                                stream.Write(postDataBytes, 0, postDataBytes.Length);
                                stream.Close();
                            }
                            // The report is complete only once the server has answered.
                            req.GetResponse().Close();
                        }
                        catch (Exception error)
                        {
                            // A failed report is logged and swallowed, so the process still
                            // reaches the Kill below.
                            LogHelper.ErrorLog("登录异常：" + error.ToString());
                        }
                    }
                    Process CurrentProcess = Process.GetCurrentProcess();
                    if (CurrentProcess != null)
                    {
                        // Kill ends the process at once, even if other foreground threads are
                        // still running.
                        CurrentProcess.Kill();
                    }
                }
            }
            else
            {
                // 激活已经启动的程序
                try
                {
                    // Only the title is matched; if no window has it, the message is sent to a
                    // zero handle.
                    IntPtr h = FindWindow(null, "艾办");
                    Login.CopyDataStruct copyData = new Login.CopyDataStruct();
                    copyData.dwData = (IntPtr)11;
                    copyData.cbData = 5;
                    copyData.lpData = "zaltenia";
                    SendMessage(h.ToInt32(), WM_COPYDATA, 0, ref copyData);
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Searches for an already-running instance of this application.
        /// </summary>
        /// <returns></returns>
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            // This is a snapshot, so a process may exit before its name is read; the try/catch
            // below skips such processes.
            Process[] processes = Process.GetProcesses();
            // Process names carry no extension and are upper-cased here, so any running executable
            // named ZALTENIA in any letter case counts as another instance. Our own process is
            // skipped by Id, and the first match found is returned.
            string SrcCurrentProcessName = "ZALTENIA";
            foreach (Process process in processes)
            {
                string CurrentProcessName;
                // 列举之后已退出的进程（Mono 读名字时才取，会抛异常）跳过
                try { CurrentProcessName = NameOf(process).ToUpper(); } catch (Exception) { continue; }
                // Ignore the current process
                if (process.Id != current.Id)
                {
                    if (CurrentProcessName.Equals(SrcCurrentProcessName))
                    {
                        return process;
                    }
                }
            }
            // No other instance was found, return null.
            return null;
        }

        /// <summary>
        /// 进程名。Mono 下别的 Mono 进程都叫 mono / mono-sgen：取命令行里 .exe 的文件名（Windows 上进程名就是 exe 名）
        /// </summary>
        private static string NameOf(Process process)
        {
            // On Windows ProcessName is the executable name without its extension.
            string name = process.ProcessName;
            string cmdline = "/proc/" + process.Id + "/cmdline";
            // The /proc file exists only on Linux-like systems, so on Windows this check fails and
            // the plain process name is returned.
            if (name.StartsWith("mono") && File.Exists(cmdline))
            {
                // Arguments in cmdline are NUL-separated and the first one ending in .exe wins:
                // "mono\0/opt/app/Zaltenia.exe\0" gives "Zaltenia". The empty string after the
                // trailing NUL never matches.
                foreach (string arg in File.ReadAllText(cmdline).Split('\0'))
                {
                    if (arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return Path.GetFileNameWithoutExtension(arg);
                    }
                }
            }
            // Reached for non-Mono processes, when /proc is absent, or when no argument ends in
            // .exe.
            return name;
        }
    }
}
