/*
 * Declares shared WPF routed commands for the application's UI actions, such as showing settings,
 * license or quick start, toggling gestures and quitting. Each is a single static instance that
 * bindings and command sources refer to.
 */
using System.Windows.Input;

namespace DortaRa.WGApp;

internal static class UICommands
{
    public static readonly RoutedCommand ShowLicense = new RoutedCommand();
    public static readonly RoutedCommand OpenHomepage = new RoutedCommand();
    public static readonly RoutedCommand ShowSettings = new RoutedCommand();
    public static readonly RoutedCommand ShowQuickStart = new RoutedCommand();
    public static readonly RoutedCommand Feedback = new RoutedCommand();
    public static readonly RoutedCommand ToggleWGestures = new RoutedCommand();
    public static readonly RoutedCommand QuitDebugAndRestart = new RoutedCommand();
    public static readonly RoutedCommand DebugWG = new RoutedCommand();
    public static readonly RoutedCommand Quit = new RoutedCommand();
}
