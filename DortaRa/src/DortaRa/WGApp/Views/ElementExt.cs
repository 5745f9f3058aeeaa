/*
 * Extension helpers for WPF elements. They read and write toggle and enabled state through pooled
 * boxed booleans, drop focus, attach one handler to both check events, and walk up the visual tree
 * to an ancestor chosen by type or name.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DortaRa.StdEx;

#endregion

namespace DortaRa.WGApp.Views
{
    public static class ElementExt
    {
        /// <summary>
        /// A null (indeterminate) IsChecked reads as false.
        /// </summary>
        public static bool IsCheckedBool(this ToggleButton btn) => btn.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Returns the value it set, so the call can be used inline as an expression.
        /// </summary>
        public static bool SetIsChecked(this ToggleButton btn, bool value)
        {
            btn.SetValue(ToggleButton.IsCheckedProperty, BoxPool.Get<bool>(value));
            return value;
        }

        public static void SetEnabled(this UIElement e, bool value)
        {
            e.SetValue(UIElement.IsEnabledProperty, BoxPool.Get<bool>(value));
        }

        /// <summary>
        /// Drops the element's focus within its focus scope, and the keyboard focus when it is on
        /// the element.
        /// </summary>
        public static void Blur(this UIElement e)
        {
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(e), null);
            if (e.IsKeyboardFocusWithin)
                Keyboard.ClearFocus();
        }

        /// <summary>
        /// One handler then sees every change in either direction. Remove it with
        /// RemoveIsCheckedChangedHandler, passing the same delegate instance.
        /// </summary>
        public static void AddIsCheckedChangedHandler(this ToggleButton btn, RoutedEventHandler h)
        {
            btn.Checked += h;
            btn.Unchecked += h;
        }

        public static void RemoveIsCheckedChangedHandler(this ToggleButton btn, RoutedEventHandler h)
        {
            btn.Checked -= h;
            btn.Unchecked -= h;
        }

        /// <summary>
        /// Returns null when no ancestor matches.
        /// </summary>
        public static T? FindAncestor<T>(this UIElement elem, bool includeSelf = false, string? name = null) where T : UIElement
            => (T)FindAncestor(elem, typeof(T), includeSelf, name);
        public static DependencyObject? FindAncestor(
            this UIElement elem, Type ancestorType, bool includeSelf = false, string? name = null
        )
        {
            DependencyObject? ancestor = includeSelf ? elem : VisualTreeHelper.GetParent(elem);
            
            // Climbs visual parents until it reaches an element of ancestorType or, when name is
            // given, one whose Name equals it. Reaching the root yields null.
            while (ancestor != null && !ancestorType.IsInstanceOfType(ancestor)
                   && (name is null || ((ancestor as FrameworkElement)?.Name != name)))
                ancestor = VisualTreeHelper.GetParent(ancestor);
            return ancestor;
        }
    }
}
