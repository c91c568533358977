using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using CyviRio.Codes;
using Device;
using Xunit;

namespace CyviRio.Tests
{
    /// <summary>
    /// Two socat serial pairs: a-b with the gateway stand-in on b, and c-d with nothing behind it.
    /// ModbusService is connected to a, as MainViewModel.ConnectModbus does.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("cyvirio").FullName;
        public readonly GatewayDevice Device;
        private readonly Process _deviceLine;
        private readonly Process _emptyLine;

        public SerialLine()
        {
            _deviceLine = StartPair("a", "b");
            _emptyLine = StartPair("c", "d");
            Device = new GatewayDevice(PortPath("b"));
            Device.Start();
            Connect("a");
        }

        public string PortPath(string name) => Path.Combine(Dir, name);

        public void Connect(string name) =>
            ModbusService.Instance().Connect(PortPath(name), 9600, Parity.None, 8, StopBits.One);

        private Process StartPair(string first, string second)
        {
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={PortPath(first)} pty,raw,echo=0,link={PortPath(second)}");
            // Polls up to 100 times at 50 ms, about 5 seconds, for both link files, and returns
            // the process whether or not they appeared.
            for (int i = 0; i < 100 && !(File.Exists(PortPath(first)) && File.Exists(PortPath(second))); i++)
                Thread.Sleep(50);
            return socat;
        }

        public void Dispose()
        {
            ModbusService.Instance().Close();
            Device.Stop();
            _deviceLine.Kill();
            _emptyLine.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The name must match the [Collection] attribute on the test classes for them to receive this
    /// shared SerialLine.
    /// </summary>
    [CollectionDefinition("serial line")]
    public class SerialLineCollection : ICollectionFixture<SerialLine>
    {
    }
}
