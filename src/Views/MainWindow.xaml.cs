/*
 * Window code-behind that loads its XAML, then sets a new MainViewModel as data context for its
 * bindings.
 */
using System.Windows;
using CyviRio.ViewModels;

namespace CyviRio.Views
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }
    }
}
