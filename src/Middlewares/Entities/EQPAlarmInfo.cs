namespace Garretor.Middleware.Entities
{
    /// <summary>
    /// 报警信息
    /// </summary>
    public class EQPAlarmInfo
    {
        /// <summary>
        /// Holds ALID as text, e.g. 1203 gives "1203".
        /// </summary>
        public string AlarmId { get; set; }

        /// <summary>
        /// Parsed from the device's text UnitID, e.g. "2" gives 2.
        /// </summary>
        public int UnitId { get; set; }

        /// <summary>
        /// 0-情报，1-警告，2-重度警报
        /// </summary>
        public int Level { get; set; }

        public string TitleCN { get; set; }

        public string TitleEN { get; set; }

        public string DescribeCN { get; set; }

        /// <summary>
        /// 报警时间，yyyyMMddHHmmss
        /// </summary>
        public string Reserve0 { get; set; }

        /// <summary>
        /// 报警地址
        /// </summary>
        public string Reserve1 { get; set; }

        /// <summary>
        /// true-发生，false-解除
        /// </summary>
        public bool Happen { get; set; }
    }
}
