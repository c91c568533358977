namespace CyviRio.Models
{
    /// <summary>
    /// 写命令配置项
    /// </summary>
    public class WriteConfigItem
    {
        /// <summary>
        /// 从机地址（默认 1）
        /// </summary>
        public byte SlaveAddress { get; set; } = 1;

        /// <summary>
        /// 起始寄存器地址
        /// </summary>
        public ushort StartAddress { get; set; }

        /// <summary>
        /// 写数据数组
        /// </summary>
        public ushort[] Data { get; set; }

        /// <summary>
        /// 指令名称
        /// </summary>
        public string Name { get; set; }

    }
}
