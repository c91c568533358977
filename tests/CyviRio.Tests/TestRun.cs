using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// ConfigModel.FuncItems and settings.txt are shared by every ConfigModel, and ModbusService is a
// single instance: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviRio.Tests
{
    /// <summary>
    /// Registers GB2312 once per test run, as App does at start.
    /// </summary>
    internal static class TestRun
    {
        [ModuleInitializer]
        internal static void RegisterCodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
