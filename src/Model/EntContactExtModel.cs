/*
 * Extension fields for one contact, copied from the synced EntContactExt. CreateContract copies
 * six fields, and the result carries ContactId so it can be matched to the contact row it updates.
 */
using IPIProtocol.txl;

namespace VELLENO.Model
{
    /// <summary>
    /// 联系人扩展信息（208），写回联系人表
    /// </summary>
    public class EntContactExtModel
    {
        public long ContactId { get; set; }
        public long DeptId { get; set; }
        public string Position { get; set; }
        public string Email { get; set; }
        public string Tel { get; set; }
        /// <summary>企业自定义属性 JSON</summary>
        public string ExtInfo { get; set; }

        public static EntContactExtModel CreateContract(EntContactExt ext)
        {
            // A null source gives null rather than an empty model.
            if (ext == null)
            {
                return null;
            }
            EntContactExtModel m = new EntContactExtModel();
            m.ContactId = ext.ContactId;
            m.DeptId = ext.DeptId;
            m.Position = ext.Position;
            m.Email = ext.Email;
            m.Tel = ext.Tel;
            m.ExtInfo = ext.ExtInfo;
            return m;
        }
    }
}
