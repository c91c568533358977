/*
 * A WPF value converter that negates a bool in both directions; a null or non-bool value makes the
 * cast throw.
 */
using System;
using System.Windows.Data;


namespace CyviRio.Converters
{
    public class NotOperatorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 转换逻辑：NOT 运算
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 实现取反的 ConvertBack 方法
            return !(bool)value;
        }

    }
}
