// Stand-in for the gateway on the serial line: a plain Modbus RTU slave (address 1) with four
// tables, so that the program's own serial code has something that answers. Not the device's
// firmware: it only stores and returns what is written and read.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using NModbus;

namespace Device
{
    public class GatewayDevice
    {
        public const byte SlaveAddress = 1;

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
                    continue;
                }
                pending.AddRange(new ArraySegment<byte>(buffer, 0, read));
                TakeFrames(pending);
            }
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
            _port.Write(reply.ToArray(), 0, reply.Count);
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
