using System.Windows.Input;

namespace CyviRio.Codes.Commands
{
    /// <summary>
    /// 主程序的全局command
    /// NOTE: Command 使用RoutedUICommand 会自动绑定指定组件的事件 因为设计问题 可以根据需要掉哦那个Command的Execute来进入命令执行方法
    /// </summary>
    public class MainCommands
    {
        //文件命令
        public static RoutedUICommand FileCommand;
        //连接命令
        public static RoutedUICommand ConnectCommand;
        //语言命令
        public static RoutedUICommand LanguageCommand;
        //帮助命令
        public static RoutedUICommand HelpCommand;


        /// <summary>
        /// 打开模板命令
        /// </summary>
        public static RoutedUICommand OpenConfigCommand;
        /// <summary>
        /// 保存模板配置命令
        /// </summary>
        public static RoutedUICommand SaveConfigCommand;

        /// <summary>
        /// 导出配置命令
        /// </summary>
        public static RoutedUICommand ExportConfigCommand;

        /// <summary>
        /// 导入配置命令
        /// </summary>
        public static RoutedUICommand ImportConfigCommand;
        /// <summary>
        /// 退出命令
        /// </summary>
        public static RoutedUICommand ExitCommand;

        /// <summary>
        /// 写入配置命令
        /// </summary>
        public static RoutedUICommand WriteConfigCommand;

        /// <summary>
        /// 语言选择中文命令
        /// </summary>
        public static RoutedUICommand SimplifiedChineseCommand;
        /// <summary>
        /// 语言选择英语命令
        /// </summary>
        public static RoutedUICommand EnglishCommand;

        /// <summary>
        /// 帮助-关于命令
        /// </summary>
        public static RoutedUICommand AboutCommand;
    }
}
