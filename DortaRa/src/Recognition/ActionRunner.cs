using System;
using App;
using PInvoke;
using Recognition;
using DortaRa.CGMath;
using DortaRa.WGApp;
using DortaRa.WGCore;

namespace Automation
{
    /// <summary>
    /// Finds the window a gesture acts on: the one under the cursor, or the focused one.
    /// </summary>
    class ActionRunner : TargetLocator
    {
        public override TargetQuery Locate(Vec2 pos, TargetMode mode)
        {
            var win = mode == TargetMode.Focused ? User32.GetForegroundWindow() : User32Ex.WindowFromPoint(pos.ToPoint());
            // A hosted app's frame window is owned by its host; the process is read from the
            // app's own window inside it.
            var pid = WindowUtilities.GetWindowProcessId(WindowUtilities.FindRootWindow(win));
            return new TargetQuery(pos, pid, win);
        }

        /// <summary>
        /// A window counts as full screen when it covers exactly its screen; the desktop does not
        /// count, and a maximized window's frame reaches past the screen's edges.
        /// </summary>
        public override bool IsFullScreen(Vec2 pos)
        {
            var point = pos.ToPoint();
            var root = WindowUtilities.GetRootWindow(User32Ex.WindowFromPoint(point));
            if (root == IntPtr.Zero || WindowUtilities.IsDesktopWindow(root))
                return false;

            return User32.GetWindowRect(root, out var rect) && rect.EqualsRECT(ScreenUtil.NearestBounds(point).ToRECT());
        }
    }
}
