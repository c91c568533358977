// Stand-in for the NModbus package (not served by the registry): a Modbus RTU master with the
// calls that src/Codes/ModbusService.cs makes. Requests and replies are real RTU frames
// (slave, function, data, CRC-16/0xA001 low byte first).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NModbus.IO;

namespace NModbus
{
    /// <summary>
    /// Builds masters over a stream resource.
    /// </summary>
    public class ModbusFactory
    {
        public IModbusSerialMaster CreateRtuMaster(IStreamResource streamResource)
        {
            return new ModbusRtuMaster(new ModbusTransport(streamResource));
        }
    }

    /// <summary>
    /// The master calls, one per Modbus function code.
    /// </summary>
    public interface IModbusSerialMaster
    {
        ModbusTransport Transport { get; }

        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    /// <summary>
    /// An exception reply from the slave (function | 0x80).
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte exceptionCode)
            : base($"Slave exception reply: function 0x{function:X2}, exception code {exceptionCode}")
        {
        }
    }

    /// <summary>
    /// Sends one request frame and reads its reply, with the timeouts passed through to the stream
    /// and Retries further attempts after a timeout or a bad frame.
    /// </summary>
    public class ModbusTransport
    {
        private readonly IStreamResource _stream;

        internal ModbusTransport(IStreamResource stream)
        {
            _stream = stream;
        }

        public int ReadTimeout
        {
            get => _stream.ReadTimeout;
            set => _stream.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _stream.WriteTimeout;
            set => _stream.WriteTimeout = value;
        }

        public int Retries { get; set; } = 3;

        public int WaitToRetryMilliseconds { get; set; } = 250;

        /// <summary>
        /// Sends slave + function + data + CRC and returns the reply's data (the bytes between the
        /// function code and the CRC).
        /// </summary>
        internal byte[] Request(byte slave, byte function, byte[] data)
        {
            var frame = new List<byte> { slave, function };
            frame.AddRange(data);
            ushort crc = Crc16(frame.ToArray(), frame.Count);
            frame.Add((byte)(crc & 0xFF));
            frame.Add((byte)(crc >> 8));
            byte[] request = frame.ToArray();

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    _stream.Write(request, 0, request.Length);
                    return ReadReply(slave, function);
                }
                catch (Exception ex) when ((ex is TimeoutException || ex is IOException) && attempt < Retries)
                {
                    Thread.Sleep(WaitToRetryMilliseconds);
                    _stream.DiscardInBuffer();
                }
            }
        }

        private byte[] ReadReply(byte slave, byte function)
        {
            var reply = new List<byte>(ReadExactly(2));
            byte replyFunction = reply[1];
            if ((replyFunction & 0x80) != 0)
            {
                reply.AddRange(ReadExactly(1));            // exception code
            }
            else if (replyFunction >= 1 && replyFunction <= 4)
            {
                byte byteCount = ReadExactly(1)[0];
                reply.Add(byteCount);
                reply.AddRange(ReadExactly(byteCount));    // byte count + data
            }
            else
            {
                reply.AddRange(ReadExactly(4));            // address + quantity or value
            }
            byte[] crcBytes = ReadExactly(2);
            byte[] body = reply.ToArray();
            ushort crc = Crc16(body, body.Length);
            if (crcBytes[0] != (byte)(crc & 0xFF) || crcBytes[1] != (byte)(crc >> 8))
                throw new IOException("Modbus reply CRC check failed");
            if (body[0] != slave)
                throw new IOException($"Modbus reply from slave {body[0]}, expected {slave}");
            if (replyFunction == (function | 0x80))
                throw new SlaveException(function, body[2]);
            if (replyFunction != function)
                throw new IOException($"Modbus reply function 0x{replyFunction:X2}, expected 0x{function:X2}");

            byte[] data = new byte[body.Length - 2];
            Array.Copy(body, 2, data, 0, data.Length);
            return data;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new TimeoutException("Modbus reply timed out");
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Modbus CRC-16: initial 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }

    internal class ModbusRtuMaster : IModbusSerialMaster
    {
        public ModbusRtuMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadBits(slaveAddress, 0x01, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadBits(slaveAddress, 0x02, startAddress, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadWords(slaveAddress, 0x03, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadWords(slaveAddress, 0x04, startAddress, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
            => Transport.Request(slaveAddress, 0x05, Words(coilAddress, (ushort)(value ? 0xFF00 : 0x0000)));

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
            => Transport.Request(slaveAddress, 0x06, Words(registerAddress, value));

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            byte[] packed = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
                if (data[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            var request = new List<byte>(Words(startAddress, (ushort)data.Length)) { (byte)packed.Length };
            request.AddRange(packed);
            Transport.Request(slaveAddress, 0x0F, request.ToArray());
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var request = new List<byte>(Words(startAddress, (ushort)data.Length)) { (byte)(data.Length * 2) };
            request.AddRange(Words(data));
            Transport.Request(slaveAddress, 0x10, request.ToArray());
        }

        /// <summary>
        /// Unlike NModbus, which rejects a numberOfPoints outside 1 to 2000 for coil and input
        /// reads with an ArgumentException, this stub sends any count to the slave.
        /// </summary>
        private bool[] ReadBits(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = Transport.Request(slave, function, Words(start, count));
            var bits = new bool[count];
            for (int i = 0; i < count; i++)
                bits[i] = (reply[1 + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        /// <summary>
        /// Unlike NModbus, which rejects a numberOfPoints outside 1 to 125 for register reads with
        /// an ArgumentException, this stub sends any count; the words returned follow the reply's
        /// byte count.
        /// </summary>
        private ushort[] ReadWords(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = Transport.Request(slave, function, Words(start, count));
            var words = new ushort[reply[0] / 2];
            for (int i = 0; i < words.Length; i++)
                words[i] = (ushort)((reply[1 + i * 2] << 8) | reply[2 + i * 2]);
            return words;
        }

        /// <summary>
        /// Big-endian bytes of each word, as Modbus sends them.
        /// </summary>
        private static byte[] Words(params ushort[] words)
        {
            byte[] bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[i * 2] = (byte)(words[i] >> 8);
                bytes[i * 2 + 1] = (byte)(words[i] & 0xFF);
            }
            return bytes;
        }
    }
}
