/*
 * Keeps at most one script log window in the static s_cur. Open restores and activates the
 * existing window or creates and shows a new one, and the Closed handler clears s_cur so the next
 * Open builds a fresh window. While it is loaded, the window appends each WG.LogHandler message to
 * its output box.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DortaRa.WGApp.LuaApi;

namespace DortaRa.WGApp.Views;

public partial class ScriptLogWindow
{
    public static bool IsOpen => s_cur is not null;
    private static ScriptLogWindow s_cur;
    public static void Open(Window owner = null, bool clear = false)
    {
        if (s_cur is not null)
        {
            s_cur.WindowState = WindowState.Normal;
            s_cur.Activate();
        }
        else
        {
            s_cur = new ScriptLogWindow()
            {
                Owner = owner,
            };
            s_cur.Show();
        }

        // On both paths the owner is cleared after showing, so the window is only owned while it
        // is first created and shown.
        s_cur.Owner = null;
        
        if (clear)
        {
            s_cur.output.Clear();
            s_cur.output.ScrollToHome();
        }
    }
    public static void ScrollToTop()
    {
        s_cur?.Dispatcher?.Invoke(() => s_cur?.output?.ScrollToHome());
    }

    public ScriptLogWindow()
    {
        InitializeComponent();
        Loaded += (sender, args) =>
        {
            WG.LogHandler += WGOnLogHandler;
        };
        Unloaded += (sender, args) =>
        {
            WG.LogHandler -= WGOnLogHandler;
        };
        Closed += (sender, args) =>
        {
            s_cur = null;
        };
    }

    private void WGOnLogHandler(string msg)
    {
        // Dispatcher.Invoke lets the handler be raised from any thread; the caller waits until the
        // line is appended and scrolled into view.
        Dispatcher.Invoke(() =>
        {
            output.Text += msg + Environment.NewLine;
            output.ScrollToEnd();
        });
    }

    private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        Close();
    }
}
