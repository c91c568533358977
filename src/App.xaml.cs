/*
 * Registers the code-page encodings when the application object is created, before any window
 * opens.
 */
using System.Text;
using System.Windows;

namespace CyviRio
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // 字符串寄存器均为GB2312编码，.NET需注册CodePages后才能使用
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
