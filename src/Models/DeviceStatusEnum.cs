namespace CyviRio.Models
{
    /// <summary>
    /// 设备状态
    /// </summary>
    public enum DeviceStatusEnum
    {
        /// <summary>
        /// 未知状态
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// 正常状态
        /// </summary>
        Normal = 1,
        /// <summary>
        /// 异常状态
        /// </summary>
        Abnormal = 2,
    }
}
