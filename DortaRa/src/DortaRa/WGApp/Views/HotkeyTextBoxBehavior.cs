/*
 * Turns a TextBox into a hotkey recorder while it has focus. Gaining focus subscribes to
 * HotkeyRecorder and starts recording, and each key update rewrites the text. Once every pressed
 * key is released, the keys are raised through KeysChanged and the box is blurred. Losing focus
 * undoes the subscription, the recording flag and the background.
 */
using NLog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DortaRa.I18N;
using DortaRa.WGApp.Views;
using Microsoft.Xaml.Behaviors;
using Recognition;

namespace DortaRa.WGApp.Views;

public class HotkeyTextBoxBehavior : Behavior<TextBox>
{
    public event System.EventHandler<List<(Keys key, bool isKeyDown)>>? KeysChanged;
    public event System.EventHandler? Stopped;

    TextBox tb => AssociatedObject!;

    protected override void OnAttached()
    {
        tb!.GotFocus += TbOnGotFocus;
        tb.LostFocus += TbOnLostFocus;
    }

    protected override void OnDetaching()
    {
        tb.GotFocus -= TbOnGotFocus;
        tb.LostFocus -= TbOnLostFocus;
    }

    private void TbOnGotFocus(object sender, RoutedEventArgs e)
    {
        HotkeyRecorder.KeysChanged += HotkeyRecorderOnKeysChanged;
        HotkeyRecorder.Recording = true;
        tb.Text = LangDict.Shared.Get("PressHotkeys");

        //手动setValue会解除原本的绑定 => 需要ClearValue
        tb.Background = Brushes.Coral;
    }

    void HotkeyRecorderOnKeysChanged(List<(Keys, bool)> keys)
    {
        int count = 0;
        // Each press counts -1 and each release +1. For example, Ctrl down, A down, A up, Ctrl up
        // sums to 0 and ends recording, while Ctrl down, A down gives -2 and only updates the
        // text.
        foreach (var (key, isKeyDown) in keys) count += isKeyDown ? -1 : 1;

        var hotkey = HotkeyFormatter.Format(keys);

        tb.Text = hotkey.Key == 0 ? "" : hotkey.ToString();

        if (count == 0)
        {
            KeysChanged?.Invoke(this, keys);
            Stop();
        }
    }

    void Stop()
    {
        tb.Blur();
        Stopped?.Invoke(this, System.EventArgs.Empty);
    }

    private void TbOnLostFocus(object sender, RoutedEventArgs e)
    {
        HotkeyRecorder.KeysChanged -= HotkeyRecorderOnKeysChanged;
        HotkeyRecorder.Recording = false;
        tb.ClearValue(TextBox.BackgroundProperty);
        Stop();
    }
}
