// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served by the registry): the
// Interaction.Behaviors attached collection used in XAML as <i:Interaction.Behaviors>.
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        /// <summary>
        /// Registered under another name than "Behaviors", so that XAML reaches the collection
        /// through GetBehaviors, which creates it on first use.
        /// </summary>
        private static readonly DependencyProperty BehaviorCollectionProperty =
            DependencyProperty.RegisterAttached("BehaviorCollection", typeof(FreezableCollection<Behavior>), typeof(Interaction), new PropertyMetadata(null));

        /// <summary>
        /// The element's behaviors: each one added is attached to the element, each one removed
        /// is detached.
        /// </summary>
        public static FreezableCollection<Behavior> GetBehaviors(DependencyObject obj)
        {
            var behaviors = (FreezableCollection<Behavior>)obj.GetValue(BehaviorCollectionProperty);
            if (behaviors == null)
            {
                behaviors = new FreezableCollection<Behavior>();
                ((INotifyCollectionChanged)behaviors).CollectionChanged += (sender, e) =>
                {
                    if (e.OldItems != null)
                        foreach (Behavior behavior in e.OldItems) behavior.Detach();
                    if (e.NewItems != null)
                        foreach (Behavior behavior in e.NewItems) behavior.Attach(obj);
                };
                obj.SetValue(BehaviorCollectionProperty, behaviors);
            }
            return behaviors;
        }
    }
}
