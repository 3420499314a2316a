using System.Collections.Generic;

namespace IPIProtocol.txl
{
    /*
     * ContractBase：通讯录联系人（218全量、219增量UpdateContactInfo的基类），字段：
     *   long   ContactId      联系人ID
     *   string Name           姓名
     *   string Phone          手机号
     *   string Tel            办公电话
     *   string Email          邮箱
     *   string Sex            性别 "1" 男 "2" 女
     *   string Position       职位
     *   long   DeptId         主部门ID
     *   int    Sort           排序号
     *   bool   IsExistsPhoto  是否有头像（头像本身用257获取）
     *   string viewLev        查看权限级别
     *   string openLev        公开级别
     *   string KHstatus       考核状态
     *   long   Version        该联系人的数据版本
     */
    public class ContractBase
    {
        public long ContactId;
        public string Name;
        public string Phone;
        public string Tel;
        public string Email;
        public string Sex;
        public string Position;
        public long DeptId;
        public int Sort;
        public bool IsExistsPhoto;
        public string viewLev;
        public string openLev;
        public string KHstatus;
        public long Version;
    }

    /// <summary>新增或修改的联系人（字段同ContractBase）</summary>
    public class UpdateContactInfo : ContractBase
    {
    }

    /// <summary>被删除的联系人</summary>
    public class DeleteContactInfo
    {
        public long ContactId;
    }

    /// <summary>218 联系人全量 / 209 部门成员全量（空消息体）</summary>
    public class GroupBaseInfoALLReq
    {
    }

    /// <summary>32986 联系人全量</summary>
    public class GroupBaseInfoALLRsp
    {
        public List<ContractBase> ContractList;
        public ulong DataVersion;
    }

    /// <summary>219 联系人增量 / 209 部门成员增量</summary>
    public class ContactAddReq
    {
        public ulong dataVersion;
    }

    /// <summary>部门：DeptId、ParentId(顶级为0)、DeptName、DeptAllName(含上级路径)、Sort、Version</summary>
    public class DeptBase
    {
        public long DeptId;
        public long ParentId;
        public string DeptName;
        public string DeptAllName;
        public int Sort;
        public long Version;
    }

    /// <summary>211 部门全量（空消息体）</summary>
    public class GroupDeptALLReq
    {
    }

    /// <summary>212 部门增量</summary>
    public class DepartmentAddReq
    {
        public ulong DataVersion;
    }

    /// <summary>32977 部门成员关系</summary>
    public class DeptsWithConRsp
    {
        public List<DeptConsInfo> contactRelationList;
        public ulong dataVersion;
    }

    /// <summary>联系人所在部门（一人可在多个部门）</summary>
    public class DeptConsInfo
    {
        public long contactId;
        public long deptId;
        public string position;
        public int sort;
    }

    /// <summary>257 取联系人头像</summary>
    public class ContactPhotoReq
    {
        public int contactId;
    }

    /// <summary>33025 头像（jpg/png字节）</summary>
    public class ContactPhotoRsp
    {
        public long contactId;
        public byte[] Photo;
    }

    /// <summary>208 取联系人扩展信息（deptIds与contactIds一一对应，0为不限部门）</summary>
    public class NewEntContactExtReq
    {
        public long[] contactIds;
        public long[] deptIds;
    }

    /// <summary>32976 联系人扩展信息；status 1 成功</summary>
    public class NewEntContactExtRsp
    {
        public List<EntContactExt> entContactExtList;
    }

    /// <summary>联系人扩展信息：ContactId、DeptId、Position、Email、Tel、ExtInfo(企业自定义属性JSON，键见EntInfoRsp.EntContactCustomAttr)</summary>
    public class EntContactExt
    {
        public long ContactId;
        public long DeptId;
        public string Position;
        public string Email;
        public string Tel;
        public string ExtInfo;
    }

    /// <summary>32983 固定群全量（未使用）</summary>
    public class StaticGroupSyncRsp
    {
        public List<TempGroupMsg> TempGroupMsg;
    }

    public class TempGroupMsg
    {
        public long groupId;
        public string groupName;
        public long managerId;
        /// <summary>yyyyMMddHHmmss</summary>
        public string createTime;
        public List<long> TempMembers;
    }
}
