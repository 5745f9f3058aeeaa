/*
 * Forwards focus from a source element to a target element, each defaulting to the element the
 * behavior is attached to. A left-button press on the source sets _focusOnRelease, and the release
 * moves focus. Focus landing directly on the source is forwarded at once. Changing Source or
 * Target unhooks the old element and hooks again. With AutoBlurSource, focus leaving the target
 * clears the focused element of the source's focus scope.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DortaRa.StdEx;
using Microsoft.Xaml.Behaviors;


namespace DortaRa.WGApp.Views;


public class ForwardFocusBehavior : Behavior<FrameworkElement>
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        "Source",
        typeof(UIElement),
        typeof(ForwardFocusBehavior),
        new PropertyMetadata(SourceChanged)
    );

    public static readonly DependencyProperty CanClickToFocusProperty = DependencyProperty.Register(
        "CanClickToFocus",
        typeof(bool),
        typeof(ForwardFocusBehavior)
    );

    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        "Target",
        typeof(UIElement),
        typeof(ForwardFocusBehavior),
        new PropertyMetadata(OnTargetChanged)
    );

    private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var that = (ForwardFocusBehavior)d;

        // The old source is the previous value, or AssociatedObject when none was set, because
        // that is the fallback _attach used. Handlers are re-added only once the behavior is
        // attached.
        that._detach(e.OldValue as UIElement ?? that.AssociatedObject, that.Target);

        if (that.AssociatedObject != null)
            that.OnAttached();
    }

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var that = (ForwardFocusBehavior)d;

        // The source is unchanged here, so only the old target's LostKeyboardFocus handler needs
        // dropping along with the source handlers before they are re-added.
        that._detach(that.Source ?? that.AssociatedObject, e.OldValue as UIElement);

        if (that.AssociatedObject != null)
            that.OnAttached();
    }

    public UIElement? Source { get => (UIElement?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public UIElement? Target { get => (UIElement?)GetValue(TargetProperty); set => SetValue(TargetProperty, value); }

    public bool CanClickToFocus { get => (bool)GetValue(CanClickToFocusProperty); set => SetValue(CanClickToFocusProperty, BoxPool.Get(value)); }
    public bool AutoBlurSource { get; set; }

    /// <summary>
    /// Set on mouse down and read on mouse up, so focus moves only after a full press and release;
    /// every detach resets it.
    /// </summary>
    bool _focusOnRelease = false;

    protected override void OnAttached()
    {
        _attach(Source ?? AssociatedObject);
    }

    protected override void OnDetaching()
    {
        _detach(Source ?? AssociatedObject, Target);
    }

    private void _attach(UIElement source)
    {
        source.PreviewMouseLeftButtonDown += OnPreviewLeftMouseDown;
        source.MouseLeftButtonUp += OnLeftMouseUp;
        source.GotFocus += OnSourceOnGotFocus;
        // With AutoBlurSource, focus leaving the target is dropped from the source's scope.
        if (AutoBlurSource && Target != null)
            Target.LostKeyboardFocus += OnTargetLostFocus;
    }

    private void _detach(UIElement? source, UIElement? target)
    {
        _focusOnRelease = false;

        if (source != null)
        {
            source.PreviewMouseLeftButtonDown -= OnPreviewLeftMouseDown;
            source.MouseLeftButtonUp -= OnLeftMouseUp;
            source.GotFocus -= OnSourceOnGotFocus;
        }

        if (target != null)
        {
            target!.LostKeyboardFocus -= OnTargetLostFocus;
        }
    }

    void OnSourceOnGotFocus(object sender, RoutedEventArgs args)
    {
        // Only focus landing on the source itself is forwarded; focus reaching one of its children
        // bubbles here with a different OriginalSource and is left alone.
        if (args.OriginalSource == sender)
        {
            args.Handled = true;
            focus();
        }
    }

    void OnTargetLostFocus(object sender, RoutedEventArgs e)
    {
        if(e.OriginalSource == sender)
            Blur();
    }

    void OnPreviewLeftMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is UIElement src && !src.Focusable) return;

        var target = Target ?? AssociatedObject;
        // A click forwards focus when CanClickToFocus is set, or otherwise only when the target's
        // TreeViewItem ancestor is selected; with neither, the release does nothing.
        _focusOnRelease = CanClickToFocus || (target.FindAncestor<TreeViewItem>()?.IsSelected ?? false);
    }

    void OnLeftMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is UIElement src && !src.Focusable) return;

        if (_focusOnRelease)
        {
            e.Handled = true;
            focus();
        }
    }

    void focus()
    {
        var target = Target ?? AssociatedObject;

        if (target.Focusable)
        {
            // SetCurrentValue makes the target visible without replacing a binding on Visibility;
            // a hidden or collapsed element would not take focus.
            target.SetCurrentValue(UIElement.VisibilityProperty, BoxPool.Get(Visibility.Visible));
            target.Focus();
        }
    }

    void Blur()
    {
        // Setting the scope's focused element to null drops logical focus within the source's
        // focus scope.
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(Source ?? AssociatedObject), null);
    }
}
