/*
 * Performs window actions (maximize, restore, toggle maximize, minimize, close, toggle
 * always-on-top) on the window whose handle comes from a gesture's target query, as a serializable
 * command. Execute snapshots the chosen action and the AllowChild flag, then runs DoOperation on a
 * thread-pool task and logs any exception instead of surfacing it. DoOperation starts at the
 * target handle and climbs its parent chain until it finds a window whose styles suit the action,
 * stopping at the root. A separate enumeration callback shrinks a shared rectangle by any
 * taskbar-class window lying flush along one of its edges.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DortaRa.WGCore;
using Recognition;
using App;
using Resources;
using PInvoke;
using System.Runtime.InteropServices;
using System.Reactive.Linq;

namespace DortaRa.WGApp.Command
{
    [DortaRa.StdEx.SerializationTypeId("WindowControl")]
    class WindowControlCommand : WGCore.ICommand
    {
        static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        static string[] TASKBAR_CLS = new[] { StringTable.Text124(), StringTable.Text424() };

        public enum WinCmd
        {
            WINDOW_MAXIMIZE,

            WINDOW_RESTORE,

            WINDOW_TOGGLE_MAXIMIZE,

            WINDOW_MINIMIZE,

            WINDOW_CLOSE,

            WINDOW_TOGGLE_TOPMOST,
        }
        /// <summary>
        /// Lists four of the six actions; WINDOW_MAXIMIZE and WINDOW_RESTORE are left out of this
        /// array.
        /// </summary>
        public static readonly WinCmd[] Cmds = new[] { WinCmd.WINDOW_TOGGLE_MAXIMIZE, WinCmd.WINDOW_MINIMIZE, WinCmd.WINDOW_CLOSE, WinCmd.WINDOW_TOGGLE_TOPMOST };


        readonly DortaRa.RxEx.RxProp<WinCmd> _cmd = new DortaRa.RxEx.RxProp<WinCmd>(WinCmd.WINDOW_TOGGLE_MAXIMIZE);
        public DortaRa.RxEx.RxProp<WinCmd> Command => _cmd;

        readonly DortaRa.RxEx.RxProp<bool> _allowChild = new DortaRa.RxEx.RxProp<bool>(false);
        public DortaRa.RxEx.RxProp<bool> AllowChild => _allowChild;
        /// <summary>
        /// By the ShouldSerialize naming convention, serializers that honor it write AllowChild
        /// only when it is true, so the default false is omitted.
        /// </summary>
        public bool ShouldSerializeAllowChild() => AllowChild.Value;

        /// <summary>
        /// Copies values rather than sharing the RxProp instances, so editing the clone never
        /// changes the original.
        /// </summary>
        public ICommand Clone() => new WindowControlCommand() { Command = { Value = Command.Value },AllowChild = {Value =AllowChild.Value} };
        public IObservable<string> Description(Func<string, string> tr)
        {
            // Maps each Command value to its enum name passed through the caller's translator, so
            // the description follows later changes to the command.
            return Command.Select(c => tr(DortaRa.StdEx.EnumInfo<WinCmd>.NameOf(c)));
        }

        public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode)
        {
            // Reads both settings before Task.Run, so a change made after Execute is called does
            // not affect this run.
            var cmd = Command.Value;
            var allowChild = AllowChild.Value;
            return new ValueTask(Task.Run(() =>
            {
                try
                {
                    // Failures are only logged; the returned ValueTask completes normally either
                    // way.
                    DoOperation(new IntPtr(query.WinId), cmd, allowChild);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }));
        }

        public static unsafe void DoOperation(IntPtr win, WinCmd cmd, bool allowChild)
        {
            // The root ancestor bounds the upward walks below and is the window that topmost and
            // foreground changes apply to.
            var root = User32.GetAncestor(win, User32.GetAncestorFlags.GA_ROOT);

            // With AllowChild false, WS_CHILD joins WS_DISABLED as a disqualifying style, so child
            // windows are skipped and the walk climbs toward a top-level window.
            var ignoresWindowStyle = allowChild ? 0 : User32.WindowStyles.WS_CHILD;
            switch (cmd)
            {
                case WinCmd.WINDOW_MAXIMIZE:
                case WinCmd.WINDOW_RESTORE:
                case WinCmd.WINDOW_TOGGLE_MAXIMIZE:
                    User32.SetForegroundWindow(root);
                    // A window qualifies if it has a caption, system menu or maximize box and is
                    // not disabled (or a child, when excluded); otherwise the loop moves to its
                    // parent.
                    while (true)
                    {
                        var style = (User32.WindowStyles)User32.GetWindowLong(win, User32.WindowLongIndexFlags.GWL_STYLE);
                        if (((User32.WindowStyles.WS_CAPTION | User32.WindowStyles.WS_SYSMENU | User32.WindowStyles.WS_MAXIMIZEBOX) & style) != 0
                            &&
                            ((User32.WindowStyles.WS_DISABLED | ignoresWindowStyle) & style) == 0
                            )
                        {
                            if (cmd == WinCmd.WINDOW_TOGGLE_MAXIMIZE)
                            {
                                var placement = new User32.WINDOWPLACEMENT();
                                // GetWindowPlacement requires length to be set to the structure
                                // size before the call.
                                placement.length = Marshal.SizeOf(typeof(User32.WINDOWPLACEMENT));
                                // If the placement cannot be read, the whole operation ends
                                // without changing the window.
                                if (!User32.GetWindowPlacement(win, &placement))
                                    return;

                                // A maximized window is restored and any other state, minimized
                                // included, is maximized.
                                if (placement.showCmd == User32.WindowShowStyle.SW_MAXIMIZE)
                                {
                                    User32Ex.ShowWindowAsync(win, User32.WindowShowStyle.SW_SHOWNORMAL);
                                }
                                else
                                {
                                    User32Ex.ShowWindowAsync(win, User32.WindowShowStyle.SW_MAXIMIZE);
                                }
                            }
                            else if (cmd == WinCmd.WINDOW_MAXIMIZE)
                                User32Ex.ShowWindowAsync(win, User32.WindowShowStyle.SW_MAXIMIZE);
                            else
                                User32Ex.ShowWindowAsync(win, User32.WindowShowStyle.SW_SHOWNORMAL);
                            break;
                        }
                        // Stops at the root or a null handle, so the walk ends even when no
                        // ancestor qualifies and the action is then not performed.
                        if (win == root || win == IntPtr.Zero)
                            break;
                        win = User32.GetAncestor(win, User32.GetAncestorFlags.GA_PARENT);
                    }
                    break;
                case WinCmd.WINDOW_MINIMIZE:
                    while (true)
                    {
                        var style = (User32.WindowStyles)User32.GetWindowLong(win, User32.WindowLongIndexFlags.GWL_STYLE);
                        // Same walk as above, but the minimize box replaces the maximize box as
                        // one of the qualifying styles.
                        if ((
                            (User32.WindowStyles.WS_CAPTION | User32.WindowStyles.WS_SYSMENU | User32.WindowStyles.WS_MINIMIZEBOX) & style) != 0
                            &&
                            ((User32.WindowStyles.WS_DISABLED | ignoresWindowStyle) & style) == 0
                            )
                        {
                            User32Ex.ShowWindowAsync(win, User32.WindowShowStyle.SW_MINIMIZE);
                            break;
                        }
                        if (win == root || win == IntPtr.Zero)
                            break;
                        win = User32.GetAncestor(win, User32.GetAncestorFlags.GA_PARENT);
                    }
                    break;
                case WinCmd.WINDOW_CLOSE:
                    while (true)
                    {
                        var style = (User32.WindowStyles)User32.GetWindowLong(win, User32.WindowLongIndexFlags.GWL_STYLE);
                        // Only a caption or system menu is needed for close.
                        if (((User32.WindowStyles.WS_CAPTION | User32.WindowStyles.WS_SYSMENU) & style) != 0
                            &&
                            ((User32.WindowStyles.WS_DISABLED | ignoresWindowStyle) & style) == 0
                            )
                        {
                            // Posting SC_CLOSE asks the window to close as its system menu would;
                            // the call returns without waiting, and the window may still refuse or
                            // prompt.
                            User32.PostMessage(win, User32.WindowMessage.WM_SYSCOMMAND, new IntPtr((int)User32.SysCommands.SC_CLOSE), IntPtr.Zero);
                            break;
                        }
                        if (win == root || win == IntPtr.Zero)
                            break;
                        win = User32.GetAncestor(win, User32.GetAncestorFlags.GA_PARENT);
                    }
                    break;
                case WinCmd.WINDOW_TOGGLE_TOPMOST:
                    {
                        // Acts on the root directly with no walk: a root that is topmost becomes
                        // non-topmost, otherwise it becomes topmost, and position and size are
                        // kept.
                        var ext = (User32.WindowStylesEx)User32.GetWindowLong(root, User32.WindowLongIndexFlags.GWL_EXSTYLE);
                        User32.SetWindowPos(root, (ext & User32.WindowStylesEx.WS_EX_TOPMOST) != 0 ? new IntPtr((int)User32.SpecialWindowHandles.HWND_NOTOPMOST) : new IntPtr((int)User32.SpecialWindowHandles.HWND_TOPMOST), 0, 0, 0, 0, User32.SetWindowPosFlags.SWP_NOMOVE | User32.SetWindowPosFlags.SWP_NOSIZE);
                        User32.SetForegroundWindow(root);
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Callback whose param must point to a RECT that it both reads and overwrites. Example:
        /// rect 0,0,1920,1080 and a taskbar window at 0,1040,1920,1080 share left, right and
        /// bottom, so bottom becomes 1080−40=1040; a taskbar at 0,0,60,1080 shares top, bottom and
        /// left, so left becomes 60.
        /// </summary>
        static unsafe User32.WNDENUMPROC excludeTaskbarRect = (win, param) =>
        {
            var taskbarRect = (PInvoke.RECT*)param.ToPointer();
            var r = *taskbarRect;
            RECT winRect;
            if (WindowUtilities.MatchWindowClass(win, TASKBAR_CLS) != null && User32.GetWindowRect(win, out winRect))
            {
                var sameLeft = winRect.left == r.left;
                var sameRight = winRect.right == r.right;
                var sameTop = winRect.top == r.top;
                var sameBottom = winRect.bottom == r.bottom;
                // A window spanning the full width is treated as a top or bottom bar; one spanning
                // the full height as a left or right bar.
                if (sameLeft && sameRight)
                {
                    if (sameTop)
                    {
                        r.top += (winRect.Height());
                    }
                    else if (sameBottom)
                    {
                        r.bottom -= (winRect.Height());
                    }
                }
                else if (sameTop && sameBottom)
                {
                    if (sameLeft)
                    {
                        r.left += (winRect.Width());
                    }
                    else if (sameRight)
                    {
                        r.right -= (winRect.Width());
                    }
                }
            }

            // Returning true continues the enumeration when nothing was trimmed; after a trim the
            // new rectangle is written back and false ends the enumeration.
            if (r.EqualsRECT(*taskbarRect))
            {
                return true;
            }
            else
            {
                *taskbarRect = r;
                return false;
            }
        };
    }
}
