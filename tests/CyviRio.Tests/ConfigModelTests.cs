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
                TopicPub = "group1",
                AccessKey = "ak",
                SecretKey = "sk",
                UserName = "user",
                Password = "pass",
                URL = "mqtt.example.com",
                BauRateConfig = 115200,
                VoltageOffset = -1.25,
            };

            ushort[] registers = source.PackToRegisters();
            var target = new ConfigModel();
            target.ParseFromRegisters(registers);

            Assert.Equal(11520, registers[39]);
            Assert.Equal("YM0001", target.CurrentIdentifier);
            Assert.Equal("topic/a", target.Topic);
            Assert.Equal("group1", target.TopicPub);
            Assert.Equal("ak", target.AccessKey);
            Assert.Equal("sk", target.SecretKey);
            Assert.Equal("user", target.UserName);
            Assert.Equal("pass", target.Password);
            Assert.Equal("mqtt.example.com", target.URL);
            Assert.Equal(115200, target.BauRateConfig);
            Assert.Equal(-1.25, target.VoltageOffset);
        }
    }
}
