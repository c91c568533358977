namespace CyviRio.Models
{
    /// <summary>
    /// 二维码对应的校准器信息
    /// </summary>
    public class CalibrationInfo
    {
        /// <summary>
        /// 设备染色体
        /// </summary>
        public string Identifier { get; set; }
        /// <summary>
        /// 客户域名
        /// </summary>
        public string Topic { get; set; }
        /// <summary>
        /// AccessKey信息
        /// </summary>
        public string AccessKey { get; set; }
        /// <summary>
        /// SecretKey信息
        /// </summary>
        public string SecretKey { get; set; }
        /// <summary>
        /// 企业ID
        /// </summary>
        public string GroupId { get; set; }
        /// <summary>
        /// MQTT认证账号
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// MQTT认证密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 二维码中URL
        /// </summary>
        public string URL { get; set; }

    }
}
