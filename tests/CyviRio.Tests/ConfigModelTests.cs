/*
 * xUnit tests of ConfigModel's conversions: the configuration register block both ways, the
 * reporting-protocol area from register 400, the HTML report round trip, the write items built for
 * single fields, and the MAC setting kept in a file. Most tests pack one model and parse into
 * another, so each asserts what survives the trip and where the values land in the register array.
 * ConfigModel.FuncItems is static and follows ProductFuntion, so tests that set ProductFuntion put
 * it back to 0 in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CyviRio.Codes;
using CyviRio.Models;
using Xunit;

namespace CyviRio.Tests
{
    public class ConfigModelTests
    {
        [Fact]
        public void PackedRegistersParseBackIntoTheSameConfiguration()
        {
            var source = new ConfigModel
            {
                CurrentIdentifier = "YM0001",
                Topic = "topic/a",
                TopicPub = "/fleet/group1",
                AccessKey = "ak",
                SecretKey = "sk",
                UserName = "user",
                Password = "pass",
                URL = "mqtt.example.com",
                BauRateConfig = 115200,
                VoltageFactor = 1.15,
                VoltageOffset = -1.25,
                FuelOffset = 12.35,
            };

            ushort[] registers = source.PackToRegisters();
            var target = new ConfigModel();
            target.ParseFromRegisters(registers);

            // The test expects 115200 to land in register 39 as 11520; dividing by ten keeps the
            // rate within one 16-bit register, since 115200 exceeds 65535.
            Assert.Equal(11520, registers[39]);
            Assert.Equal("YM0001", target.CurrentIdentifier);
            Assert.Equal("topic/a", target.Topic);
            Assert.Equal("/fleet/group1", target.TopicPub);
            Assert.Equal("ak", target.AccessKey);
            Assert.Equal("sk", target.SecretKey);
            Assert.Equal("user", target.UserName);
            Assert.Equal("pass", target.Password);
            Assert.Equal("mqtt.example.com", target.URL);
            Assert.Equal(115200, target.BauRateConfig);
            // 485-1波特率下拉框按 Value 的字符串找所选项：读回的 115200 与默认的 9600 都要有对应项
            Assert.Contains(ConfigModel.BaudRateSource2, item => Equals(item.Value, target.BauRateConfig.ToString()));
            Assert.Contains(ConfigModel.BaudRateSource2, item => Equals(item.Value, new ConfigModel().BauRateConfig.ToString()));
            // VoltageFactor 1.15 packs as integer part 1 and hundredths 15 in registers 186 and
            // 187.
            Assert.Equal(new ushort[] { 1, 15 }, registers.Skip(186).Take(2));
            Assert.Equal(-1.25, target.VoltageOffset);
            // FuelOffset 12.35 takes three registers from 194: a sign word (0 for positive), the
            // integer part 12 and the hundredths 35.
            Assert.Equal(new ushort[] { 0, 12, 35 }, registers.Skip(194).Take(3));
        }

        #region 寄存器块

        [Fact]
        public void ParseFromRegistersRules()
        {
            var model = new ConfigModel { CurrentIdentifier = "YM0001", Port = 1502 };
            // A block of 399 zero registers is expected to leave both the identifier and the port
            // as they were.
            model.ParseFromRegisters(new ushort[399]);
            Assert.Equal("YM0001", model.CurrentIdentifier);
            Assert.Equal(1502, model.Port);

            var source = new ConfigModel { CurrentIdentifier = "", VoltageOffset = 1.5, FuelOffset = -2.25 };
            ushort[] registers = source.PackToRegisters();
            // Registers 331 to 333 carry the version as three numbers, read back below as 1.2.3.
            registers[331] = 1;
            registers[332] = 2;
            registers[333] = 3;
            model.ParseFromRegisters(registers);

            // VoltageOffset 1.5 packs from register 188 as sign 0, integer 1 and hundredths 50;
            // the negative FuelOffset -2.25 gets sign 1 at 194.
            Assert.Equal(new ushort[] { 0, 1, 50 }, registers.Skip(188).Take(3));
            Assert.Equal(new ushort[] { 1, 2, 25 }, registers.Skip(194).Take(3));
            Assert.Equal(1.5, model.VoltageOffset);
            Assert.Equal(-2.25, model.FuelOffset);
            Assert.Equal("", model.CurrentIdentifier);
            Assert.Equal(new Version(1, 2, 3), model.VersionInfo);
        }

        [Fact]
        public void StaticNetworkFieldsTravelOnlyInStaticMode()
        {
            // With EtIPSelect false the static address and DNS are not packed, so registers 55 to
            // 94 stay zero and parsing leaves the target's static IP as it was.
            var source = new ConfigModel { EtIPSelect = false, EtStaticIp = "10.0.0.5", EtStaticDNS = "10.0.0.2" };
            ushort[] registers = source.PackToRegisters();
            var model = new ConfigModel { EtStaticIp = "172.16.0.9" };

            model.ParseFromRegisters(registers);

            Assert.All(registers.Skip(55).Take(40), r => Assert.Equal(0, r));
            Assert.False(model.EtIPSelect);
            Assert.Equal("172.16.0.9", model.EtStaticIp);
            // The target's mask, set in neither model, is expected to read 255.255.255.0.
            Assert.Equal("255.255.255.0", model.EtGateWayMask);
        }

        [Fact]
        public void ProductFunctionMaskInvertsTheGatewayBit()
        {
            var model = new ConfigModel();
            try
            {
                // Setting ProductFuntion updates the shared FuncItems: the set Gateway bit shows
                // as an unchecked first item, the set CanBus bit as a checked second item.
                model.ProductFuntion = (int)(GatewayFunc.Gateway | GatewayFunc.CanBus);
                Assert.Equal(new[] { false, true, false, false }, ConfigModel.FuncItems.Select(f => f.IsCheck));

                // Checking the first item clears the Gateway bit and checking the fourth adds
                // ModbusTcpRs485Server, so the mask is CanBus | ModbusTcpRs485Server, and
                // PackToRegisters writes that same mask to register 334.
                ConfigModel.FuncItems[0].IsCheck = true;
                ConfigModel.FuncItems[3].IsCheck = true;
                Assert.Equal((int)(GatewayFunc.CanBus | GatewayFunc.ModbusTcpRs485Server), model.GetFinalMask());
                Assert.Equal(model.GetFinalMask(), model.PackToRegisters()[334]);
            }
            finally
            {
                // FuncItems is shared by every ConfigModel, so the setter is used to put it back
                // for the other tests.
                model.ProductFuntion = 0;
            }
        }

        #endregion

        #region 上报协议

        [Fact]
        public void ParseProtocolFromRegistersRules()
        {
            var registers = new ushort[1306];
            // The header at register 400 holds three (count, start) pairs for the realtime, alarm
            // and status areas; each item takes two registers.
            ushort[] header = { 3, 406, 3, 1206, 2, 1266 };
            header.CopyTo(registers, 400);
            new ushort[] { 10, 1, 20, 0, 30, 2 }.CopyTo(registers, 406);
            new ushort[] { 40, 1, 50, 0, 60, 1 }.CopyTo(registers, 1206);
            new ushort[] { 70, 0, 80, 1 }.CopyTo(registers, 1266);
            var model = new ConfigModel();

            model.ParseProtocolFromRegisters(registers);

            // Realtime items keep their position as Index: the second pair, whose second value is
            // 0, is left out, so indices 1 and 3 remain with addresses 10 and 30.
            Assert.Equal(new[] { (1, 10), (3, 30) }, model.RealtimeProtocolItems.Select(p => (p.Index, (int)p.Address)));
            Assert.Equal(40, model.AlarmProtocolItems.Single().Address);
            Assert.Empty(model.StatusProtocolItems);

            // An area that would run past the array is not read.
            registers[401] = 1305;
            model.ParseProtocolFromRegisters(registers);
            Assert.Empty(model.RealtimeProtocolItems);
        }

        [Fact]
        public void PackProtocolToRegistersCapsAndClears()
        {
            var model = new ConfigModel();
            // Each list is one past its area's capacity: 400, 30 and 20 items, the room between
            // the starts 406, 1206, 1266 and the array end 1306 at two registers per item.
            for (int i = 0; i < 401; i++) model.RealtimeProtocolItems.Add(new ProtocolItem { Address = 1, Length = 1 });
            for (int i = 0; i < 31; i++) model.AlarmProtocolItems.Add(new ProtocolItem { Address = 2, Length = 1 });
            for (int i = 0; i < 21; i++) model.StatusProtocolItems.Add(new ProtocolItem { Address = 3, Length = 1 });
            var registers = new ushort[1306];

            model.PackProtocolToRegisters(registers);
            Assert.Equal(new ushort[] { 400, 406, 30, 1206, 20, 1266 }, registers.Skip(400).Take(6));

            while (model.RealtimeProtocolItems.Count > 1) model.RealtimeProtocolItems.RemoveAt(1);
            // Packing one item after 400 must clear the old entries: registers 408 to 1205, up to
            // the alarm area's start, are expected zero.
            model.PackProtocolToRegisters(registers);
            Assert.Equal(1, registers[400]);
            Assert.All(registers.Skip(408).Take(798), r => Assert.Equal(0, r));
        }

        #endregion

        #region HTML报告

        [Fact]
        public void HtmlReportExportsAndImportsEveryField()
        {
            // A temporary file holds the report and is deleted in finally.
            string file = Path.GetTempFileName();
            var source = new ConfigModel
            {
                CurrentIdentifier = "YM0007", Topic = "top'<ic", TopicPub = "grp", AccessKey = "ak", SecretKey = "sk",
                UserName = "user", Password = "p'w", URL = "mqtt.example.com", Poweronway = 1, BauRateConfig = 19200,
                IP = "10.1.1.1", Port = 1502, Networkway = 1, APN = "cmnet", EtMacAddress = "00-11-22-33-44-55",
                EtIPSelect = true, EtStaticIp = "10.0.0.5", EtGateWayMask = "255.0.0.0", EtGateWayIp = "10.0.0.1",
                EtStaticDNS = "10.0.0.2", CurveSwitch = 0, ModbusReadTime = 3, ModbusReadDelay = 500, MachineAddress = 9,
                ModbusReadDelayTime = 120, ModbusPollWaitTime = 130, RealtimeInvertal = 1000, StateInvertal = 2000,
                BeatInvertal = 3000, GPSInvertal = 50, BatteryInvertal = 60, VoltageFactor = 1.5, VoltageOffset = -0.25,
                FuelOffset = 2.75, SensorConfig = 400,
            };
            // Each getter is read from source after export and from target after import; equal
            // arrays mean every listed field came back from the report unchanged.
            Func<ConfigModel, object>[] fields =
            {
                m => m.CurrentIdentifier, m => m.Topic, m => m.TopicPub, m => m.AccessKey, m => m.SecretKey,
                m => m.UserName, m => m.Password, m => m.URL, m => m.ProductFuntion, m => m.Poweronway, m => m.PortConfig,
                m => m.BauRateConfig, m => m.IP, m => m.Port, m => m.Networkway, m => m.APN, m => m.EtMacAddress,
                m => m.EtIPSelect, m => m.EtStaticIp, m => m.EtGateWayMask, m => m.EtGateWayIp, m => m.EtStaticDNS,
                m => m.CurveSwitch, m => m.ModbusReadTime, m => m.ModbusReadDelay, m => m.MachineAddress,
                m => m.ModbusReadDelayTime, m => m.ModbusPollWaitTime, m => m.RealtimeInvertal, m => m.StateInvertal,
                m => m.BeatInvertal, m => m.GPSInvertal, m => m.BatteryInvertal, m => m.VoltageFactor,
                m => m.VoltageOffset, m => m.FuelOffset, m => m.SensorConfig,
            };
            try
            {
                source.ProductFuntion = (int)(GatewayFunc.Gateway | GatewayFunc.ModbusTcpMaster);
                source.ExportToHtml(file, null);
                object[] exported = fields.Select(f => f(source)).ToArray();

                var target = new ConfigModel();
                target.ImportFromHtml(file);

                Assert.Equal(exported, fields.Select(f => f(target)));
                // After import the shared FuncItems are expected to show ModbusTcpMaster as the
                // only checked item, the Gateway bit being inverted.
                Assert.Equal(new[] { false, false, true, false }, ConfigModel.FuncItems.Select(f => f.IsCheck));

                // A number that does not parse leaves the property as it was.
                File.WriteAllText(file, File.ReadAllText(file).Replace("value='1502'", "value='15x2'"));
                var kept = new ConfigModel { Port = 77 };
                kept.ImportFromHtml(file);
                Assert.Equal(77, kept.Port);
            }
            finally
            {
                source.ProductFuntion = 0;
                File.Delete(file);
            }
        }

        #endregion

        #region 写命令

        [Fact]
        public void WriteCommandPacking()
        {
            var model = new ConfigModel();

            // A text command goes out as its ASCII bytes followed by CRLF.
            Assert.Equal(Encoding.ASCII.GetBytes("mb_slave_samlpe\r\n"), model.GetSWriteConfig_CMD("mb_slave_samlpe"));

            // The six MAC parts join with dashes into 17 characters, held two per register in 10
            // registers starting at address 45.
            WriteConfigItem mac = model.GetWriteConfig_EtMacAddress("00", "E0", "80", "DC", "AB", "A5");
            Assert.Equal(45, mac.StartAddress);
            Assert.Equal(10, mac.Data.Length);
            Assert.Equal("00-E0-80-DC-AB-A5", ModbusService.GetStringFromRegisters(mac.Data, 0, 10));

            // A 21-character IP is cut to 16 characters, which is all that 8 registers at two
            // characters each can hold.
            WriteConfigItem ip = model.GetWriteConfig_IP("abcdefghijklmnopqrstu");
            Assert.Equal(8, ip.Data.Length);
            Assert.Equal("abcdefghijklmnop", ModbusService.GetStringFromRegisters(ip.Data, 0, 8));
        }

        [Fact]
        public void MacPart6IsKeptInSettingsFile()
        {
            try
            {
                // SaveMacSettings writes settings.txt in the working directory and a new
                // ConfigModel reads MacPart6 back from it; finally removes the file so later tests
                // start without it.
                new ConfigModel { MacPart6 = "B7" }.SaveMacSettings();

                Assert.Equal("B7", new ConfigModel().MacPart6);
            }
            finally
            {
                File.Delete("settings.txt");
            }
        }

        #endregion
    }
}
