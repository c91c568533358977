/*
 * Lets a bound value push colored log lines into a RichTextBox. Each non-null string or LogMsg
 * assigned to the attached AppendLog property becomes a new paragraph. The property is then reset
 * to null, so the next message, even an identical one, counts as a change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyviRio.Common
{
    /// <summary>
    ///  日志实体类
    /// </summary>
    public class LogMsg
    {
        public string Text { get; set; }
        public SolidColorBrush Color { get; set; } = Brushes.LimeGreen;
    }

    /// <summary>
    /// 日志彩色框用
    /// </summary>
    public static class TextBoxLogHelper
    {
        /// <summary>
        /// 绑定属性
        /// </summary>
        public static readonly DependencyProperty AppendLogProperty =
            DependencyProperty.RegisterAttached(
                "AppendLog",
                typeof(object),
                typeof(TextBoxLogHelper),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnAppendLogChanged));

        public static object GetAppendLog(DependencyObject obj)
        {
            return obj.GetValue(AppendLogProperty);
        }

        public static void SetAppendLog(DependencyObject obj, object value)
        {
            obj.SetValue(AppendLogProperty, value);
        }


        private static void OnAppendLogChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a RichTextBox reacts, and the null written by the reset at the end arrives here
            // and is ignored.
            if (!(d is RichTextBox rtb) || e.NewValue == null) return;

            string logText;
            SolidColorBrush textColor = Brushes.LimeGreen;// 默认颜色


            // 原有字符串方式（兼容）
            if (e.NewValue is string str)
            {
                logText = str;
            }
            // LogMsg实体
            else if (e.NewValue is LogMsg log)
            {
                logText = log.Text;
                textColor = log.Color;
            }
            else return;


            rtb.Dispatcher.Invoke(() =>
            {
                Run run = new Run(logText) { Foreground = textColor };// 把颜色赋给文字
                Paragraph paragraph = new Paragraph(run);
                rtb.Document.Blocks.Add(paragraph); // 添加进文档
                // Auto-scroll happens only when the box's DataContext implements ILogViewModel
                // with IsDebugScrollPaused false; any other DataContext gets no scrolling.
                if (rtb.DataContext is ILogViewModel vm && !vm.IsDebugScrollPaused)// 自动滚动
                {
                    rtb.ScrollToEnd();
                }

            });
            // Because the property binds two-way by default, this null also flows back to the
            // bound source. Values of other types return earlier and are left in place.
            SetAppendLog(d, null);
        }
    }
}
