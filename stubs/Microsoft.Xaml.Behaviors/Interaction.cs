// Stand-in for the XAML Behaviors library for WPF: the Interaction.Behaviors attached collection.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Holds each element's BehaviorCollection. XAML reaches it as the read-only attached
    /// collection Interaction.Behaviors, whose items are added to the collection GetBehaviors returns.
    /// </summary>
    public static class Interaction
    {
        private static readonly DependencyProperty ShadowBehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors",
            typeof(BehaviorCollection),
            typeof(Interaction),
            new FrameworkPropertyMetadata(OnBehaviorsChanged));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);

            var behaviors = (BehaviorCollection)obj.GetValue(ShadowBehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(ShadowBehaviorsProperty, behaviors);
            }
            return behaviors;
        }

        private static void OnBehaviorsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // A change inside the collection is also reported here, with the same old and new value.
            if (ReferenceEquals(e.OldValue, e.NewValue))
            {
                return;
            }
            (e.OldValue as BehaviorCollection)?.Detach();
            (e.NewValue as BehaviorCollection)?.Attach(obj);
        }
    }
}
