/*
 * Static holder for the message server address and the current identity. Each getter returns its
 * own field once set, and otherwise reads the matching TxlConstants value each time, so it follows
 * later changes there. There is no lock, and the values are shared by the whole process.
 */
using VELLENO.Manager;

namespace VELLENO.Model
{
    /// <summary>
    /// 消息服务器地址与当前身份（崩溃报告等处使用）。
    /// 未单独赋值时取登录后 TxlConstants 中的值（111 返回的 msgServer 地址、企业 id、手机号）。
    /// </summary>
    public static class MsgServer
    {
        private static string msgServerIP;
        private static string msgServerPort;
        private static long entId;
        private static string mobile;

        public static string MsgServerIP
        {
            get { return msgServerIP ?? TxlConstants.MsgServerIP; }
            set { msgServerIP = value; }
        }

        public static string MsgServerPort
        {
            get { return msgServerPort ?? TxlConstants.MsgServerPort; }
            set { msgServerPort = value; }
        }

        public static long EntId
        {
            // Zero counts as unset, so assigning 0 brings back the TxlConstants fallback. The
            // string properties use null as unset instead, so an assigned empty string is returned
            // as it is.
            get { return entId != 0 ? entId : TxlConstants.EntId; }
            set { entId = value; }
        }

        public static string Mobile
        {
            get { return mobile ?? TxlConstants.Mobile; }
            set { mobile = value; }
        }
    }
}
