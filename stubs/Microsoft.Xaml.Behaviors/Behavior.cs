// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served by the registry): the
// Behavior<T> base class that the behaviors in src/Behaviors derive from.
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// A behavior attached to one element. Deriving from Animatable (a Freezable) lets bindings on
    /// a behavior's dependency properties resolve through the element it sits on.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        internal DependencyObject AssociatedElement { get; private set; }

        internal void Attach(DependencyObject element)
        {
            AssociatedElement = element;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedElement = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    /// <summary>
    /// A behavior for elements of type T.
    /// </summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedElement;
    }
}
