/*
 * RunAppCommand launches a program, or brings its running windows forward, when a gesture fires.
 * Execute takes a snapshot of the reactive properties, reuses or builds the class and title
 * patterns, and passes everything to the static RunOrActivate on a thread-pool task. RunOrActivate
 * collects windows for processes matching the path, filters them and activates each one whose
 * class and title pass. If no process is found, or no window passes, it falls back to Run, which
 * starts the program in one of three ways. Constructor subscriptions tie the settings together:
 * changing Path resets the options that depend on it, and changing any match setting drops the
 * cached patterns.
 */
using DortaRa.WGCore;
using DortaRa.RxEx;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using DortaRa.StdEx;
using System.Diagnostics;
using System.IO;
using PInvoke;
using DortaRa.WGApp;
using DortaRa.I18N;
using NLog;
using DortaRa.WGApp.Views;
using DortaRa.WGApp.LuaApi;
using Recognition;
using App;
using Resources;

namespace DortaRa.WGApp.Command
{

    [SerializationTypeId("RunApp")]
    class RunAppCommand : ICommand
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all instances and created only on first use, which happens only when an exact
        /// match sends activation through the application activation manager.
        /// </summary>
        private static System.Lazy<ApplicationActivationManager.IApplicationActivationManager> aam = new(() => ApplicationActivationManager.New());

        /// <summary>
        /// Passed to MatchWindowClass while candidates are gathered; a root window is kept only
        /// when that call returns null for this list.
        /// </summary>
        private static string[] SYS_UNACTIVATABLE_WINS = new string[] { 
            "EdgeUiInputWndClass"
            , "EdgeUiInputTopWndClass"//https://github.com/microsoft/terminal/issues/18066
            , "Windows.UI.Core.CoreWindow"
            , "Microsoft.UI.Content.PopupWindowSiteBridge"//https://github.com/microsoft/terminal/issues/18066
            , "MultitaskingViewFrame"
            , "XamlExplorerHostIslandWindow" //the alt+tab view
        };

        /// <summary>
        /// A null value means the pattern has not been built yet or was dropped by a constructor
        /// subscription.
        /// </summary>
        private Regex? _regClass;
        private Regex? _regTitle;

        public RxProp<string> Path { get; } = new(StringTable.Text127());
        public RxProp<string> Cmd { get; } = new(StringTable.Text127());
        public RxProp<AppActivation> ActivationMethod { get; } = new(AppActivation.RunAgain);
        public RxProp<bool> MatchWinClass { get; } = new RxProp<bool>(false);
        public RxProp<bool> IsWinClassRegex { get; } = new RxProp<bool>(false);
        public RxProp<string> WinClass { get; } = new(StringTable.Text127());
        public RxProp<bool> MatchWinTitle { get; } = new RxProp<bool>(false);
        public RxProp<bool> IsWinTitleRegex { get; } = new RxProp<bool>(false);
        public RxProp<string> WinTitle { get; } = new(StringTable.Text127());
        public RxProp<string> SendKeys { get; } = new(StringTable.Text127());
        public RxProp<bool> AsAdmin { get; } = new(false);
        /// <summary>
        /// Following the ShouldSerialize naming pattern, AsAdmin is written out only when it is
        /// true.
        /// </summary>
        public bool ShouldSerializeAsAdmin() => AsAdmin.Value;



        public RunAppCommand()
        {
            // Each later change of Path clears the command, both match and regex flags and the
            // keys, so options that belonged to the previous program are not carried over.
            Path.Subscribe(path =>
            {
                MatchWinClass.Value = false;
                MatchWinTitle.Value = false;
                Cmd.Value = StringTable.Text127();
                IsWinClassRegex.Value = false;
                IsWinTitleRegex.Value = false;
                SendKeys.Value = StringTable.Text127();
            });

            // The defaults come after the Path assignment because that assignment fires the reset
            // above; set in the other order, MatchWinClass would be cleared again.
            Path.Value = StringTable.Text222();
            Cmd.Value = StringTable.Text127();
            MatchWinClass.Value = true;
            WinClass.Value = StringTable.Text533();
            ActivationMethod.Value = AppActivation.ActivateWindows;

            // Switching any match or regex flag, or editing WinClass or WinTitle, drops the cached
            // patterns, so the next Execute builds them again from the current text.
            Action<bool> dropPatterns = _ => { _regTitle = _regClass = null; };
            MatchWinClass.Subscribe(dropPatterns);
            IsWinClassRegex.Subscribe(dropPatterns);
            MatchWinTitle.Subscribe(dropPatterns);
            IsWinTitleRegex.Subscribe(dropPatterns);
            WinClass.Subscribe(s => dropPatterns(true));
            WinTitle.Subscribe(s => dropPatterns(true));
        }

        public ICommand Clone()
        {
            // Path is assigned first in the initializer, and its subscription resets the dependent
            // properties; the later assignments then restore the source values, so Path must stay
            // first.
            return new RunAppCommand
            {
                Path = { Value = Path.Value },
                Cmd = { Value = Cmd.Value },
                ActivationMethod = { Value = ActivationMethod.Value },
                MatchWinClass = { Value = MatchWinClass.Value },
                IsWinClassRegex = { Value = IsWinClassRegex.Value },
                WinClass = { Value = WinClass.Value },
                MatchWinTitle = { Value = MatchWinTitle.Value },
                IsWinTitleRegex = { Value = IsWinTitleRegex.Value },
                WinTitle = { Value = WinTitle.Value },
                SendKeys = { Value = SendKeys.Value },
                AsAdmin = { Value = AsAdmin.Value }
            };
        }


        public IObservable<string> Description(Func<string, string> tr)
        {
            // The label is the file name of the path, for example a path ending in an executable
            // name yields just that name, and it updates as Path changes.
            return Path.Select(p => System.IO.Path.GetFileName(p) ?? StringTable.Text127());
        }

        public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode)
        {
            // Every value except AsAdmin is read here on the calling thread, so the worker task
            // gets a fixed snapshot even if the settings change while it runs.
            string path = Path.Value;
            string cmd = Cmd.Value;
            var activate = ActivationMethod.Value;
            string sendKeys = SendKeys.Value;
            string? clazz = MatchWinClass.Value ? WinClass.Value : null;
            string? title = MatchWinTitle.Value ? WinTitle.Value : null;
            // The pattern is reused until a subscription drops it. When the regex flag is off or
            // the text is empty, the result is null, so nothing is cached and the literal
            // comparison is used. An invalid pattern makes the Regex constructor throw here,
            // before any task starts.
            System.Text.RegularExpressions.Regex? regClass = _regClass ??= (IsWinClassRegex.Value && !string.IsNullOrEmpty(clazz) ? new System.Text.RegularExpressions.Regex(clazz) : null);
            System.Text.RegularExpressions.Regex? regTitle = _regTitle ??= (IsWinTitleRegex.Value && !string.IsNullOrEmpty(title) ? new System.Text.RegularExpressions.Regex(title) : null);
            
            return new(Task.Run(() =>
            {
                Action<string>? _log = null;
                // Messages go to the script log only while that window is open; otherwise msgOut
                // is null and RunOrActivate reports nothing.
                if (ScriptLogWindow.IsOpen == true)
                {
                    _log = s => WG.Log(s);
                }

                RunAppCommand.RunOrActivate(path, cmd, activate, sendKeys, clazz, regClass, title, regTitle, _log, AsAdmin.Value);
            }));
        }

        /// <summary>
        /// A null clazz or title turns that check off. When a regex is given it replaces the exact
        /// comparison with clazz or title.
        /// </summary>
        public static void RunOrActivate(string path, string cmd, AppActivation activate, string sendKeys, string? clazz, Regex? regClass, string? title, Regex? regTitle, Action<string>? msgOut = null, bool asAdmin = false)
        {
            void Run(string path, string cmd, Action<string>? msgOut, bool asAdmin)
            {
                if (msgOut != null)
                    msgOut(StringTable.Text545() + path + StringTable.Text546() + cmd);
                // Any cmd with non-whitespace text sends the launch through a command process
                // running a fixed prefix plus cmd, and Path is then ignored.
                var hasParam = !string.IsNullOrEmpty(cmd.Trim());

                try
                {
                    if (hasParam)
                    {
                        WindowUtilities.StartCommandProcess(StringTable.Text547(), StringTable.Text548() + cmd, null, default, null, asAdmin ? StringTable.Text442() : StringTable.Text127());
                    }
                    else if (
                            System.IO.Path.IsPathRooted(path)
                        )
                    {
                        if (
                            cmd == path || cmd == $"\"{path}\"" || string.IsNullOrEmpty(cmd.Trim())
                        )
                        {
                            // A rooted path is opened through the shell, using the elevated verb
                            // when asAdmin is set.
                            Process.Start(new ProcessStartInfo(path)
                            { UseShellExecute = true, Verb = asAdmin ? StringTable.Text442() : StringTable.Text127() });
                        }
                        else
                            WindowUtilities.StartCommandProcess(path, StringTable.Text127(), null, default, null, asAdmin ? StringTable.Text442() : StringTable.Text127());
                    }
                    else
                    {
                        // A relative path is shell-executed with a fixed prefix in front of it.
                        Process.Start(new ProcessStartInfo(StringTable.Text549() + path)
                        { UseShellExecute = true, Verb = asAdmin ? StringTable.Text442() : StringTable.Text127() });
                    }
                }
                catch (Exception e)
                {
                    // Launch failures are only reported to msgOut and are never rethrown, so the
                    // task does not fault.
                    if (msgOut != null)
                        msgOut(StringTable.Text550() + e);

                }
            }

            // Labels log lines with whether the regex or the literal comparison was used.
            string type(Regex? r) => r is null ? StringTable.Text544() : StringTable.Text543();

            // RunAgain always starts a new instance and never looks for existing windows.
            if (activate == AppActivation.RunAgain)
            {
                Run(path, cmd, msgOut, asAdmin);
            }
            else
            {
                using var wins = ListPool<nint>.Shared.Rent(8);
                using var tops = ListPool<nint>.Shared.Rent(4);
                // Lists rented from the shared pool go back to it at scope end. If the first
                // lookup leaves tops empty, a search by process path gets a second chance before a
                // launch.
                WindowUtilities.CollectWindowsForProcess(path, wins.List, tops.List);
                if (tops.Count == 0)
                {
                    WindowUtilities.FindProcessesByPath(path, tops.List);
                }

                if (tops.Count == 0)
                {
                    Run(path, cmd, msgOut, asAdmin);
                    return;
                }

                // In this mode a running process only receives the key sequence, sent to the
                // current input target; no window is activated, and an empty sequence does
                // nothing.
                if (activate == AppActivation.SendKeys)
                {
                    if (!string.IsNullOrEmpty(sendKeys))
                    {
                        msgOut?.Invoke(StringTable.Text534() + sendKeys);
                        InputSender.SendKeys(sendKeys, HostContext.GetCurrent().InputTag, false, 5);
                    }
                    return;
                }

                using var matched = ListPool<nint>.Shared.Rent(wins.Count);
                bool exact_match = false;
                bool isRelative = !System.IO.Path.IsPathRooted(path);
                // For a relative path, any window that MatchesExplorerClass accepts is kept as-is
                // and sets exact_match. Every other window is replaced by its root ancestor, which
                // is added once and only if it is user-visible and not in SYS_UNACTIVATABLE_WINS.
                foreach (var win in wins)
                {
                    using var winClass = WindowUtilities.RentWindowClassName(win);
                    if (winClass == null) continue;

                    bool exact = isRelative && WindowUtilities.MatchesExplorerClass(winClass);
                    exact_match |= exact;
                    if (exact)
                    {
                        matched.Add(win);
                        continue;
                    }

                    var parent = User32.GetAncestor(win, User32.GetAncestorFlags.GA_ROOT);
                    //no dups
                    if (!matched.Contains(parent) //not repeated
                        && WindowUtilities.IsUserVisibleWindow(parent)
                        && WindowUtilities.MatchWindowClass(parent, SYS_UNACTIVATABLE_WINS) == null
                        ) matched.Add(parent);
                }
                if (matched.Count > 0)
                {
                    bool found = false;
                    matched.Reverse();//recent top to the front
                    // Every window that passes is activated, not just the first, so the last
                    // passing window in this order is the one brought forward last.
                    foreach (var win in matched)
                    {
                        bool found_this = true;
                        // When a class or title cannot be read, continue skips the whole window,
                        // so it counts as neither found nor activated.
                        if (clazz != null)
                        {
                            using var winClass = WindowUtilities.RentWindowClassName(win);
                            if (winClass == null) continue;
                            // The literal check is exact and case-sensitive. With clazz "Notepad",
                            // a window class "Notepad" passes and "notepad" fails.
                            var class_ok = regClass?.IsMatch(new string(winClass)) ?? winClass.AsSpan().SequenceEqual(clazz);
                            found_this &= class_ok;
                            msgOut?.Invoke($"{StringTable.Text535()}{type(regClass)}{StringTable.Text168()}{clazz}{StringTable.Text536()}{new string(winClass)}{StringTable.Text536()}{class_ok}");
                        }
                        if (title != null)
                        {
                            using var winTitle = WindowUtilities.RentWindowTitle(win);
                            if (winTitle == null) continue;
                            var title_ok = regTitle?.IsMatch(new string(winTitle)) ?? winTitle.AsSpan().SequenceEqual(title);
                            found_this &= title_ok;
                            msgOut?.Invoke($"{StringTable.Text537()}{type(regTitle)}{StringTable.Text135()}{title}{StringTable.Text168()}{new string(winTitle)}{StringTable.Text536()}{title_ok}");
                        }
                        found |= found_this;

                        if (found_this)
                        {
                            // exact_match is set by any window in the earlier loop. When it is
                            // set, the path itself is handed to the activation manager as the
                            // application to activate, instead of moving this window to the
                            // foreground.
                            if (exact_match)
                            {
                                msgOut?.Invoke(StringTable.Text538() + path);
                                aam.Value.ActivateApplication(path, null, ApplicationActivationManager.ActivateOptions.None, out var _);
                            }
                            else
                            {
                                msgOut?.Invoke(StringTable.Text539() + WindowUtilities.GetWindowTitle(win) + StringTable.Text540() + WindowUtilities.GetWindowClassName(win) + StringTable.Text136() + win.ToString(StringTable.Text131()));
                                User32.SetForegroundWindow(win);
                                // When this style bit is set, the window is shown without being
                                // activated; otherwise it is shown normally.
                                if ((User32.GetWindowLong(win, User32.WindowLongIndexFlags.GWL_STYLE) & 0x20000000) != 0)
                                    User32.ShowWindow(win, User32.WindowShowStyle.SW_SHOWNOACTIVATE);
                                else
                                    User32.ShowWindow(win, User32.WindowShowStyle.SW_SHOW);
                                // The loop runs five times and sleeps 10 ms only on a pass where
                                // the window is not yet in front. That adds at most 50 ms of
                                // waiting per window.
                                int retry = 5;
                                while (retry-- > 0)
                                {
                                    if (User32.GetForegroundWindow() != win)
                                    {
                                        User32.SetForegroundWindow(win);
                                        System.Threading.Thread.Sleep(10);
                                    }
                                }
                            }
                        }//end of if(found_this)
                    }//foreach(win)
                    // Only when no window passed both checks does control reach the launch below.
                    if (found) return;
                }
                Run(path, cmd, msgOut, asAdmin);
            }
        }

        /// <summary>
        /// Built once on first use: each AppActivation value is paired with its text from LangDict,
        /// looked up by the value's name.
        /// </summary>
        public static readonly Lazy<VarTuple[]> Activations = new(() => EnumInfo<AppActivation>.Values.Select(v => new VarTuple(v, LangDict.Shared.Get(v.ToString()))).ToArray());

        public record VarTuple(AppActivation Var, string Desc);
    }
}
