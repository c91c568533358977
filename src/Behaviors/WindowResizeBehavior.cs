/*
 * Watches size changes on the attached window. Whenever the new width is exactly 1760 or the new
 * height exactly 920, it assigns that same value to Width or Height.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Keys = System.Windows.Forms.Keys;

namespace CyviRio.Behaviors
{
    /// <summary>
    /// 处理Window改变大小时的事宜
    /// </summary>
    internal class WindowResizeBehavior : Behavior<Window>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SizeChanged += AssociatedObject_SizeChanged;
        }

        private void AssociatedObject_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width and height are tested separately with exact equality, so only those precise
            // values trigger an assignment.
            if (e.NewSize.Width == 1760)
            {
                AssociatedObject.Width = 1760;
            }
            if (e.NewSize.Height == 920)
            {
                AssociatedObject.Height = 920;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SizeChanged -= AssociatedObject_SizeChanged;
        }
    }
}
