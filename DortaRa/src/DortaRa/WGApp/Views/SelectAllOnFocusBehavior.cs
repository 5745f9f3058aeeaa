/*
 * Makes an attached TextBox select all of its text when it gets focus or is double-clicked. A left
 * click on an unfocused box focuses it and swallows the click, so the mouse-down does not replace
 * the full selection with a caret.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace DortaRa.WGApp.Views;
public class SelectAllOnFocusBehavior : Behavior<TextBox>
{
    /// <summary>
    /// The delegates are kept in fields so OnDetaching removes the same instances that OnAttached
    /// added.
    /// </summary>
    private MouseButtonEventHandler _previewMouseLeftButtonDown;
    private RoutedEventHandler _selectAllText;

    protected override void OnAttached()
    {
        if (_previewMouseLeftButtonDown is null)
            _previewMouseLeftButtonDown = SelectivelyIgnoreMouseButton;
        if (_selectAllText is null)
            _selectAllText = SelectAllText;
                
        // With handledEventsToo set to true, these handlers run even when the TextBox has already
        // handled the event.
        AssociatedObject.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, _previewMouseLeftButtonDown, true);
        AssociatedObject.AddHandler(UIElement.GotFocusEvent, _selectAllText, true);
        AssociatedObject.AddHandler(Control.MouseDoubleClickEvent, _selectAllText, true);
    }

    protected override void OnDetaching()
    {
        AssociatedObject.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, _previewMouseLeftButtonDown);
        AssociatedObject.RemoveHandler(UIElement.GotFocusEvent, _selectAllText);
        AssociatedObject.RemoveHandler(Control.MouseDoubleClickEvent, _selectAllText);
    }

    private void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the enclosing TextBox; if the source is not a
        // UIElement, the walk starts at null and the click passes through untouched.
        DependencyObject parent = e.OriginalSource as UIElement;

        while (parent != null && !(parent is TextBox))
            parent = VisualTreeHelper.GetParent(parent);

        if (parent != null)
        {
            var textBox = (TextBox)parent;
            if (!textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
                e.Handled = true;
            }
        }
    }

    private void SelectAllText(object sender, RoutedEventArgs e)
    {
        // Only events whose original source is a TextBox select text.
        if (e.OriginalSource is TextBox textBox)
            textBox.SelectAll();
    }
}
