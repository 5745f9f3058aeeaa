/*
 * A TextBox that keeps its value in RealText and, when AutoSecure is on and the box lacks focus,
 * shows one bullet per character instead. Gaining focus puts the real text into Text for editing,
 * edits made while focused are copied back to RealText, and losing focus masks the text again.
 */
using System.Windows;
using System.Windows.Controls;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views;

public class SimpleSecureTextBox : TextBox
{
    /// <summary>
    /// Binds two-way by default and defaults to an empty string; every change refreshes the
    /// displayed text.
    /// </summary>
    public static DependencyProperty RealTextProperty = DependencyProperty.Register("RealText", typeof(string),
        typeof(SimpleSecureTextBox), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, RealTextChanged));

    public static DependencyProperty AutoSecureProperty = DependencyProperty.Register("AutoSecure", typeof(bool),
        typeof(SimpleSecureTextBox), new FrameworkPropertyMetadata(AutoSecureChanged));

    public string RealText
    {
        get => (string)GetValue(RealTextProperty);
        set => SetValue(RealTextProperty, value);
    }

    public bool AutoSecure
    {
        get => (bool)GetValue(AutoSecureProperty);
        set => SetValue(AutoSecureProperty, BoxPool.Get<bool>(value));
    }

    private static void AutoSecureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SimpleSecureTextBox)d).fillText();
    }

    private static void RealTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SimpleSecureTextBox)d).fillText();
    }

    void fillText()
    {
        var s = RealText;
        // With RealText "abc", AutoSecure on and no focus, Text becomes three bullets; a null
        // RealText gives an empty string.
        Text = AutoSecure && !IsFocused ? new string('•', s?.Length ?? 0) : s;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Copying only while focused keeps the bullets written by fillText from being stored back
        // into RealText.
        if(IsFocused) RealText = this.Text;
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
        base.OnGotFocus(e);
        Text = RealText;
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        fillText();
    }
}
