using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using CyviRio.Codes;
using CyviRio.Models;
using NModbus;
using Xunit;

namespace CyviRio.Tests
{
    /// <summary>
    /// The jobs that reach the device, through ModbusService over a serial pair to the stand-in,
    /// in the order MainViewModel makes the calls.
    /// </summary>
    [Collection("serial line")]
    public class SerialLineTests
    {
        private readonly SerialLine _line;
        /// <summary>
        /// The same singleton the fixture connected, so every call here goes to port a unless a
        /// test reconnects it.
        /// </summary>
        private readonly ModbusService _modbus = ModbusService.Instance();

        public SerialLineTests(SerialLine line)
        {
            _line = line;
        }

        /// <summary>
        /// Sends a WriteConfigItem as one multi-register write at its slave and start address.
        /// </summary>
        private void Write(WriteConfigItem item) =>
            _modbus.WriteMultipleRegisters(item.SlaveAddress, item.StartAddress, item.Data);

        [Fact]
        public void ReadConfigurationFromTheDevice()
        {
            var device = new ConfigModel { CurrentIdentifier = "YM0042", Topic = "t", URL = "u", MachineAddress = 7 };
            device.PackToRegisters().CopyTo(_line.Device.HoldingRegisters, 0);
            var progress = new List<double>();

            // 400 registers in batches of 100 gives four requests; the progress callback runs
            // after each one with the fraction done, 100/400 = 0.25 up to 400/400 = 1.
            ushort[] data = _modbus.ReadRegistersBatch(1, 0, 400, 100, progress.Add);
            var model = new ConfigModel();
            model.ParseFromRegisters(data);

            Assert.Equal(new[] { 0.25, 0.5, 0.75, 1 }, progress);
            Assert.Equal("YM0042", model.CurrentIdentifier);
            Assert.Equal("t", model.Topic);
            Assert.Equal("u", model.URL);
            Assert.Equal(7, model.MachineAddress);
        }

        [Fact]
        public void WriteConfigurationThenCommitToFlash()
        {
            var model = new ConfigModel { CurrentIdentifier = "YM0043", Topic = "t", TopicPub = "g" };
            ushort[] data = model.PackToRegisters();

            _modbus.WriteRegistersBatch(1, 0, data, 100);
            Write(model.GetWriteConfig_Final());

            // The final commit leaves register 44 at 2, so the expected image is the packed data
            // with that one change.
            data[44] = 2;
            Assert.Equal(data, _line.Device.HoldingRegisters.Take(400));
        }

        [Fact]
        public void WriteProtocolTablesThenReadThemBack()
        {
            var source = new ConfigModel();
            source.RealtimeProtocolItems.Add(new ProtocolItem { Index = 1, Address = 100, Length = 2 });
            source.RealtimeProtocolItems.Add(new ProtocolItem { Index = 2, Address = 200, Length = 4 });
            source.AlarmProtocolItems.Add(new ProtocolItem { Index = 1, Address = 300, Length = 1 });
            source.StatusProtocolItems.Add(new ProtocolItem { Index = 1, Address = 400, Length = 3 });
            // Protocol tables sit at registers 400 to 1305 of a 1306-register image, so only those
            // 906 are written and read, in batches of 100: nine full ones and a last one of 6.
            var packed = new ushort[1306];
            source.PackProtocolToRegisters(packed);

            _modbus.WriteRegistersBatch(1, 400, packed.Skip(400).ToArray(), 100);
            ushort[] read = _modbus.ReadRegistersBatch(1, 400, 906, 100);
            var full = new ushort[1306];
            // The read is placed back at offset 400 so the parser sees the same layout the packer
            // filled.
            Array.Copy(read, 0, full, 400, read.Length);
            var model = new ConfigModel();
            model.ParseProtocolFromRegisters(full);

            Assert.Equal(new[] { (1, 100, 2), (2, 200, 4) }, model.RealtimeProtocolItems.Select(p => (p.Index, (int)p.Address, (int)p.Length)));
            Assert.Equal(300, model.AlarmProtocolItems.Single().Address);
            Assert.Equal(400, model.StatusProtocolItems.Single().Address);
        }

        [Fact]
        public void SingleSettingsLandInTheirRegisters()
        {
            var model = new ConfigModel { EtIPSelect = true, EtStaticIp = "10.0.0.5", EtGateWayMask = "255.0.0.0", EtGateWayIp = "10.0.0.1", EtStaticDNS = "10.0.0.2" };

            Write(model.GetWriteConfig_BauRateConfig(115200));
            Write(model.GetWriteConfig_Final());
            // ExecuteStaticIP's list, static mode
            Write(model.GetWriteConfig_EtIPSelect(model.EtIPSelect));
            Write(model.GetWriteConfig_EtStaticIp(model.EtStaticIp));
            Write(model.GetWriteConfig_EtGateWayMask(model.EtGateWayMask));
            Write(model.GetWriteConfig_EtGateWayIP(model.EtGateWayIp));
            Write(model.GetWriteConfig_EtStaticDNS(model.EtStaticDNS));

            ushort[] held = _line.Device.HoldingRegisters;
            // 115200 baud is stored divided by ten: 115200 / 10 = 11520 in register 39.
            Assert.Equal(11520, held[39]);
            Assert.Equal(2, held[44]);
            // Register 43 holds 1 for EtIPSelect = true, and each address string takes 10
            // registers from 55, 65, 75 and 85.
            Assert.Equal(1, held[43]);
            Assert.Equal("10.0.0.5", ModbusService.GetStringFromRegisters(held, 55, 10));
            Assert.Equal("255.0.0.0", ModbusService.GetStringFromRegisters(held, 65, 10));
            Assert.Equal("10.0.0.1", ModbusService.GetStringFromRegisters(held, 75, 10));
            Assert.Equal("10.0.0.2", ModbusService.GetStringFromRegisters(held, 85, 10));
        }

        [Fact]
        public void RestartAndClearCalibration()
        {
            var model = new ConfigModel();

            Write(model.GetWriteConfig_Restart());
            Write(model.GetWriteConfig_Clear());

            // Restart and Clear together leave registers 329 and 330 at 1.
            Assert.Equal(1, _line.Device.HoldingRegisters[329]);
            Assert.Equal(1, _line.Device.HoldingRegisters[330]);
        }

        [Fact]
        public void BatteryVoltageSampleIsReadFromRegister185()
        {
            _line.Device.HoldingRegisters[185] = 2345;
            CommunicateConfig config = new Classfigure().GetCuverDataConfig()[0];

            // The first curve-data entry must point at register 185 with a count of 1 for this
            // single-value read.
            ushort[] sample = _modbus.ReadHoldingRegisters(1, config.Address, (ushort)config.Count);

            Assert.Equal(new ushort[] { 2345 }, sample);
        }

        [Fact]
        public void CoilsAndDiscreteInputs()
        {
            _line.Device.DiscreteInputs[10] = true;
            _line.Device.DiscreteInputs[12] = true;

            _modbus.WriteSingleCoil(1, 3, true);
            _modbus.WriteMultipleCoils(1, 20, new[] { true, false, true, true, false, false, false, false, true });

            // Inputs 9 to 12 cover the two set at 10 and 12; coils 2 to 3 cover the single coil
            // written at 3.
            Assert.Equal(new[] { false, true, false, true }, _modbus.ReadInputs(1, 9, 4));
            Assert.Equal(new[] { false, true }, _modbus.ReadCoils(1, 2, 2));
            Assert.Equal(new[] { true, false, true, true, false, false, false, false, true }, _modbus.ReadCoils(1, 20, 9));
        }

        [Fact]
        public void RegisterWritesAndReads()
        {
            _line.Device.InputRegisters[500] = 0x1234;

            _modbus.WriteIntToRegister(1, 600, -1);
            _modbus.WriteStringToRegisters(1, 610, "云猫AB", 4);
            _modbus.WriteDoubleToRegisters(1, 620, -3.5);
            _modbus.WriteSignedDoubleToRegisters(1, 630, -3.5);
            _modbus.WriteDoubleToRegisters(1, 640, 3.05);
            _modbus.WriteSignedDoubleToRegisters(1, 650, 8.29);

            Assert.Equal(new ushort[] { 0x1234 }, _modbus.ReadInputRegisters(1, 500, 1));
            // -1 is stored as its 16-bit two's complement, 0xFFFF.
            Assert.Equal(0xFFFF, _line.Device.HoldingRegisters[600]);
            Assert.Equal("云猫AB", ModbusService.GetStringFromRegisters(_modbus.ReadHoldingRegisters(1, 610, 4), 0, 4));
            // WriteDoubleToRegisters keeps the signed integer part and the hundredths: -3.5 gives
            // -3 as 0xFFFD and 50, and 3.05 gives 3 and 5.
            Assert.Equal(new ushort[] { 0xFFFD, 50 }, _modbus.ReadHoldingRegisters(1, 620, 2));
            // The signed form puts a sign word first, 1 for negative and 0 for positive, then
            // magnitude and hundredths: -3.5 gives 1, 3, 50 and 8.29 gives 0, 8, 29.
            Assert.Equal(new ushort[] { 1, 3, 50 }, _modbus.ReadHoldingRegisters(1, 630, 3));
            Assert.Equal(new ushort[] { 3, 5 }, _modbus.ReadHoldingRegisters(1, 640, 2));
            Assert.Equal(new ushort[] { 0, 8, 29 }, _modbus.ReadHoldingRegisters(1, 650, 3));
        }

        [Fact]
        public void RawTextReachesTheFarEnd()
        {
            // The far end is opened and emptied before the service switches to c, so only bytes
            // sent by this test are read; the 2 second timeout turns a missing byte into a failure
            // rather than a hang.
            using var farEnd = new SerialPort(_line.PortPath("d"), 115200) { ReadTimeout = 2000 };
            farEnd.Open();
            farEnd.DiscardInBuffer();
            _line.Connect("c");
            try
            {
                _modbus.WriteRawSerialString("log_swich");

                var received = new byte[9];
                // Read may return fewer bytes than asked, so it loops until all nine have arrived.
                for (int read = 0; read < received.Length;)
                    read += farEnd.Read(received, read, received.Length - read);
                Assert.Equal("log_swich", Encoding.ASCII.GetString(received));
            }
            finally
            {
                _line.Connect("a");
            }
        }

        [Fact]
        public void ErrorPaths()
        {
            // An address past the device's table comes back as an exception reply (code 2).
            var reply = Assert.Throws<SlaveException>(() => _modbus.ReadHoldingRegisters(1, 65535, 2));
            Assert.Contains("exception code 2", reply.Message);

            // Nothing answers on the other pair: three attempts, then a TimeoutException.
            _line.Connect("c");
            try
            {
                var timeout = Assert.Throws<TimeoutException>(() => _modbus.ReadHoldingRegisters(1, 0, 1));
                Assert.Contains("已重试3次", timeout.Message);

                // After Close, IsConnect is false and a read fails with InvalidOperationException
                // instead of trying the line.
                _modbus.Close();
                Assert.False(_modbus.IsConnect);
                Assert.Throws<InvalidOperationException>(() => _modbus.ReadHoldingRegisters(1, 0, 1));
            }
            finally
            {
                _line.Connect("a");
            }
        }
    }
}
