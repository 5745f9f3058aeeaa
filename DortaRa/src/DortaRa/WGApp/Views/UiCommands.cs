/*
 * Shared routed commands that menus and buttons can name. A RoutedCommand carries no logic of its
 * own; invoking one runs whichever CommandBinding handles it along the element route.
 */
using System.Windows.Input;

namespace DortaRa.WGApp.Views;

static class UiCommands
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
