/*
 * Fixed-group record that holds the member list twice: as the long array tar and as
 * comma-separated text. System is imported only for createTime.
 */
using System;

namespace VELLENO.Model
{
    /// <summary>
    /// 固定群
    /// </summary>
    public class StaticGroupMsg
    {
        public long groupId { get; set; }
        public string groupName { get; set; }
        public long managerId { get; set; }
        public DateTime createTime { get; set; }
        /// <summary>成员 id</summary>
        public long[] tar { get; set; }
        /// <summary>成员 id，逗号分隔</summary>
        public string members { get; set; }
    }
}
