/*
 * Shared helpers that let tests drive a Windows Forms window without user input: hashing a
 * password, pumping the message loop until a condition holds, raising Click on a control, and
 * reading fields through reflection.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VELLENO.Tests
{
    /// <summary>各测试共用：密码的 MD5（小写十六进制）、转动界面消息循环等条件、点控件、读字段</summary>
    internal static class Helpers
    {
        public static string Md5Hex(string s)
        {
            // The string is encoded with Encoding.Default, the system's ANSI code page, before
            // hashing; the dashes that BitConverter puts between bytes are dropped, giving 32
            // lowercase hex characters.
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.Default.GetBytes(s))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Returns whether done became true before the deadline.
        /// </summary>
        public static bool Pump(Func<bool> done, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                // Runs queued window messages, including work that background threads hand to the
                // UI thread, so the condition can change while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Checked once more after the loop, so a condition that becomes true right at the
            // deadline still counts.
            return done();
        }

        public static void Click(Control c)
        {
            // Calls the protected Control.OnClick, which runs the control's Click handlers with no
            // mouse input and no need for the window to be in front.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        public static T Field<T>(object o, string name)
        {
            // GetType().GetField searches only the runtime type, so a private field declared in a
            // base class is not found and the result is a NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }
    }
}
