// Stand-in for the HandyControl package (not served by the registry): only the message box call
// that src makes, shown through WPF's own MessageBox.
using System.Windows;

namespace HandyControl.Controls
{
    public static class MessageBox
    {
        /// <summary>
        /// Shows a success message with an OK button and the information icon.
        /// </summary>
        public static MessageBoxResult Success(string messageBoxText, string caption)
        {
            return System.Windows.MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
