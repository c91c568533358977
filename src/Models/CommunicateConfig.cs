namespace CyviRio.Models
{
    /// <summary>
    /// 通讯读取配置项
    /// </summary>
    public class CommunicateConfig
    {
        /// <summary>
        /// 配置编号
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// 数据名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 起始寄存器地址
        /// </summary>
        public ushort Address { get; set; }

        /// <summary>
        /// 读取寄存器数量
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 数据类型
        /// </summary>
        public string DataType { get; set; }

    }
}
