// Stand-in for Microsoft.Xaml.Behaviors.Behavior / Behavior<T> (Microsoft.Xaml.Behaviors.Wpf package): a
// DependencyObject attached to one element; OnAttached and OnDetaching run when it is attached and detached.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Unlike the package's Behavior, which derives from Animatable (a Freezable) and implements
    /// IAttachedObject, this one is a plain DependencyObject.
    /// </summary>
    public abstract class Behavior : DependencyObject
    {
        private readonly Type associatedType;

        protected Behavior(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        protected DependencyObject AssociatedObjectBase { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == null || dependencyObject == AssociatedObjectBase)
                return;
            if (AssociatedObjectBase != null)
                throw new InvalidOperationException("Behavior is already attached to another object.");
            if (!associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"Behavior can only be attached to a {associatedType.Name}.");
            AssociatedObjectBase = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObjectBase == null)
                return;
            OnDetaching();
            AssociatedObjectBase = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }

        protected T AssociatedObject => (T)AssociatedObjectBase;
    }
}
