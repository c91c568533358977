/*
 * Keeps a text box's enclosing ScrollViewer either pinned to the bottom or at its current offset
 * whenever the text changes, depending on the bindable AutoScrollEnabled flag. The ScrollViewer is
 * found by walking up the visual tree. It is cached on Loaded, and looked up on demand if text
 * changes before then. Attaching adds the TextChanged and Loaded handlers, and detaching removes
 * them and drops the cached ScrollViewer.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyviRio.Behaviors
{
    /// <summary>
    /// 统一的TextBox自动滚动行为
    /// 当 AutoScrollEnabled=true 时，文本变化自动滚动到底部
    /// 当 AutoScrollEnabled=false 时，保持父ScrollViewer当前滚动位置
    /// </summary>
    public class TextBoxAutoScrollBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Nearest ancestor ScrollViewer, set on Loaded and cleared on detach; while it is null,
        /// OnTextChanged searches the tree on every change.
        /// </summary>
        private ScrollViewer _parentScrollViewer;
        /// <summary>
        /// -1 means no saved position. While paused, each text change captures the current offset
        /// and scrolls back to it.
        /// </summary>
        private double _savedVerticalOffset = -1;

        /// <summary>
        /// Defaults to true, so the view follows new text until something binds or sets the flag to
        /// false.
        /// </summary>
        public static readonly DependencyProperty AutoScrollEnabledProperty =
            DependencyProperty.Register("AutoScrollEnabled", typeof(bool), typeof(TextBoxAutoScrollBehavior),
                new PropertyMetadata(true));

        public bool AutoScrollEnabled
        {
            get => (bool)GetValue(AutoScrollEnabledProperty);
            set => SetValue(AutoScrollEnabledProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                AssociatedObject.TextChanged += OnTextChanged;
                AssociatedObject.Loaded += OnLoaded;
            }
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject != null)
            {
                AssociatedObject.TextChanged -= OnTextChanged;
                AssociatedObject.Loaded -= OnLoaded;
            }
            _parentScrollViewer = null;
            base.OnDetaching();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _parentScrollViewer = FindParentScrollViewer(AssociatedObject);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (AssociatedObject == null) return;

            // If no ancestor ScrollViewer exists the change is ignored, so the behavior does
            // nothing for a text box that sits outside any ScrollViewer.
            var scrollViewer = _parentScrollViewer ?? FindParentScrollViewer(AssociatedObject);
            if (scrollViewer == null) return;

            if (AutoScrollEnabled)
            {
                // 重置保存的偏移量，使下次暂停时从正确的当前位置保存
                _savedVerticalOffset = -1;
                scrollViewer.ScrollToEnd();
            }
            else
            {
                // 保存当前滚动位置（每次变化时捕获，保留用户手动滚动后的位置）
                _savedVerticalOffset = scrollViewer.VerticalOffset;
                scrollViewer.ScrollToVerticalOffset(_savedVerticalOffset);
            }
        }

        /// <summary>
        /// Starts from the parent rather than the child itself and walks upward, so the
        /// ScrollViewer inside the TextBox template, which is a descendant, is never returned; the
        /// first ScrollViewer ancestor found wins.
        /// </summary>
        private static ScrollViewer FindParentScrollViewer(DependencyObject child)
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent is ScrollViewer scrollViewer)
                    return scrollViewer;
            }
            return null;
        }
    }
}
