/*
 * Contact record built from synced directory data. Both factory methods end up in the ContractBase
 * overload, which copies the shared fields one by one and then derives the two pinyin fields from
 * Name. The factories never set Photo or ExtInfo, so they stay null until other code fills them.
 */
using IPIProtocol.txl;

namespace VELLENO.Model
{
    /// <summary>
    /// 联系人（通讯录中的一个人，也用作当前登录用户）
    /// </summary>
    public class Contract
    {
        public long ContactId { get; set; }
        public string Name { get; set; }
        /// <summary>手机号</summary>
        public string Phone { get; set; }
        /// <summary>办公电话</summary>
        public string Tel { get; set; }
        public string Email { get; set; }
        /// <summary>性别 "1" 男 "2" 女</summary>
        public string Sex { get; set; }
        public string Position { get; set; }
        /// <summary>主部门</summary>
        public long DeptId { get; set; }
        public int Sort { get; set; }
        /// <summary>姓名简拼</summary>
        public string FirstNamePy { get; set; }
        /// <summary>姓名全拼</summary>
        public string FullNamePy { get; set; }
        public bool IsExistsPhoto { get; set; }
        /// <summary>头像（jpg）</summary>
        public byte[] Photo { get; set; }
        /// <summary>查看权限级别</summary>
        public string viewLev { get; set; }
        /// <summary>公开级别</summary>
        public string openLev { get; set; }
        /// <summary>考核状态</summary>
        public string KHstatus { get; set; }
        /// <summary>扩展属性（企业自定义属性 JSON）</summary>
        public string ExtInfo { get; set; }
        /// <summary>数据版本</summary>
        public long Version { get; set; }

        /// <summary>由全量同步（218）的联系人生成，并算出拼音</summary>
        public static Contract CreateContract(ContractBase cb)
        {
            // A null source gives a null contact rather than an empty one, so callers must check
            // the result.
            if (cb == null)
            {
                return null;
            }
            Contract c = new Contract();
            c.ContactId = cb.ContactId;
            c.Name = cb.Name;
            c.Phone = cb.Phone;
            c.Tel = cb.Tel;
            c.Email = cb.Email;
            c.Sex = cb.Sex;
            c.Position = cb.Position;
            c.DeptId = cb.DeptId;
            c.Sort = cb.Sort;
            c.IsExistsPhoto = cb.IsExistsPhoto;
            c.viewLev = cb.viewLev;
            c.openLev = cb.openLev;
            c.KHstatus = cb.KHstatus;
            c.Version = cb.Version;
            // A new helper is made per call. GetChineseSpell fills the initials field and Convert
            // fills the full-pinyin field, both from the same Name. Changing Name later does not
            // update them.
            VELLENO.Helper.getPYHelper py = new VELLENO.Helper.getPYHelper();
            c.FirstNamePy = py.GetChineseSpell(cb.Name);
            c.FullNamePy = py.Convert(cb.Name);
            return c;
        }

        /// <summary>由增量同步（219）的新增/修改联系人生成</summary>
        public static Contract CreateContract(UpdateContactInfo info)
        {
            // Reuses the ContractBase overload, so contacts from full and incremental sync are
            // copied and given pinyin the same way. The cast means only the fields that
            // ContractBase exposes are read from info.
            return CreateContract((ContractBase)info);
        }
    }
}
