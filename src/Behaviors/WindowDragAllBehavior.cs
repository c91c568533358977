/*
 * Makes any left-button press on the attached window start a drag of that window. A maximized
 * window is first switched to normal size and moved to the top-right corner of the primary screen,
 * then dragged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Keys = System.Windows.Forms.Keys;

namespace CyviRio.Behaviors
{
    /// <summary>
    /// 拖动Window
    /// </summary>
    internal class WindowDragAllBehavior : Behavior<Window>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.MouseLeftButtonDown += AssociatedObject_MouseLeftButtonDown;
        }
        /// <summary>
        /// 解决放大后拖动Window无限反复放大问题
        /// </summary>
        private void AssociatedObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down and throws otherwise, so the drag only
            // starts inside this check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (AssociatedObject.WindowState == WindowState.Maximized)
                {
                    //当窗口状态是最大化的时候，先记录鼠标指针相对于事件源的位置
                    Point point = Mouse.GetPosition(e.Source as FrameworkElement);
                    // Switching to Normal first makes Left and Top apply to the restored window;
                    // Left is the primary screen width minus the window's Width, which puts its
                    // right edge on the screen's right edge.
                    AssociatedObject.WindowState = WindowState.Normal;
                    //把窗口放在屏幕的右上角
                    AssociatedObject.Left = SystemParameters.PrimaryScreenWidth - AssociatedObject.Width;
                    AssociatedObject.Top = 0;
                }
                AssociatedObject.DragMove();
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.MouseLeftButtonDown -= AssociatedObject_MouseLeftButtonDown;
        }
    }
}
