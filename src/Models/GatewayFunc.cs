using System;

namespace CyviRio.Models
{
    /// <summary>
    /// Values are single bits, so functions can be combined. Example: Gateway | CanBus = 3.
    /// </summary>
    [Flags]
    public enum GatewayFunc
    {
        /// <summary>
        /// 网关
        /// </summary>
        Gateway = 1,
        /// <summary>
        /// CAN总线
        /// </summary>
        CanBus = 2,
        /// <summary>
        /// Modbus TCP主站
        /// </summary>
        ModbusTcpMaster = 4,
        /// <summary>
        /// Modbus TCP转RS485服务器
        /// </summary>
        ModbusTcpRs485Server = 8,
    }
}
