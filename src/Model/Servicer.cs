/*
 * Plain row with one configured address and port, keyed by Id.
 */
namespace VELLENO.Model
{
    /// <summary>
    /// 配置的通讯录（TXL）服务器地址
    /// </summary>
    public class Servicer
    {
        public int Id { get; set; }
        public string Address { get; set; }
        public string Port { get; set; }
    }
}
