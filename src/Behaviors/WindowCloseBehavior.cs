/*
 * Lets a button close either one target window or the whole application when clicked. With
 * CloseProcess false it closes TargetWindow. With it true it hides every open window, awaits an
 * empty background task and then shuts the application down with exit code 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Keys = System.Windows.Forms.Keys;
using System;
using System.Linq.Expressions;

namespace CyviRio.Behaviors
{
    internal class WindowCloseBehavior : Behavior<Button>
    {
        public Window TargetWindow
        {
            get => (Window)GetValue(TargetWindowProperty);
            set => SetValue(TargetWindowProperty, value);
        }


        /// <summary>
        /// Bindable, with a null default; the non-process path calls Close on it directly, so it
        /// must be set whenever CloseProcess is false.
        /// </summary>
        public static readonly DependencyProperty TargetWindowProperty =
        DependencyProperty.Register("TargetWindow", typeof(Window), typeof(WindowCloseBehavior), new PropertyMetadata(null));


        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Click += AssociatedObject_Click;
        }

       


        /// <summary>
        /// 关闭进程（决定是直接退出进程 还是 Window关闭）
        /// </summary>
        public bool CloseProcess { get; set; } = false;

        private async void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            if (CloseProcess) //强制关闭进程
            {
                for (int i = 0; i < Application.Current.Windows.Count; i++)
                {
                    Application.Current.Windows[i].Hide();
                }
                // The await resumes on the UI thread, so Shutdown still runs on the dispatcher
                // after all windows have been hidden.
                await System.Threading.Tasks.Task.Run(() =>
                    {
                    }
                );

                Application.Current.Shutdown(0);
            }
            else
            {
                TargetWindow.Close();
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Click -= AssociatedObject_Click;
        }
    }
}
