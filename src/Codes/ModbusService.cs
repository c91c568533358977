/*
 * Wraps one serial port and an NModbus RTU master behind a process-wide singleton, so every caller
 * of Instance() shares the same connection. Connect opens the port and builds the master. All
 * reads and register writes first check IsConnect, then pass the NModbus call through
 * ExecuteWithRetry, which retries timeouts and IO errors after clearing the port buffers. Batch
 * methods split long register ranges into chunks that each go through that retry path. The helper
 * methods turn strings and numbers into register layouts before writing. Raw-serial methods write
 * bytes straight to the same port without Modbus framing. Close or Dispose ends the connection,
 * and Connect can be called again afterwards to open a new port.
 */
using System;
using System.IO.Ports;
using NModbus;
using NModbus.IO;
using System.Threading;
using System.IO;

namespace CyviRio.Codes
{
    /// <summary>
    /// Modbus 服务类 - 集成NModbus，提供完整的Modbus RTU Master功能
    /// 支持所有基本功能码：01代码 线圈读、 02代码 离散输入读、03代码 保持寄存器、04代码 输入寄存器读、批量读写操作
    /// 支持字符串读写、数值转换等便捷功能
    /// </summary>
    public class ModbusService : IDisposable
    {
        /// <summary>
        /// Created lazily by Instance(); the lock plus the second null check keeps two threads from
        /// each creating an instance.
        /// </summary>
        private static ModbusService _instance;
        private static readonly object _lock = new object();

        private SerialPort _serialPort;
        private IModbusSerialMaster _master;
        private bool _isConnect = false;
        private bool _disposed = false;

        /// <summary>
        /// 获取当前类单例
        /// </summary>
        /// <returns></returns>
        public static ModbusService Instance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ModbusService();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Private, so Instance() is the only way to obtain the object.
        /// </summary>
        private ModbusService()
        {
        }

        /// <summary>
        /// 获取当前连接状态
        /// </summary>
        public bool IsConnect => _isConnect && _serialPort != null && _serialPort.IsOpen;

        /// <summary>
        /// 获取可用的串口名称列表
        /// </summary>
        public string[] GetPortNames() => SerialPort.GetPortNames();

        #region 连接与断开

        /// <summary>
        /// 连接串口 - 创建NModbus RTU Master
        /// </summary>
        public void Connect(string portName, int baudRate, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            try
            {
                // Reconnecting closes any previously open port first; the old master is replaced
                // below.
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.Close();

                // Port timeouts of 2000 ms bound each blocking read or write on the port.
                _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                {
                    ReadTimeout = 2000,
                    WriteTimeout = 2000
                };
                _serialPort.Open();

                var factory = new ModbusFactory();
                var adapter = new SerialPortAdapter(_serialPort);
                // SerialPortAdapter wraps the open port so NModbus frames RTU requests over it;
                // the master is only usable while that port stays open.
                _master = factory.CreateRtuMaster(adapter);

                // 设置Master的传输参数
                _master.Transport.ReadTimeout = 2000;
                _master.Transport.WriteTimeout = 2000;
                _master.Transport.Retries = 0; // 禁用NModbus内置重试，避免双重等待
                _master.Transport.WaitToRetryMilliseconds = 0;

                // Set only after the port opened and the master was built; any failure above
                // leaves it false and rethrows to the caller.
                _isConnect = true;
            }
            catch (Exception)
            {
                _isConnect = false;
                throw;
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            try
            {
                // Errors while closing are swallowed. The finally always clears the flag and the
                // master, while _serialPort keeps its closed instance until the next Connect.
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.Close();
            }
            catch { }
            finally
            {
                _isConnect = false;
                _master = null;
            }
        }

        #endregion

        #region 核心读取方法 - 支持所有标准Modbus功能码

        /// <summary>
        /// 读取保持寄存器（功能码 0x03）- 最常用的读取方式
        /// 用于读取设备的配置参数、工作寄存器等可读写数据
        /// </summary>
        /// <param name="slaveAddress">从机地址(1-247)</param>
        /// <param name="startAddress">起始寄存器地址</param>
        /// <param name="numberOfPoints">读取数量</param>
        /// <returns>读取到的寄存器数组</returns>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            // IsConnect also requires the port to be open, so a port that closed underneath the
            // service fails here even though _isConnect is still true.
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            return ExecuteWithRetry(() => _master.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints),
                $"读取保持寄存器超时(地址0x{startAddress:X4}, 数量{numberOfPoints})");
        }

        /// <summary>
        /// 读取输入寄存器（功能码 0x04）
        /// 用于读取设备的传感器数据、状态信息等只读数据
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            return ExecuteWithRetry(() => _master.ReadInputRegisters(slaveAddress, startAddress, numberOfPoints),
                $"读取输入寄存器超时(地址0x{startAddress:X4}, 数量{numberOfPoints})");
        }

        /// <summary>
        /// 读取线圈状态（功能码 0x01）
        /// 用于读取设备的数字输出状态（如继电器、阀门等）
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            return ExecuteWithRetry(() => _master.ReadCoils(slaveAddress, startAddress, numberOfPoints),
                $"读取线圈超时(地址0x{startAddress:X4}, 数量{numberOfPoints})");
        }

        /// <summary>
        /// 读取离散输入（功能码 0x02）
        /// 用于读取设备的数字输入状态（如开关、传感器等）
        /// </summary>
        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            return ExecuteWithRetry(() => _master.ReadInputs(slaveAddress, startAddress, numberOfPoints),
                $"读取离散输入超时(地址0x{startAddress:X4}, 数量{numberOfPoints})");
        }

        /// <summary>
        /// 批量读取大数量寄存器（自动分块读取）
        /// 适用于读取大量寄存器的情况，如切割数据、电机参数等
        /// </summary>
        public ushort[] ReadRegistersBatch(byte slaveAddress, ushort startAddress,
            int totalRegisters, int chunkSize = 100, Action<double> progressCallback = null)
        {
            // Example: totalRegisters 250 with chunkSize 100 reads 100 at startAddress, 100 at
            // startAddress+100, then 50 at startAddress+200, reporting progress 0.4, 0.8 and 1.0.
            // A total of zero returns an empty array without any request or callback.
            if (!IsConnect) throw new InvalidOperationException("串口未连接");

            var allData = new ushort[totalRegisters];
            int currentIndex = 0;

            while (currentIndex < totalRegisters)
            {
                int readCount = Math.Min(chunkSize, totalRegisters - currentIndex);
                ushort[] chunk;

                int currentOffset = currentIndex;
                chunk = ExecuteWithRetry(
                    () => _master.ReadHoldingRegisters(slaveAddress, (ushort)(startAddress + currentOffset), (ushort)readCount),
                    $"批量读取超时(地址0x{startAddress + currentOffset:X4}, 已读{currentIndex}/{totalRegisters})");

                Array.Copy(chunk, 0, allData, currentIndex, chunk.Length);
                // Advances by the number of registers actually returned, which is also how many
                // were copied into allData.
                currentIndex += chunk.Length;

                progressCallback?.Invoke((double)currentIndex / totalRegisters);
            }

            return allData;
        }

        #endregion

        #region 核心写入方法 - 支持所有标准Modbus功能码

        /// <summary>
        /// 写入单个寄存器（功能码 0x06）
        /// 最简单的写入方式，每次写入一个寄存器
        /// </summary>
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            // The lambda returns true only to fit the Func<T> signature of ExecuteWithRetry; the
            // value is discarded.
            ExecuteWithRetry(() => { _master.WriteSingleRegister(slaveAddress, registerAddress, value); return true; },
                $"写入单个寄存器超时(地址0x{registerAddress:X4})");
        }

        /// <summary>
        /// 写入多个寄存器（功能码 0x10）
        /// 支持同时写入多个寄存器，减少通信次数
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            ExecuteWithRetry(() => { _master.WriteMultipleRegisters(slaveAddress, startAddress, data); return true; },
                $"写入多个寄存器超时(地址0x{startAddress:X4}, 数量{data.Length})");
        }

        /// <summary>
        /// 写入字符串到连续寄存器（GB2312 编码，每个寄存器写入两个字节，高字节在前）
        /// </summary>
        public void WriteStringToRegisters(byte slaveAddress, ushort startAddress, string text, int totalRegisters)
        {
            // Does no connection check of its own; WriteMultipleRegisters at the end throws if the
            // port is disconnected.
            var gb2312 = System.Text.Encoding.GetEncoding("GB2312");
            byte[] textBytes = gb2312.GetBytes(text);

            // 按高低字节对齐，补零到 totalRegisters*2
            int totalBytes = totalRegisters * 2;
            // Text longer than totalRegisters*2 bytes is cut, and shorter text is padded with zero
            // bytes. Example: "AB" with totalRegisters 2 gives bytes 41 42 00 00 and registers
            // 0x4142, 0x0000.
            byte[] aligned = new byte[totalBytes];
            int copyLen = Math.Min(textBytes.Length, totalBytes);
            System.Array.Copy(textBytes, aligned, copyLen);

            ushort[] data = new ushort[totalRegisters];
            for (int i = 0; i < totalRegisters; i++)
            {
                data[i] = (ushort)((aligned[i * 2] << 8) | (aligned[i * 2 + 1]));
            }
            WriteMultipleRegisters(slaveAddress, startAddress, data);
        }

        /// <summary>
        /// 写入单个线圈（功能码 0x05）
        /// 用于控制设备的数字输出（如合闸、分闸等）
        /// </summary>
        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            // Coil writes call NModbus directly rather than through ExecuteWithRetry, so a timeout
            // here is thrown on the first attempt, without clearing the buffers.
            _master.WriteSingleCoil(slaveAddress, coilAddress, value);
        }

        /// <summary>
        /// 写入多个线圈（功能码 0x0F）
        /// </summary>
        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");
            _master.WriteMultipleCoils(slaveAddress, startAddress, data);
        }

        /// <summary>
        /// 批量写入大数量寄存器（自动分块写入）
        /// 适用于配置保存等场景，减少超时风险
        /// </summary>
        public void WriteRegistersBatch(byte slaveAddress, ushort startAddress,
            ushort[] data, int chunkSize = 100, Action<double> progressCallback = null)
        {
            if (!IsConnect) throw new InvalidOperationException("串口未连接");

            int totalCount = data.Length;
            int currentIndex = 0;

            while (currentIndex < totalCount)
            {
                int writeCount = Math.Min(chunkSize, totalCount - currentIndex);
                // Each chunk gets its own array, so the lambda sends exactly writeCount registers
                // even on a retry. Example: 230 values with chunkSize 100 are written as 100, 100
                // and 30; empty data sends nothing.
                var chunk = new ushort[writeCount];
                Array.Copy(data, currentIndex, chunk, 0, writeCount);

                int currentOffset = currentIndex;
                ExecuteWithRetry(
                    () => { _master.WriteMultipleRegisters(slaveAddress, (ushort)(startAddress + currentOffset), chunk); return true; },
                    $"批量写入超时(地址0x{startAddress + currentOffset:X4}, 已写{currentIndex}/{totalCount})");

                currentIndex += writeCount;
                progressCallback?.Invoke((double)currentIndex / totalCount);
            }
        }

        #endregion

        /// <summary>
        /// 带重试的操作执行
        /// </summary>
        private T ExecuteWithRetry<T>(Func<T> action, string timeoutMessage, int maxRetry = 3)
        {
            // Runs action up to maxRetry times. A TimeoutException or IOException before the last
            // attempt clears both buffers and waits 200 ms. On the last attempt it becomes a
            // TimeoutException carrying timeoutMessage and the attempt count. Any other exception
            // type passes straight through without a retry. With the default of 3, a call that
            // always times out makes three attempts with two 200 ms pauses between them.
            for (int retry = 0; retry < maxRetry; retry++)
            {
                try
                {
                    return action();
                }
                catch (TimeoutException)
                {
                    if (retry < maxRetry - 1)
                    {
                        ClearBuffers();
                        Thread.Sleep(200);
                    }
                    else
                    {
                        throw new TimeoutException(timeoutMessage + $"，已重试{maxRetry}次");
                    }
                }
                catch (IOException)
                {
                    // IO异常（如端口读取超时）也需要重试
                    if (retry < maxRetry - 1)
                    {
                        ClearBuffers();
                        Thread.Sleep(200);
                    }
                    else
                    {
                        throw new TimeoutException(timeoutMessage + $"，已重试{maxRetry}次");
                    }
                }
            }
            // Reached only when maxRetry is zero or less, since every loop pass either returns or
            // throws on its last attempt.
            throw new TimeoutException(timeoutMessage);
        }

        /// <summary>
        /// 清空串口缓冲区（包括输入和输出缓冲区）
        /// </summary>
        private void ClearBuffers()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    // Drops any bytes left from the failed attempt before the next request is
                    // sent; errors while discarding are swallowed.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                }
            }
            catch { }
        }

        #region 便捷方法 - 数值智能转换

        /// <summary>
        /// 从寄存器数组中提取字符串数据（GB2312 编码）
        /// </summary>
        public static string GetStringFromRegisters(ushort[] registers, int startIndex, int count)
        {
            // Each register yields its high byte, then its low byte. Trailing zero bytes are
            // removed before decoding, and all-zero input gives an empty string. Example: [0x4142,
            // 0x4300] gives bytes 41 42 43 00, trimmed to 41 42 43 and decoded as "ABC". A
            // startIndex+count past the array end throws IndexOutOfRangeException.
            byte[] bytes = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                ushort value = registers[startIndex + i];
                bytes[i * 2] = (byte)(value >> 8);
                bytes[i * 2 + 1] = (byte)(value & 0xFF);
            }

            // 修剪尾部空字节
            int end = bytes.Length - 1;
            while (end >= 0 && bytes[end] == 0) end--;
            if (end < 0) return "";

            byte[] trimmed = new byte[end + 1];
            Array.Copy(bytes, trimmed, end + 1);

            var gb2312 = System.Text.Encoding.GetEncoding("GB2312");
            return gb2312.GetString(trimmed);
        }

        /// <summary>
        /// 写入整数值到单个寄存器
        /// </summary>
        public void WriteIntToRegister(byte slaveAddress, ushort registerAddress, int value)
        {
            // The cast keeps the low 16 bits: -1 is written as 0xFFFF and 70000 as 4464.
            WriteSingleRegister(slaveAddress, registerAddress, (ushort)value);
        }

        /// <summary>
        /// 智能写入双精度浮点值（整数+小数分离，匹配 PLC 解码逻辑：整数高16位 + 小数每位×100）
        /// </summary>
        public void WriteDoubleToRegisters(byte slaveAddress, ushort startAddress, double value)
        {
            // Example: 3.5 is written as registers [3, 50]. Only two decimal digits are kept,
            // truncated rather than rounded; the fraction is cut in decimal, so 3.05 keeps its 5.
            int integerPart = (int)value;
            // For negatives only the fraction is made positive: -3.75 gives integer part -3,
            // stored as 0xFFFD, and fraction 75.
            int decimalPart = (int)(Math.Abs((decimal)value % 1) * 100);

            var data = new ushort[2];
            data[0] = (ushort)(integerPart & 0xFFFF);
            data[1] = (ushort)(decimalPart & 0xFFFF);

            WriteMultipleRegisters(slaveAddress, startAddress, data);
        }

        /// <summary>
        /// 智能写入带符号的双精度浮点值（符号位 + 整数 + 小数）
        /// </summary>
        public void WriteSignedDoubleToRegisters(byte slaveAddress, ushort startAddress, double value)
        {
            // Example: -2.5 is written as [1, 2, 50]; the sign has its own register, so the
            // integer and fraction registers are both non-negative.
            int sign = value >= 0 ? 0 : 1;
            double absValue = Math.Abs(value);
            int integerPart = (int)absValue;
            // The hundredths are cut in decimal, so 8.29 keeps 29.
            int decimalPart = (int)((decimal)absValue % 1 * 100);

            var data = new ushort[3];
            data[0] = (ushort)sign;
            data[1] = (ushort)(integerPart & 0xFFFF);
            data[2] = (ushort)(decimalPart & 0xFFFF);

            WriteMultipleRegisters(slaveAddress, startAddress, data);
        }

        #endregion

        #region 原始串口指令操作

        /// <summary>
        /// 发送原始字节帧到 COM 口（不经过 Modbus 协议栈）
        /// 用于非标准协议设备通讯
        /// </summary>
        public void WriteRawSerial(byte[] sendBytes)
        {
            if (!IsConnect)
                throw new System.InvalidOperationException("串口未连接，无法发送原始数据");
            if (sendBytes == null || sendBytes.Length == 0)
                return;

            try
            {
                // Pending unsent output is discarded before the new frame is written. Null or
                // empty input returns without sending, unlike the offset overload, which throws.
                _serialPort.DiscardOutBuffer();
                _serialPort.Write(sendBytes, 0, sendBytes.Length);
            }
            catch (System.TimeoutException ex)
            {
                // Both handlers clear the buffers and rethrow the same exception type, with a
                // message naming the raw write.
                ClearBuffers();
                throw new System.TimeoutException($"原始串口写入超时：{ex.Message}");
            }
            catch (System.IO.IOException ex)
            {
                ClearBuffers();
                throw new System.IO.IOException($"原始串口IO异常：{ex.Message}");
            }
        }

        /// <summary>
        /// 发送原始字节帧到 COM 口（指定偏移和长度）
        /// </summary>
        public void WriteRawSerial(byte[] buffer, int offset, int count)
        {
            if (!IsConnect)
                throw new System.InvalidOperationException("串口未连接，无法发送原始数据");
            if (buffer == null)
                throw new System.ArgumentNullException(nameof(buffer));
            // count must be at least 1, and offset+count must stay within the buffer.
            if (offset < 0 || count <= 0 || offset + count > buffer.Length)
                throw new System.ArgumentOutOfRangeException("偏移或长度超出数组范围");

            try
            {
                _serialPort.DiscardOutBuffer();
                _serialPort.Write(buffer, offset, count);
            }
            catch (System.TimeoutException ex)
            {
                ClearBuffers();
                throw new System.TimeoutException($"原始串口写入超时：{ex.Message}");
            }
            catch (System.IO.IOException ex)
            {
                ClearBuffers();
                throw new System.IO.IOException($"原始串口IO异常：{ex.Message}");
            }
        }

        /// <summary>
        /// 发送 GB2312 编码的文本指令到 COM 口
        /// </summary>
        public void WriteRawSerialString(string text)
        {
            // Null or empty text sends nothing; the GB2312 bytes go out with no terminator added.
            if (string.IsNullOrEmpty(text)) return;
            var gb2312 = System.Text.Encoding.GetEncoding("GB2312");
            byte[] bytes = gb2312.GetBytes(text);
            WriteRawSerial(bytes);
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes the port; the finalizer path skips Close. _disposed makes
        /// repeated Dispose calls do nothing, though Instance() keeps returning the same object
        /// afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Close();
                }
                _disposed = true;
            }
        }

        ~ModbusService()
        {
            Dispose(false);
        }

        #endregion
    }
}
