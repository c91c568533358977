/*
 * Gives a button one of two window actions: minimize the target window, or toggle it between its
 * saved bounds and the full working area of its screen. The toggle keeps WindowState at Normal and
 * resizes the window itself. It uses _rcnormal both as the saved bounds and as the flag for which
 * way the next click goes. The screen is chosen by where the window's top-left corner lies, and
 * DPI scaling converts between the screen's physical pixels and WPF's device-independent units.
 */
using System;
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
    /// 控制Window放大 最小化
    /// </summary>
    internal class WindowStateBehavior : Behavior<Button>
    {
        public Window TargetWindow
        {
            get => (Window)GetValue(TargetWindowProperty);
            set => SetValue(TargetWindowProperty, value);
        }

        public static readonly DependencyProperty TargetWindowProperty =
        DependencyProperty.Register("TargetWindow", typeof(Window), typeof(WindowStateBehavior), new PropertyMetadata(null));

        /// <summary>
        /// Only the exact string "Minimized" selects minimizing; any other value, including null,
        /// selects the toggle.
        /// </summary>
        public string State { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Click += AssociatedObject_Click;
        }
        /// <summary>
        /// Rect.Empty means the window is at its own size. Any other value is the bounds saved
        /// before filling the screen, which the next click restores and clears.
        /// </summary>
        private Rect _rcnormal = Rect.Empty;
        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            if (State == "Minimized")
            {
                TargetWindow.WindowState = WindowState.Minimized;
            }
            else
            {
                if (TargetWindow.WindowState == WindowState.Normal) //放大
                {
                    if (_rcnormal != Rect.Empty) 
                    {
                        this.TargetWindow.Left = this._rcnormal.Left;
                        this.TargetWindow.Top = this._rcnormal.Top;
                        this.TargetWindow.Width = this._rcnormal.Width;
                        this.TargetWindow.Height = this._rcnormal.Height;
                        this._rcnormal = Rect.Empty;
                    }
                    else
                    {
                        // Saves the current bounds first so the next click can put them back.
                        _rcnormal = new Rect(TargetWindow.Left, TargetWindow.Top, TargetWindow.Width, TargetWindow.Height);
                        var screen = GetWindowLeftTopScreen(TargetWindow);
                        // The working area is in physical pixels; dividing by the DPI scale gives
                        // the device-independent units that Left, Top, Width and Height take.
                        Point scale = ConvertDipToPixel(TargetWindow, new Point(1, 1));
                        // Example: at 150% scaling the scale is 1.5, so a working area of
                        // 0,0,1920,1040 pixels becomes Left 0, Top 0, Width 1280 and Height about
                        // 693.3.
                        TargetWindow.Left = screen.WorkingArea.X / scale.X;
                        TargetWindow.Top = screen.WorkingArea.Y / scale.Y;
                        TargetWindow.Width = screen.WorkingArea.Width / scale.X;
                        TargetWindow.Height = screen.WorkingArea.Height / scale.Y;
                    }
                }
                else if (TargetWindow.WindowState == WindowState.Maximized) // 正常(还原)
                {
                    // Reached when the window was maximized some other way; this only returns it
                    // to Normal and leaves _rcnormal unchanged.
                    TargetWindow.WindowState = WindowState.Normal;
                    TargetWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
        }

        /// <summary>
        /// 获取窗口的左上角所在的屏幕
        /// </summary>
        /// <param name="window">Wpf窗口</param>
        public System.Windows.Forms.Screen GetWindowLeftTopScreen(Window window)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));

            // 窗口左上角的DIPs坐标
            Point windowPosDIPs = new Point(window.Left, window.Top);
            // 转换为物理像素坐标
            Point windowPosPixels = ConvertDipToPixel(window, windowPosDIPs);

            // Tests the converted top-left corner. If no screen contains it, the primary screen is
            // used.
            var screens = System.Windows.Forms.Screen.AllScreens;
            foreach (var screen in screens)
            {
                // Screen.Bounds is in physical pixels, so the corner is compared after conversion
                // and truncated to whole pixels.
                if (screen.Bounds.Contains((int)(windowPosPixels.X), (int)(windowPosPixels.Y)))
                {
                    return screen;
                }
            }

            return System.Windows.Forms.Screen.PrimaryScreen;
        }

        /// <summary>
        /// 将设备独立像素（DIPs）转换为物理像素
        /// </summary>
        /// <param name="window">窗口对象</param>
        /// <param name="dipPoint">DIPs坐标</param>
        private Point ConvertDipToPixel(Window window, Point dipPoint)
        {
            // 方法1：通过PresentationSource（推荐，适用于所有情况）
            var source = PresentationSource.FromVisual(window) as System.Windows.Interop.HwndSource;
            // An HwndSource exists once the window has a native handle. TransformToDevice M11 and
            // M22 are the horizontal and vertical DIP-to-pixel factors, such as 1.25 at 120 DPI.
            if (source != null)
            {
                // 获取水平和垂直DPI比例
                double dpiX = source.CompositionTarget.TransformToDevice.M11;
                double dpiY = source.CompositionTarget.TransformToDevice.M22;
                return new Point(dipPoint.X * dpiX, dipPoint.Y * dpiY);
            }

            // 方法2：备选方案，通过屏幕DPI计算（若上述方法失效，如窗口未初始化）
            var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(window);
            IntPtr hwnd = windowInteropHelper.Handle;
            var graphics = System.Drawing.Graphics.FromHwnd(hwnd);
            float dpiXFromGraphics = graphics.DpiX;
            float dpiYFromGraphics = graphics.DpiY;
            // At 96 DPI one device-independent unit is one pixel, so 144 DPI gives a ratio of 1.5.
            double dpiRatioX = dpiXFromGraphics / 96.0;
            double dpiRatioY = dpiYFromGraphics / 96.0;
            return new Point(dipPoint.X * dpiRatioX, dipPoint.Y * dpiRatioY);
        }
        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Click -= AssociatedObject_Click;
        }
    }
}
