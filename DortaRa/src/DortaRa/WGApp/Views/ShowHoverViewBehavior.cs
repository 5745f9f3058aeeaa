/*
 * Behavior that shows a HoverView while the pointer is over its element and hides it when the
 * pointer leaves; whenever the element's DataContext changes, it shows or hides the view's Drag
 * and Remove parts. HoverView must be set before the behavior attaches, since OnAttached uses it
 * to start the view collapsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    public class ShowHoverViewBehavior : Behavior<FrameworkElement>
    {
        public string DragToolTip { get; set; }
        public ItemHoverView HoverView { get; set; }

        protected override void OnAttached()
        {
            AssociatedObject.MouseEnter += AssociatedObjectOnMouseEnter;
            AssociatedObject.MouseLeave += AssociatedObjectOnMouseLeave;
            AssociatedObject.DataContextChanged += AssociatedObjectOnDataContextChanged;
            HoverView.SetValue(UIElement.VisibilityProperty, BoxPool.Get(Visibility.Collapsed));
        }

        protected override void OnDetaching()
        {
            AssociatedObject.MouseEnter -= AssociatedObjectOnMouseEnter;
            AssociatedObject.MouseLeave -= AssociatedObjectOnMouseLeave;
            AssociatedObject.DataContextChanged -= AssociatedObjectOnDataContextChanged;
        }

        private void AssociatedObjectOnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = AssociatedObject.DataContext;
            var type = vm?.GetType();
            // CanDrag and CanRemove are read by reflection from whatever the DataContext is; a
            // missing property, a null DataContext or a non-bool value counts as true, so a view
            // model without CanRemove still shows Remove.
            var canDrag = type?.GetProperty("CanDrag")?.GetValue(vm) as bool? ?? true;
            var canRemove = type?.GetProperty("CanRemove")?.GetValue(vm) as bool? ?? true;
            HoverView.Drag.SetValue(UIElement.VisibilityProperty, BoxPool.Get(canDrag ? Visibility.Visible : Visibility.Collapsed));
            HoverView.Remove.SetValue(UIElement.VisibilityProperty, BoxPool.Get(canRemove ? Visibility.Visible : Visibility.Collapsed));
        }

        private void AssociatedObjectOnMouseEnter(object sender, MouseEventArgs e)
        {
            HoverView.SetValue(UIElement.VisibilityProperty, BoxPool.Get(Visibility.Visible));
            // The tooltip is applied again on each entry, so a change to DragToolTip shows on the
            // next hover.
            HoverView.Drag.ToolTip = DragToolTip;
        }

        private void AssociatedObjectOnMouseLeave(object sender, MouseEventArgs e)
        {
            HoverView.SetValue(UIElement.VisibilityProperty, BoxPool.Get(Visibility.Collapsed));
        }
    }
}
