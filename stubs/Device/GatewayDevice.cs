// Stand-in for the gateway on the serial line: a plain Modbus RTU slave (address 1) with four
// tables, a YMODEM-1K receive that the text ymodem_ota starts, and text lines printed to the port,
// so that the program's own serial code has something that answers. Not the device's firmware: it
// only stores and returns what is written and read, and saves a received file as it came.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using NModbus;

namespace Device
{
    public class GatewayDevice
    {
        public const byte SlaveAddress = 1;

        private const string OtaCommand = "ymodem_ota";
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CHAR_C = 0x43;
        private const int FrameTimeoutMs = 3000;

        public readonly ushort[] HoldingRegisters = new ushort[65536];
        public readonly ushort[] InputRegisters = new ushort[65536];
        public readonly bool[] Coils = new bool[65536];
        public readonly bool[] DiscreteInputs = new bool[65536];

        private readonly SerialPort _port;
        private Thread _thread;
        private volatile bool _running;

        public GatewayDevice(string portName)
        {
            _port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
        }

        public void Start()
        {
            _port.Open();
            _running = true;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join();
            _port.Close();
        }

        private void Run()
        {
            var pending = new List<byte>();
            // The last bytes heard, kept apart from pending so that the text command is found
            // even when it arrives in pieces.
            var heard = new List<byte>();
            var buffer = new byte[512];
            while (_running)
            {
                int read;
                try
                {
                    read = _port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    // A silence ends a Modbus RTU frame: a part left over is not taken as the
                    // start of the next request.
                    pending.Clear();
                    continue;
                }
                heard.AddRange(new ArraySegment<byte>(buffer, 0, read));
                if (Encoding.ASCII.GetString(heard.ToArray()).Contains(OtaCommand))
                {
                    heard.Clear();
                    pending.Clear();
                    ReceiveFile();
                    continue;
                }
                heard.RemoveRange(0, Math.Max(0, heard.Count - (OtaCommand.Length - 1)));
                pending.AddRange(new ArraySegment<byte>(buffer, 0, read));
                TakeFrames(pending);
            }
        }

        /// <summary>
        /// Writes one text line to the port as the gateway's log does: UTF-8 followed by CRLF.
        /// </summary>
        public void Print(string line)
        {
            Send(Encoding.UTF8.GetBytes(line + "\r\n"));
        }

        private void Send(params byte[] bytes)
        {
            // Modbus answers come from the reading thread, printed lines from the caller's.
            lock (_port)
                _port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// YMODEM-1K receive: 'C', block 0 (name up to the first NUL, then the size in decimal
        /// digits), a second 'C', blocks 1, 2, ... (the number wraps from 255 to 0), EOT (NAK),
        /// EOT (ACK) and the all-zero block 0 that ends the batch. The first size bytes are saved
        /// under the name in the working directory. The transfer ends when a frame does not
        /// complete within FrameTimeoutMs.
        /// </summary>
        private void ReceiveFile()
        {
            string name = null;
            long size = 0;
            var data = new List<byte>();
            int eots = 0;
            Send(CHAR_C);
            while (true)
            {
                byte[] frame = ReadFrame();
                if (frame == null)
                    return;
                if (frame.Length == 1)
                {
                    Send(++eots == 1 ? NAK : ACK);
                    continue;
                }
                ushort crc = CrcXmodem(frame, 3, 1024);
                if (frame[1] != (byte)~frame[2] || frame[1027] != (byte)(crc >> 8) || frame[1028] != (byte)(crc & 0xFF))
                {
                    Send(NAK);
                    continue;
                }
                Send(ACK);
                if (eots == 2)
                    break;
                if (name == null)
                {
                    int nul = Array.IndexOf(frame, (byte)0, 3);
                    int end = nul + 1;
                    while (end < 1027 && frame[end] >= '0' && frame[end] <= '9')
                        end++;
                    name = Encoding.ASCII.GetString(frame, 3, nul - 3);
                    size = long.Parse(Encoding.ASCII.GetString(frame, nul + 1, end - nul - 1));
                    Send(CHAR_C);
                }
                else
                    data.AddRange(new ArraySegment<byte>(frame, 3, 1024));
            }
            File.WriteAllBytes(Path.GetFileName(name), data.Take((int)size).ToArray());
            Console.WriteLine($"Firmware received: {name}, {size} bytes");
        }

        /// <summary>
        /// The next STX frame (all 1029 bytes) or EOT (one byte). Other bytes, such as the CRLF
        /// after ymodem_ota, are skipped. Null when nothing completes within FrameTimeoutMs.
        /// </summary>
        private byte[] ReadFrame()
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(FrameTimeoutMs);
            var frame = new byte[1029];
            do
            {
                if (!ReadFully(frame, 0, 1, deadline))
                    return null;
            } while (frame[0] != STX && frame[0] != EOT);
            if (frame[0] == EOT)
                return new[] { EOT };
            return ReadFully(frame, 1, 1028, deadline) ? frame : null;
        }

        private bool ReadFully(byte[] into, int offset, int count, DateTime deadline)
        {
            while (count > 0)
            {
                if (!_running || DateTime.Now > deadline)
                    return false;
                try
                {
                    int read = _port.Read(into, offset, count);
                    offset += read;
                    count -= read;
                }
                catch (TimeoutException)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// YMODEM's CRC-16: polynomial 0x1021, initial value 0, no final XOR.
        /// </summary>
        private static ushort CrcXmodem(byte[] data, int offset, int count)
        {
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// Answers every complete request at the front of pending. Bytes that start no frame with a
        /// right CRC (text commands, noise) are dropped one at a time.
        /// </summary>
        private void TakeFrames(List<byte> pending)
        {
            while (pending.Count >= 2)
            {
                int length;
                switch (pending[1])
                {
                    case 1: case 2: case 3: case 4: case 5: case 6:
                        length = 8;
                        break;
                    case 15: case 16:
                        length = pending.Count < 7 ? 9 : 9 + pending[6];
                        break;
                    default:
                        pending.RemoveAt(0);
                        continue;
                }
                if (pending.Count < length) return;

                byte[] frame = pending.GetRange(0, length).ToArray();
                ushort crc = ModbusTransport.Crc16(frame, length - 2);
                if (frame[length - 2] != (byte)(crc & 0xFF) || frame[length - 1] != (byte)(crc >> 8))
                {
                    pending.RemoveAt(0);
                    continue;
                }
                pending.RemoveRange(0, length);
                if (frame[0] == SlaveAddress)
                    Answer(frame);
            }
        }

        private void Answer(byte[] request)
        {
            byte function = request[1];
            int address = (request[2] << 8) | request[3];
            int value = (request[4] << 8) | request[5];
            int count = function == 5 || function == 6 ? 1 : value;
            var reply = new List<byte> { SlaveAddress, function };

            if (address + count > 65536)
            {
                reply[1] = (byte)(function | 0x80);
                reply.Add(2);                                  // illegal data address
            }
            else
            {
                switch (function)
                {
                    case 1: reply.AddRange(PackBits(Coils, address, count)); break;
                    case 2: reply.AddRange(PackBits(DiscreteInputs, address, count)); break;
                    case 3: reply.AddRange(PackWords(HoldingRegisters, address, count)); break;
                    case 4: reply.AddRange(PackWords(InputRegisters, address, count)); break;
                    case 5: Coils[address] = value == 0xFF00; break;
                    case 6: HoldingRegisters[address] = (ushort)value; break;
                    case 15:
                        for (int i = 0; i < count; i++)
                            Coils[address + i] = (request[7 + i / 8] & (1 << (i % 8))) != 0;
                        break;
                    case 16:
                        for (int i = 0; i < count; i++)
                            HoldingRegisters[address + i] = (ushort)((request[7 + i * 2] << 8) | request[8 + i * 2]);
                        break;
                }
                // Writes echo the address and the value or quantity.
                if (function >= 5)
                    reply.AddRange(new ArraySegment<byte>(request, 2, 4));
            }

            ushort crc = ModbusTransport.Crc16(reply.ToArray(), reply.Count);
            reply.Add((byte)(crc & 0xFF));
            reply.Add((byte)(crc >> 8));
            Send(reply.ToArray());
        }

        private static List<byte> PackBits(bool[] table, int address, int count)
        {
            var bytes = new List<byte> { (byte)((count + 7) / 8) };
            bytes.AddRange(new byte[bytes[0]]);
            for (int i = 0; i < count; i++)
                if (table[address + i]) bytes[1 + i / 8] |= (byte)(1 << (i % 8));
            return bytes;
        }

        private static List<byte> PackWords(ushort[] table, int address, int count)
        {
            var bytes = new List<byte> { (byte)(count * 2) };
            for (int i = 0; i < count; i++)
            {
                bytes.Add((byte)(table[address + i] >> 8));
                bytes.Add((byte)(table[address + i] & 0xFF));
            }
            return bytes;
        }
    }
}
