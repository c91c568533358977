/*
 * Wraps an existing System.IO.Ports SerialPort in the NModbus stream resource interface, so a
 * Modbus transport can read, write, flush and set timeouts through it. Timeout values pass
 * straight through to the port, and a null port is rejected at construction.
 */
using NModbus.IO;
using System;
using System.IO.Ports;

namespace CyviRio.Codes
{
    public class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort _serialPort;

        public SerialPortAdapter(SerialPort serialPort)
        {
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
        }

        public int InfiniteTimeout => SerialPort.InfiniteTimeout; // 无限超时

        public int ReadTimeout
        {
            get => _serialPort.ReadTimeout;
            set => _serialPort.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _serialPort.WriteTimeout;
            set => _serialPort.WriteTimeout = value;
        }

        public void DiscardInBuffer() => _serialPort.DiscardInBuffer();

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // A read timeout does not reach the caller as an exception: pending input is
                // discarded, any failure while doing so is ignored, and 0 bytes are reported
                // instead.
                return _serialPort.Read(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                // 超时视为无数据，返回 0
                try { _serialPort.DiscardInBuffer(); } catch { }
                return 0;
            }
        }

        public void Write(byte[] buffer, int offset, int count) => _serialPort.Write(buffer, offset, count);

        public void Dispose()
        {
        }

    }
}
