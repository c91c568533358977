/*
 * Lets the user drag the host window by pressing the left button on the attached border. It also
 * keeps the window's top edge from moving below the primary screen's full-screen client height.
 * The window is resolved once, when the behavior attaches.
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
    internal class WindowDragBehavior : Behavior<Border>
    {
        private Window TargetWindow { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            // Window.GetWindow needs the border to already be inside a window at attach time; a
            // null result would make the next line throw.
            TargetWindow = Window.GetWindow(this.AssociatedObject);
            TargetWindow.LocationChanged += TargetWindow_LocationChanged;
            AssociatedObject.MouseLeftButtonDown += AssociatedObject_MouseLeftButtonDown;
        }

        private void TargetWindow_LocationChanged(object sender, System.EventArgs e)
        {
            // Example: with FullPrimaryScreenHeight 1040, a Top of 1100 is set back to 1040, while
            // smaller values are left alone.
            if (TargetWindow.Top > SystemParameters.FullPrimaryScreenHeight)
            {
                TargetWindow.Top = SystemParameters.FullPrimaryScreenHeight;
            }
        }

        private void AssociatedObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                TargetWindow.DragMove();
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.MouseLeftButtonDown -= AssociatedObject_MouseLeftButtonDown;
        }
    }
}
