using System.Collections.Generic;

namespace Garretor.Middleware.Entities
{
    /// <summary>
    /// 机台状态信息
    /// </summary>
    public class EQPStatusInfo
    {
        /// <summary>
        /// 状态名称及值
        /// </summary>
        public KeyValuePair<string, ushort> EQPStatusType { get; set; }
    }
}
