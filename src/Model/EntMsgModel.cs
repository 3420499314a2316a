/*
 * Plain row for one switchable enterprise account. It holds the login identity and the password
 * hash, and photo presence as text rather than a bool.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 可切换的企业/账号，序列化给页面，并由 backLogin 传回
    /// </summary>
    public class EntMsgModel
    {
        public long BelongContact { get; set; }
        public long EntId { get; set; }
        public string EntName { get; set; }
        public string EntShortName { get; set; }
        public string Mobile { get; set; }
        public string PasswordMD5 { get; set; }
        public string UserName { get; set; }
        /// <summary>"true"/"false"</summary>
        public string IsPhoto { get; set; }
    }
}
