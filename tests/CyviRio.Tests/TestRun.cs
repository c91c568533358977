using System.Runtime.CompilerServices;
using System.Text;

namespace CyviRio.Tests
{
    /// <summary>
    /// Registers GB2312 once per test run, as App does at start.
    /// </summary>
    internal static class CodePages
    {
        [ModuleInitializer]
        internal static void Register() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
