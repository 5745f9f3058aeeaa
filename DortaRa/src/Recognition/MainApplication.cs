/*
 * Runs a tray-resident WPF gesture application from start to crash or exit. Main builds the
 * instance, whose constructor sets up NLog file targets and the crash hooks, then loads the XAML
 * and calls Run; OnStartup hands off to InitializeInstance. InitializeInstance claims a named
 * mutex so only one instance runs per user, forwards arguments from later launches over a per-user
 * named pipe, and picks the language. It then migrates and loads settings, builds the recognizer,
 * host and overlay, and wires the tray menu and setting subscriptions. The field _mutex is both
 * the single-instance lock and the condition that keeps the pipe listener thread looping. Every
 * unhandled exception funnels into one crash path that shows an error window and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using App;
using Automation;
using H.NotifyIcon;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using PInvoke;
using DortaRa.CGMath;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGApp.Command;
using DortaRa.WGApp.Views;
using DortaRa.WGCore;
using LogManager = NLog.LogManager;
using StringTable = Resources.StringTable;

namespace Recognition;

class MainApplication : System.Windows.Application
{
    public static string VersionCheckUri = StringTable.Text243();

    /// <summary>
    /// The user name is appended, so sessions of different Windows users on one machine get
    /// separate pipes; both the client writer and the server listener below use this name.
    /// </summary>
    private static readonly string AdminPipeName = string.Concat(StringTable.Text244(), Environment.UserName);
    
    /// <summary>
    /// The data folder sits under the roaming AppData folder, and the normal log lives inside it.
    /// </summary>
    private static string sDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.Text245());
    private static string sLogPath = Path.Combine(sDataDir, StringTable.Text246());
    
    /// <summary>
    /// The debug log and the crash copy are written to the desktop, where the user can find them
    /// and send them on.
    /// </summary>
    private static string sDebugLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), StringTable.Text247());
    private static string sCrashLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), StringTable.Text248());
    
    
    /// <summary>
    /// This is set only in the constructor, when the command line contains Text192. Startup, the
    /// overlay, the tray view model and the crash window all read it.
    /// </summary>
    private static bool _isDebugLogging;
    public static bool GetDebugLogging() => _isDebugLogging;
    static void SetDebugLogging(bool v) => _isDebugLogging = v;
    

    private static Logger log = LogManager.GetCurrentClassLogger();
        
    
    /// <summary>
    /// Besides holding the single-instance lock, a non-null value keeps ListenAdminPipe looping;
    /// the exit and crash paths dispose it and set it to null.
    /// </summary>
    private Mutex _mutex;
    private AppHost _host;
    private OverlayWindow _overlay;
    
    private TaskbarIcon _trayIcon;
    private HotkeyFormatter _hotkeys;

    /// <summary>
    /// Holds 0 until the first unhandled exception swaps it to 1 through Interlocked.Exchange, so
    /// only that first exception runs the crash handling.
    /// </summary>
    private int _handling;
    
    /// <summary>
    /// Null whenever no preferences window is open; onPrefWindowClosed resets it, so ShowPrefWindow
    /// creates at most one window at a time.
    /// </summary>
    private PrefWindow _prefWin;

    private InputHook _inputHook;

    /// <summary>
    /// The listener thread is a background thread, so it never keeps the process alive on its own.
    /// </summary>
    private Thread _adminPipe;

    /// <summary>
    /// Guards InitializeComponent so the XAML is loaded only once.
    /// </summary>
    private bool _contentLoaded;

    
    /// <summary>
    /// Runs before InitializeComponent and Run, so logging and all three exception hooks are in
    /// place before any startup work can fail.
    /// </summary>
    public MainApplication()
    {
        //process priority
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
        // The constructor runs on the thread Main entered, which is the STA thread that becomes
        // the dispatcher thread. This raises that thread's priority.
        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        
        AppContext.SetSwitch(StringTable.Text191(), true);
        // The three hooks cover exceptions on any thread, exceptions on the UI dispatcher, and
        // faulted tasks whose exceptions nobody observed. All of them reach
        // doHandleUnhandledException.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        
        // Unlike StartupEventArgs.Args, this array also contains the executable path as its first
        // element, but the flag is searched for anywhere in it.
        var args = Environment.GetCommandLineArgs();
       
        //logging
        var config = new LoggingConfiguration();
        if (args.IndexOf(StringTable.Text192()) >= 0)
        {
            SetDebugLogging(true);
            // With debug on, every level from Trace to Fatal also goes to the desktop file. The
            // file is replaced on each start and uses the same layout and logger pattern as the
            // main rule.
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, new FileTarget(StringTable.Text193()){FileName = sDebugLogPath, DeleteOldFileOnStartup = true, Layout = StringTable.Text194()}, StringTable.Text7());
        }

        
        // The normal log is always active at Info and above, and is cleared on each start. With
        // debug on, Info-level messages reach both files.
        config.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget(StringTable.Text195()){FileName = sLogPath, DeleteOldFileOnStartup = true, Layout = StringTable.Text194()}, StringTable.Text7());
        LogManager.Configuration = config;
    }

    /// <summary>
    /// Any exception thrown while initializing goes to the crash path, which shows the error window
    /// and exits the process with code -1.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            InitializeInstance(e);
        }
        catch (Exception er)
        {
            doHandleUnhandledException(StringTable.Text196(), er);
        }
    }

    /// <summary>
    /// Order matters here. The mutex check comes before anything else is started. The language is
    /// set before any localized text is read. AppTarget.factory and the migration come before
    /// gestures are read. InitWg comes before the tray and the bindings that use _host.
    /// </summary>
    void InitializeInstance(StartupEventArgs e)
    {
        bool createdNew;
        // The second argument, true, requests ownership at creation. createdNew is false when another
        // process already holds the name, and then this launch forwards its first argument, or
        // Text200 when it has none, to that instance's pipe and exits. Launching again with no
        // arguments therefore opens the running instance's preferences.
        _mutex = new Mutex(true, StringTable.Text199(), out createdNew);
        if (!createdNew)
        {
            var msg = e.Args.FirstOrDefault() ?? StringTable.Text200();
            WriteAdminPipeMessage(msg);
            Environment.Exit(0);
            return;
        }
        
        
        //handle non-normal start
        if (e.Args.IndexOf(StringTable.Text201()) >= 0)
        {
            // This only runs in the instance that actually owns the mutex. When a second launch
            // carries the same argument, the pipe forwards it instead, and the listener exits the
            // running primary with code 2.
            Environment.Exit(0);
            return;
        }
        
        
        //start up admin pipe
        StartAdminPipe();
        
        // The admin pipe listener started just above loops only while _mutex is non-null, which
        // already holds at this point because the mutex was created first.
        var isElevated = WindowUtilities.IsElevated();
        // The version components are joined with the Text9 separator. CheckForUpdate splits the
        // server's version string on the same separator.
        log.Info(StringTable.Text202(), ((SmallStack<int>)AppEnvironment.GetAppVersion()).JoinToString(StringTable.Text9()), RuntimeInformation.ProcessArchitecture, AppEnvironment.GetProcessIdentity());
        log.Info(StringTable.Text203(), Environment.Version);
        log.Info(StringTable.Text204(), isElevated);
        log.Info(StringTable.Text205(), RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture);
        log.Info(StringTable.Text206(), e.Args);
        if (GetDebugLogging())
        {
            log.Info(StringTable.Text207());
        }
        
        
        SettingsStorage.RecordVersion(sDataDir, (SmallStack<int>)AppEnvironment.GetAppVersion());
        
        // These are the language names found in the Text208 resource folder, the same folder that
        // GetResource resolves files from.
        var supportsLang = AppEnvironment.GetResourceNames(StringTable.Text208());

        //init language
        var lang = SettingsStorage.ReadLanguage();
        
        // The stored value Text209 is mapped to Text210 to match the resource names, and anything
        // not found falls back to Text211. For example, a stored Text209 becomes Text210; if that
        // folder exists, the setting holds Text210 and SetCulture receives Text209 again. A stored
        // Text211, or an unknown name, leaves the culture untouched.
        if (lang == StringTable.Text209())
        {
            lang = StringTable.Text210();
        }
        lang = Array.IndexOf(supportsLang, lang) >= 0 ? lang : StringTable.Text211();
        AppSettings.Instance().Language.Value = lang;
        if (lang != StringTable.Text211())
        {
            if (lang == StringTable.Text210())
            {
                lang = StringTable.Text209();
            }

            var cultureInfo = AppEnvironment.SetCulture(lang);
            // WPF allows this metadata override only once per type in a process, and it runs once
            // per launch. It makes every element format text with the chosen culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(cultureInfo.IetfLanguageTag)));
        }
        
        
        // This must come before the first LangDict.Shared.Get, which is the debug message box just
        // below.
        LoadLangResource();
        
        if (GetDebugLogging())
        {
            User32.MessageBox(IntPtr.Zero, LangDict.Shared.Get(StringTable.Text212()), AppEnvironment.GetAppName(), User32.MessageBoxOptions.MB_ICONINFORMATION | User32.MessageBoxOptions.MB_TOPMOST);
        }
        

        SettingsStorage.LoadSelection(null, null);
        log.Info(StringTable.Text213(), SelectionTracker.Instance().User.Value, SelectionTracker.Instance().IsValid.Value);
        
        // The factory is set before gestures are read, because the fallback DefaultGestures
        // creates an AppTarget.
        AppTarget.factory = PathTarget.FromPath;
        // The migration creates the config file from the bundled default when it is missing, so
        // the File.Exists check in LoadAppSettings then finds it.
        MigrateSettings();
        LoadAppSettings();
        
        if (SettingsStorage.IsFirstRun)
        {
            // The dialog is modal and appears before the host or tray exist, so startup waits
            // until the user closes it.
            ShowMessageBox360SafeMode();
        }

        // InitWg must run first because the tray's view model and its menu commands use _host.
        // BindSettings goes through AppHost.Instance and OverlayWindow.Instance rather than these
        // fields.
        InitWg();
        InitTrayIcon();
        BindSettings();

        
        // The hotkey subscription has no Skip, so if the property delivers its current value on
        // subscribing, the hotkey is registered right here. Skip(1) on Language drops the first
        // delivered value, so only a later change brings up the restart prompt.
        AppSettings.Instance().PauseResumeHotkey.Subscribe(pauseResumeHotkeyChanged);
        AppSettings.Instance().Language.Skip(1).Subscribe(langChanged);
        
        if (SettingsStorage.IsFirstRun)
        {
            ShowPrefWindow(null);
        }
        
        // CheckForUpdate is not awaited. It is called on the UI thread and its awaits capture that
        // thread's context, so its continuations, including the creation of NewVersionWindow,
        // return to the UI thread. Its errors are caught inside it.
        WarmUpPools();
        _host.IsEnabled.Subscribe(onGestureEnabled);
        CheckForUpdate();
    }

    /// <summary>
    /// Looks for running processes with either of two names and, if any exist, shows a modal
    /// warning centred horizontally on the screen nearest the cursor.
    /// </summary>
    static void ShowMessageBox360SafeMode()
    {
        var procs360 = Process.GetProcessesByName(StringTable.Text214());
        var procsSafe = Process.GetProcessesByName(StringTable.Text215());
        if (procs360.Length + procsSafe.Length > 0)
        {
            var w = new Warn360Window{Left = 0, Top = 10}; //not actually 0, positioned by Loaded
            w.Loaded += delegate //reposition 
            {
                // With the window at Left 0, the window-relative point gives the screen middle in
                // the window's units. For example, a screen with Left 1920 and Width 1920 has its
                // middle at 2880 pixels; at 150% scaling that is 1920 units, so a 400-wide window
                // gets Left 1720.
                var cursorScreen = ScreenUtil.NearestBounds(User32.GetCursorPos());
                var middle = cursorScreen.Left + cursorScreen.Width / 2;
                var point = w.PointFromScreen(new System.Windows.Point(middle, 0));
                w.Left = point.X - w.Width / 2;
            };
            w.ShowDialog();
        }
    }

    /// <summary>
    /// Every exception is logged, but only the first caller goes on; the second of two threads
    /// failing at once finds _handling already 1 and returns after logging. In debug mode the log
    /// is already on the desktop, so only the normal log is copied.
    /// </summary>
    void doHandleUnhandledException(string msg, Exception e)
    {
        log.Fatal(msg, e);
        if (Interlocked.Exchange(ref _handling, 1) != 0)
        {
            return;
        }
        
        //preserve the log for the user
        try
        {
            if (!GetDebugLogging() && File.Exists(sLogPath))
            {
                if (File.Exists(sCrashLogPath))
                {
                    // File.Copy without the overwrite flag throws when the target exists, so an
                    // older crash copy is deleted first.
                    File.Delete(sCrashLogPath);
                }
                File.Copy(sLogPath, sCrashLogPath);
            }
        }
        catch (Exception er)
        {
            log.Fatal(er);
        }
        
        
        // Handler calls from worker threads are marshalled to the UI thread here. Invoke blocks
        // the caller while handleException runs, and handleException ends the process.
        Dispatcher.Invoke(handleException);
    }

    void InitTrayIcon()
    {
        if (_trayIcon == null)
        {
            // The icon is defined as an application resource under the Text216 key and is not part
            // of any window, so ForceCreate is what brings it into being.
            _trayIcon = (TaskbarIcon)FindResource(StringTable.Text216());
            _trayIcon.ForceCreate(false);
        }
        
        _trayIcon.TrayLeftMouseUp += delegate { ShowPrefWindow(null); } ;
        var menu = _trayIcon.ContextMenu;
        // A single view model serves both the icon and its menu. pauseResumeHotkeyChanged later
        // casts _trayIcon.DataContext to StatusIconViewModel and relies on this assignment.
        menu.DataContext = _trayIcon.DataContext = new StatusIconViewModel(_host, GetDebugLogging());
        menu.CommandBindings.Add(new CommandBinding(UiCommands.ShowSettings, delegate { ShowPrefWindow(null); }));
        menu.CommandBindings.Add(new CommandBinding(UiCommands.ToggleWGestures, delegate{ _host.IsEnabled.Invert();}));
        menu.CommandBindings.Add(new CommandBinding(UiCommands.Feedback, (_,_) => Process.Start(new ProcessStartInfo(ProjectLinks.FeedbackUrl){UseShellExecute = true}) ));
        menu.CommandBindings.Add(new CommandBinding(UiCommands.Quit, delegate { Shutdown();   }));
        
        // Writing Text127 to this process's own pipe ends its listener. Disposing the icon and the
        // mutex lets the relaunched process obtain createdNew true. The restart passes no
        // arguments, so the new process starts without debug logging.
        menu.CommandBindings.Add(new CommandBinding(UiCommands.QuitDebugAndRestart, delegate
        {
            try
            {
                WriteAdminPipeMessage(StringTable.Text127());
                _trayIcon?.Dispose();
                _mutex?.Dispose();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            Process.Start(new ProcessStartInfo(AppEnvironment.GetProcessIdentity()){UseShellExecute = true});
            Environment.Exit(1);
        } ));
        // Identical to the previous command except that the new process receives Text192, which
        // turns on debug logging in its constructor.
        menu.CommandBindings.Add(new CommandBinding(UiCommands.DebugWG, delegate
        {
            try
            {
                WriteAdminPipeMessage(StringTable.Text127());
                _trayIcon?.Dispose();
                _mutex?.Dispose();
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            Process.Start(new ProcessStartInfo(AppEnvironment.GetProcessIdentity(), StringTable.Text192()){UseShellExecute = true});
            Environment.Exit(1);
        } ));
        
        _hotkeys = new HotkeyFormatter();
        
        // The captured counter is shared by every intentUpdate event and counts only the events
        // where the selection is invalid and Item3 is true. Because of the post-increment, the
        // 100th, 200th, and so on of those events each post a prompt.
        var mutedCounter = 1;
        AppHost.Instance.intentUpdate += args =>
        {
            if (!SelectionTracker.Instance().IsValid.Value && args.Item3)
            {
                if (mutedCounter++ % 100 == 0)
                {
                    // The prompt is posted to the current synchronization context, so the event
                    // handler returns at once and the message box runs later.
                    SynchronizationContext.Current.Post(_ =>
                    {
                        if (User32.MessageBox(IntPtr.Zero, LangDict.Shared.Get(StringTable.Text475()), StringTable.Text476(), User32.MessageBoxOptions.MB_YESNO | User32.MessageBoxOptions.MB_TOPMOST) == User32.MessageBoxResult.IDYES)
                        {
                            ShowPrefWindow(StringTable.Text477());
                        }
                    }, null);
                }
            }
        };
    }

    /// <summary>
    /// Reuses the open window: it is restored if minimized, activated, and switched to the given
    /// page. Passing null therefore also sets ActivePage to null on an existing window.
    /// </summary>
    public void ShowPrefWindow(string page = null)
    {
        log.Info(StringTable.Text217());
        if (_prefWin != null){
            _prefWin.WindowState = WindowState.Normal;
            
            _prefWin.Activate();
            _prefWin.ActivePage = page;
            return;
        }
        
        _prefWin = new PrefWindow();
        _prefWin.Closed += onPrefWindowClosed;
        _prefWin.ActivePage = page;
        _prefWin.Show();
        _prefWin.Activate();
    }

    /// <summary>
    /// Shutdown passes through here, but Environment.Exit does not. Setting _mutex to null ends the
    /// pipe listener's loop once its current connection completes.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        log.Info(StringTable.Text218());
        
        base.OnExit(e);
        
        _inputHook?.Dispose();
        _mutex?.Dispose();
        
        _mutex = null;
    }

    /// <summary>
    /// Gestures are read with a fallback to the defaults. The input hook and the recognizer feed
    /// the view model that AppHost drives. Seven command types are registered, and the overlay is
    /// built on the host.
    /// </summary>
    void InitWg()
    {
        var gestures = ReadSettingsOrDefault(SettingsStorage.GesturesPath);
        _inputHook = HostContext.GetCurrent();
        _inputHook.EnableStateChanged += onInputHookFailed;

        var recognizer = new GestureRecognizer(new ClickGesture(_inputHook), new WheelGesture(_inputHook), new ScreenEdgeWatcher(_inputHook));
        // These five trigger key ids are the same ids that addUiTriggers uses for its modifier
        // triggers.
        recognizer.Buttons().GetTriggerKeys().AddRange(new[] { TypedId.CreateFirst(0L), TypedId.CreateFirst(1L), TypedId.CreateFirst(2L), TypedId.CreateFirst(3L), TypedId.CreateFirst(4L) });

        var viewModel = new ItemViewModel
        {
            CurrentItem = new RxProp<GestureSet>(gestures),
            Recognizer = recognizer,
            Locator = new ActionRunner(),
            HitTester = new TargetResolver()
        };
        CommandRegistry.Instance().CommandTypes().AddRange(new[] { typeof(SendKeysCommand), typeof(RunAppCommand), typeof(WebSearchCommand), typeof(WindowControlCommand), typeof(MenuCommand), typeof(CmdCommand), typeof(ScriptCommand) });

        _host = new AppHost(viewModel);
        // This is only an initial value; the TargetMode subscription in BindSettings overwrites
        // it.
        _host.FallbackMode = TargetMode.UnderCursor;

        var overlay = new OverlayWindow(_host);
        overlay.Debug = GetDebugLogging();
        _overlay = overlay;

        // Every new gesture set is passed through EnsureSpecialTargets, so each set has a desktop
        // target and a taskbar target.
        viewModel.CurrentItem.Subscribe(onGesturesChanged);
    }

    /// <summary>
    /// Disabling the host here also turns the hook off through onGestureEnabled. Answering yes
    /// re-enables both, and any other answer leaves gestures off.
    /// </summary>
    void onInputHookFailed(object sender, EventArgs e)
    {
        _host.IsEnabled.Value = false;
        if (User32.MessageBox(IntPtr.Zero, LangDict.Shared.Get(StringTable.Text219()), StringTable.Text220(), User32.MessageBoxOptions.MB_YESNO | User32.MessageBoxOptions.MB_ICONWARNING | User32.MessageBoxOptions.MB_TOPMOST) == User32.MessageBoxResult.IDYES)
        {
            log.Info(StringTable.Text221());
            _host.IsEnabled.Value = true;
        }
    }

    /// <summary>
    /// Builds a fresh set with the default UI triggers, one app entry for Text222, and the desktop
    /// and taskbar special targets.
    /// </summary>
    GestureSet DefaultGestures()
    {
        var c = GestureSet.Create();
        addUiTriggers(c);
        var app = AppTarget.Create(StringTable.Text222(), null);
        c.Apps.Add(app);
        EnsureSpecialTargets(c);
        return c;
    }

    /// <summary>
    /// When several specials share a type, the last one of each type is the one renamed. Missing
    /// ones are created. The names are reset from the current language on every call, so they
    /// follow a language change.
    /// </summary>
    void EnsureSpecialTargets(GestureSet settings)
    {
        WinDesktopTarget desktopTarget = null;
        WinTaskbarTarget taskbarTarget = null;
        foreach (SpecialTarget special in settings.Specials)
        {
            if (special is WinDesktopTarget desktop)
            {
                desktopTarget = desktop;
            }
            else if (special is WinTaskbarTarget target)
            {
                taskbarTarget = target;
            }
        }

        if (desktopTarget == null)
        {
            desktopTarget = WinDesktopTarget.Create();
            settings.Specials.Add(desktopTarget);
        }

        if (taskbarTarget == null)
        {
            taskbarTarget = WinTaskbarTarget.Create();
            settings.Specials.Add(taskbarTarget);
        }
        
        desktopTarget.Name.Value = LangDict.Shared.Get(StringTable.Text223());
        taskbarTarget.Name.Value = LangDict.Shared.Get(StringTable.Text224());
    }
    
    /// <summary>
    /// The registration key contains the first component of the app version, so each major version
    /// has its own auto-start entry. Only access-denied errors are caught, as a warning; any other
    /// exception reaches the subscription that called this.
    /// </summary>
    void setAutoStart(bool newValue)
    {
        var keyName = AppEnvironment.GetAppName() + StringTable.Text187() + AppEnvironment.GetAppVersion().Item1.ToString();
        try
        {
            if (newValue)
            {
                AutoStarter.Register(keyName, AppEnvironment.GetProcessIdentity());
            }
            else
            {
                AutoStarter.Unregister(keyName); 
            }
        }
        catch (UnauthorizedAccessException e)
        {
            log.Warn(StringTable.Text225(), e);
        }
    }
    
    void showTrayIcon(bool show)
    {
        _trayIcon.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resolves a bundled file inside the Text208 resource folder, the same folder that
    /// InitializeInstance lists for supported languages.
    /// </summary>
    string GetResource(string name, string extension)
    {
        return AppEnvironment.GetResourcePath(name, extension, StringTable.Text208());
    }

    void StartAdminPipe()
    {
        _adminPipe = new Thread(ListenAdminPipe){IsBackground = true};
        _adminPipe.Start();
    }

    /// <summary>
    /// Connect waits up to 5000 ms. A timeout or any other failure is logged and swallowed, so
    /// callers go on to exit or restart whether or not the message arrived.
    /// </summary>
    void WriteAdminPipeMessage(string msg)
    {
        try
        {
            log.Info(StringTable.Text226(), msg);
            using (var clientStream = new NamedPipeClientStream(AdminPipeName))
            {
                clientStream.Connect(5000);
                using (var writer = new StreamWriter(clientStream) { AutoFlush = true })
                {
                    // The message is written as one line, which the listener reads with ReadLine.
                    writer.WriteLine(msg);
                }
            }
        }
        catch (Exception e)
        {
            log.Error(StringTable.Text226(), e);
        }
    }

    /// <summary>
    /// After a 1.5 s delay, fetches a JSON version record for the current language code and
    /// compares it with the running version. A window opens only for a newer version that the user
    /// has not chosen to skip and when no update window is already showing.
    /// </summary>
    static async Task CheckForUpdate()
    {
        try
        {
            await Task.Delay(1500);
            
            var ver = (SmallStack<int>)AppEnvironment.GetAppVersion();
            
            // Lets the server reply with compressed content, which the handler decompresses before
            // the JSON is read.
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.All
            };
            using (var http = new HttpClient(handler))
            {
                var url = ProjectLinks.VersionUrl(LangDict.Shared.Code.Value);
                log.Info(StringTable.Text478(), url);
                await using (var s = await http.GetStreamAsync(url))
                {
                    using (var reader = new StreamReader(s))
                    using (var json = new JsonTextReader(reader))
                    {
                        var data = JsonSerializer.Create(new JsonSerializerSettings
                        {
                            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver(),
                        }).Deserialize<VersionModel>(json);
                        
                        log.Info(StringTable.Text479(), ver.JoinToString(StringTable.Text9()), data?.Version);

                        // For example, running 2.1.0 and receiving "2.2.0" gives Gt true. A null
                        // record or a non-numeric component throws instead, and the catch below
                        // logs it without showing a window.
                        var latestVer = new SmallStack<int>(data.Version.Split(StringTable.Text9(), StringSplitOptions.None).Select(int.Parse));
                        if (latestVer.Gt(ver))
                        {
                            // A version the user chose to skip is only logged, and later versions
                            // still prompt.
                            if (data.Version == AppSettings.Instance().SkipVersion.Value)
                            {
                                log.Info(StringTable.Text480(), data.Version);
                            }
                            else
                            {
                                log.Info(StringTable.Text481());
                                if (!NewVersionWindow.Showing)
                                {
                                    new NewVersionWindow() { DataContext = new NewVersionViewModel(ver.ToString(), latestVer.ToString(), data.WhatsNew) }.Show();
                                }
                            }
                        }
                        else
                        {
                            log.Info(StringTable.Text482());
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            log.Error(StringTable.Text483(), e);
        }
        
        // Runs whether or not the check succeeded, and collects garbage 100 ms later on a pool
        // thread.
        Task.Run(() =>
        {
            Thread.Sleep(100);
            GC.Collect();
        });
    }

    /// <summary>
    /// Loads the string table of the current language into LangDict.Shared. The language name is
    /// the name of the folder that holds the file: for a path ending in folder F and then the file,
    /// langName is F. Text210 is mapped back to Text209, as in InitializeInstance.
    /// </summary>
    private void LoadLangResource()
    {
        var path = GetResource(StringTable.Text227(), StringTable.Text228());
        var langName = Path.GetFileNameWithoutExtension(DirectoryPathEx.DeleteLastPathComponent(path));
        if (langName == StringTable.Text210())
        {
            langName = StringTable.Text209();
        }
        log.Info(StringTable.Text229(), langName);
        using (var reader = File.OpenText(path))
        {
            var data = (Dictionary<string, string>)new JsonSerializer().Deserialize(reader, typeof(Dictionary<string, string>));
            LangDict.Shared.Reset(langName, data);
        }
    }

    /// <summary>
    /// Handles the first run after an upgrade: it copies the previous version's data folder and,
    /// for data from 2.1.0 or earlier, converts the stroke format of the gestures. On every start
    /// it then makes sure the data folder, the version file, the config file and the gestures file
    /// exist.
    /// </summary>
    void MigrateSettings()
    {
        if (SettingsStorage.IsFirstRun && File.Exists(SettingsStorage.VersionFilePath))
        {
            var lastVersion = SettingsStorage.ReadVersion(SettingsStorage.VersionFilePath);
            if (lastVersion.Lt(SettingsStorage.CurrentVersion))
            {
                var oldDataDir = Path.Combine(SettingsStorage.DataRootDir, lastVersion.ToString());
                if (Directory.Exists(oldDataDir))
                {
                    log.Info(StringTable.Text230(), lastVersion);
                    DirectoryPathEx.DirectoryCopy(oldDataDir, SettingsStorage.DataDir, true);
                    if (File.Exists(SettingsStorage.GesturesPath) && lastVersion.LtE((SmallStack<int>)(2, 1, 0)))
                    {
                        log.Info(StringTable.Text231());
                        var settings = ReadSettingsOrDefault(SettingsStorage.GesturesPath);
                        foreach (GestureGroup app in settings.AllTargets())
                        {
                            foreach (GestureIntent gesture in app.Intents)
                            {
                                PointsSegment last = null;
                                // Walking backwards keeps the segment with the highest index in
                                // each run of consecutive PointsSegments. Removing at i while
                                // counting down leaves the indices still to visit unchanged.
                                for (var i = gesture.Gesture.Count - 1; i >= 0; i--)
                                {
                                    var g = gesture.Gesture[i] as PointsSegment;
                                    if (g != null)
                                    {
                                        if (last == null)
                                        {
                                            last = g;
                                            // Append adds (0,0) after whatever points the kept
                                            // segment already had. The subtractions below then
                                            // extend it away from that point.
                                            g.Append(new Vec2(0, 0));
                                        }
                                        else
                                        {
                                            gesture.Gesture.RemoveAt(i);
                                        }

                                        // This is applied once for every segment in the run,
                                        // including the kept one. A run of three subtracts 50
                                        // times each of the three direction vectors from the kept
                                        // segment's last point.
                                        last.Append(last.Last() - g._direction.ToVec2() * 50);
                                    }
                                    else
                                    {
                                        // Any other stroke ends the run, so the next PointsSegment
                                        // met starts a new kept segment.
                                        last = null;
                                    }
                                }
                                
                                foreach (GestureStroke trajectory in gesture.Gesture)
                                {
                                    // The points were built from the end of the gesture backwards,
                                    // so reversing restores forward order, with the appended tail
                                    // running toward (0,0).
                                    if (trajectory is PointsSegment m) m.Reverse();
                                }
                            }
                        }

                        // The general trigger list is replaced with the full default list before
                        // the converted set is saved.
                        addUiTriggers(settings);
                        SettingsStorage.SaveGestures(settings, SettingsStorage.GesturesPath);
                    }
                }
            }
        }
        
        // The version file is rewritten on every start.
        Directory.CreateDirectory(SettingsStorage.DataDir);
        SettingsStorage.WriteVersionFile(SettingsStorage.VersionFilePath);
        
        // The bundled config is copied only when none exists, so an existing config is never
        // overwritten.
        if (!File.Exists(SettingsStorage.ConfigPath))
        {
            var path = GetResource(StringTable.Text232(), StringTable.Text228());
            log.Info(StringTable.Text233(), path);
            File.Copy(path, SettingsStorage.ConfigPath);
        }
        
        // When no gestures file exists, one is built from the bundled set. Each intent's stored
        // name is used as a key into the Text236 string table and replaced with the result of the
        // lookup.
        if (!File.Exists(SettingsStorage.GesturesPath))
        {
            var path = GetResource(StringTable.Text234(), StringTable.Text228());
            log.Info(StringTable.Text235(), path);
            var settings = ReadSettingsOrDefault(path);

            using (var reader = File.OpenText(GetResource(StringTable.Text236(), StringTable.Text228())))
            using (var json = new JsonTextReader(reader))
            {
                var lang = new LangDict(StringTable.Text237(), JsonSerializer.CreateDefault().Deserialize<Dictionary<string, string>>(json));
                foreach (GestureGroup app in settings.AllTargets())
                {
                    foreach (GestureIntent intent in app.Intents)
                    {
                        intent.Name.Value = lang.Get(intent.Name.Value);
                    }
                }
                SettingsStorage.SaveGestures(settings, SettingsStorage.GesturesPath);
            }
        }
    }

    /// <summary>
    /// A file that fails to load is logged, and the settings keep their current values. The save
    /// callback is installed after loading and after the hotkey default, so those assignments
    /// happen before it exists.
    /// </summary>
    void LoadAppSettings()
    {
        var settings = AppSettings.Instance();
        if (File.Exists(SettingsStorage.ConfigPath))
        {
            log.Info(StringTable.Text238(), SettingsStorage.ConfigPath);
            try
            {
                SettingsStorage.LoadSettings(settings, null);
            }
            catch (Exception e)
            {
                log.Error(e, StringTable.Text239());
            }
        }

        var hotkey = settings.PauseResumeHotkey;
        if (hotkey.Value == null)
        {
            hotkey.Value = StringTable.Text240();
        }
        settings.ChangeCallback = () => SettingsStorage.SaveSettings(null, null);
    }

    /// <summary>
    /// Rebuilds the general trigger list. It adds five modifier triggers, with id 0 added but
    /// disabled. Then each RectEdge value and each RectCorner value gets seven triggers: the edge
    /// or corner alone, with NoModifiers(false), and with each of the five ids. That gives 5 + 7 ×
    /// (edge values + corner values) entries.
    /// </summary>
    void addUiTriggers(GestureSet settings)
    {
        var triggers = settings.General.Triggers;
        triggers.Clear();
        triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.CreateFirst(1L)) }, true));
        triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.CreateFirst(2L)) }, true));
        {
            var trigger = new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.CreateFirst(0L)) }, true);
            trigger.Enabled.Value = false;
            triggers.Add(trigger);
        }
        triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.CreateFirst(3L)) }, true));
        triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.CreateFirst(4L)) }, true));
        
        foreach (RectEdge edge in EnumInfo<RectEdge>.Values)
        {
            // Edges and corners are both cast to RectEdgeCorner, so this relies on the two enums
            // sharing numeric values with it.
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge), new NoModifiers(false) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge), new ModifierTrigger(TypedId.CreateFirst(1L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge), new ModifierTrigger(TypedId.CreateFirst(2L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge), new ModifierTrigger(TypedId.CreateFirst(0L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge), new ModifierTrigger(TypedId.CreateFirst(3L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)edge), new ModifierTrigger(TypedId.CreateFirst(4L)) }, true));
        }

        foreach (RectCorner corner in EnumInfo<RectCorner>.Values)
        {
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner), new NoModifiers(false) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner), new ModifierTrigger(TypedId.CreateFirst(1L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner), new ModifierTrigger(TypedId.CreateFirst(2L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner), new ModifierTrigger(TypedId.CreateFirst(0L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner), new ModifierTrigger(TypedId.CreateFirst(3L)) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget((RectEdgeCorner)corner), new ModifierTrigger(TypedId.CreateFirst(4L)) }, true));
        }
    }
    
    /// <summary>
    /// Any read or parse error is logged and replaced by DefaultGestures. A caller that then saves,
    /// as in the migration, writes those defaults to disk.
    /// </summary>
    GestureSet ReadSettingsOrDefault(string path)
    {
        try
        {
            return SettingsStorage.ReadGestures(path);
        }
        catch (Exception e)
        {
            log.Error(StringTable.Text241(), e);
            return DefaultGestures();
        }
    }

    /// <summary>
    /// Each subscription pushes a setting to the host or the overlay whenever the setting changes.
    /// The overlay bindings are skipped entirely when OverlayWindow.Instance is null.
    /// </summary>
    void BindSettings()
    {
        var settings = AppSettings.Instance();
        var host = AppHost.Instance;
        var overlay = OverlayWindow.Instance;
        settings.AutoStart.Subscribe(v => setAutoStart(v));
        settings.StartDragTimeout.Subscribe(v => host.StartDragTimeout = v);
        settings.TargetMode.Subscribe(v => host.FallbackMode = v);
        settings.ShowStatusIcon.Subscribe(v => showTrayIcon(v));
        AppSettings.Instance().DisableInFullscreen.Subscribe(v => host.SkipFullScreenTargets = v);
        settings.StrokeMinMove.Subscribe(v => host.StrokeTolerance = v);
        if (overlay != null)
        {
            settings.ShowPath.Subscribe(v => overlay.ShowPath = v);
            settings.ShowGestureName.Subscribe(v => overlay.ShowGestureName = v);
            settings.ShowStartDragTimeoutIndicator.Subscribe(v => overlay.ShowStartDragTimeoutIndicator = v);
            settings.PathColorNormal.Subscribe(v => overlay.PathColorNormal = v);
            settings.PathColorRecognized.Subscribe(v => overlay.PathColorRecognized = v);
            settings.LabelColorNormal.Subscribe(v => overlay.LabelColorNormal = v);
            settings.LabelColorExecuted.Subscribe(v => overlay.LabelColorExecuted = v);
            settings.PathLineWidth.Subscribe(v => overlay.PathLineWidth = v);
            settings.GestureNamePos.Subscribe(v => overlay.GestureNamePos = v);
            settings.FadeOutExecuted.Subscribe(v => overlay.FadeOutExecuted = v);
            // The overlay receives twice the setting value; for example, 1.5 becomes 3.
            settings.LabelBorderWidth.Subscribe(v => overlay.LabelBorderWidth = v * 2f);
            settings.PathBorderWidth.Subscribe(v => overlay.PathBorderWidth = v);
        }
    }

    /// <summary>
    /// All six buffers are rented at the same time and returned together, so a pool that keeps
    /// returned items ends up holding two 1024-item Vec2 lists and two 512-item Vec2 arrays before
    /// the first gesture.
    /// </summary>
    void WarmUpPools()
    {
        using (ListPool<Vec2>.Shared.Rent(1024))
        using (ListPool<Vec2>.Shared.Rent(1024))
        using (ArrayPoolExtensions.UsingRent<Vec2>(SimpleArrayPool<Vec2>.Shared, 512))
        using (ArrayPoolExtensions.UsingRent<Vec2>(SimpleArrayPool<Vec2>.Shared, 512))
        using (ArrayPoolExtensions.UsingRent<char>(System.Buffers.ArrayPool<char>.Shared, 512))
        using (ArrayPoolExtensions.UsingRent<double>(SimpleArrayPool<double>.Shared, 1024))
        {
        }

        Task.Run(() =>
        {
            Thread.Sleep(100);
            GC.Collect();
        });
    }

    /// <summary>
    /// Main calls this before Run, so the application's XAML resources are loaded before OnStartup
    /// looks up the tray icon with FindResource.
    /// </summary>
    [DebuggerNonUserCode]
    public void InitializeComponent() {
        if (_contentLoaded) {
            return;
        }
        _contentLoaded = true;
        System.Uri resourceLocater = new System.Uri(StringTable.Text242(), System.UriKind.Relative);
        
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }
        
    /// <summary>
    /// STAThread is required because WPF's dispatcher and windows need a single-threaded apartment.
    /// </summary>
    [STAThread]
    [DebuggerNonUserCode]
    public static void Main(){
        MainApplication app = new MainApplication();
        app.InitializeComponent();
        app.Run();
    }

    void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject can be something other than an Exception, in which case the cast yields
        // null and the crash path still runs.
        doHandleUnhandledException(StringTable.Text249(), e.ExceptionObject as Exception);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        doHandleUnhandledException(StringTable.Text250(), e.Exception);
    }
    
    void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        doHandleUnhandledException(StringTable.Text251(), e.Exception);
    }

    void pauseResumeHotkeyChanged(string newValue)
    {
        try
        {
            // Unregistering first means an empty or unparsable string leaves no hotkey registered,
            // and the tray menu then shows none.
            _hotkeys.Unregister(StringTable.Text252());
            using (var m = ListPool<InputSender.KeyInput>.Shared.Rent())
            {
                // Registration errors are logged by the catch, and the hotkey then stays
                // unregistered because Unregister already ran.
                InputSender.Parse(newValue, m.List, false, false);
                if (m.Count == 0)
                {
                    ((StatusIconViewModel)_trayIcon.DataContext).PauseResumeHotkey = null;
                    return;
                }
                
                var combo = HotkeyFormatter.FromKeys(m.List);
                
                _hotkeys.Register(StringTable.Text252(), combo, onPauseResumeHotkey);
                
                ((StatusIconViewModel)_trayIcon.DataContext).PauseResumeHotkey = combo.Key == default ? null : combo.ToString();
            }
        }
        catch (Exception e)
        {
            log.Error(StringTable.Text253(), e);
        }
    }

    /// <summary>
    /// Flipping the host's enabled state reaches onGestureEnabled through the subscription made at
    /// startup.
    /// </summary>
    void onPauseResumeHotkey(HotkeyFormatter.KeyComboEvent arg)
    {
        _host.IsEnabled.Invert();
    }

    /// <summary>
    /// The language is saved before asking, so a "no" still applies the language on the next start.
    /// The pref window's handle makes the dialog modal to it when it is open.
    /// </summary>
    void langChanged(string v)
    {
        SettingsStorage.SaveLanguage(v);

        var owner = _prefWin == null ? IntPtr.Zero : new WindowInteropHelper(_prefWin).Handle;
        if (User32.MessageBox(owner, LangDict.Shared.Get(StringTable.Text254()), StringTable.Text220(), User32.MessageBoxOptions.MB_YESNO | User32.MessageBoxOptions.MB_ICONQUESTION) == User32.MessageBoxResult.IDYES)
        {
            // As in QuitDebugAndRestart: the pipe write wakes this process's own listener and the
            // mutex is released, so the new process becomes the primary instance.
            WriteAdminPipeMessage(StringTable.Text127());
            _mutex?.Dispose();
            Process.Start(new ProcessStartInfo(AppEnvironment.GetProcessIdentity()){UseShellExecute = true});
            // Shutdown, unlike Environment.Exit, runs OnExit, which disposes the input hook.
            Shutdown();
        }
    }

    /// <summary>
    /// Keeps the input hook in step with the host's enabled state. The toast uses the executed
    /// label color when gestures turn on and the normal label color when they turn off.
    /// </summary>
    void onGestureEnabled(bool enabled)
    {
        _inputHook.Enabled = enabled;
        var settings = AppSettings.Instance();
        OverlayWindow.Instance.ShowToast(LangDict.Shared.Get(enabled ? StringTable.Text256() : StringTable.Text255()), 750, 500, (enabled ? settings.LabelColorExecuted.Value : settings.LabelColorNormal.Value).ToArgbString());
    }

    /// <summary>
    /// Runs on the UI thread through Dispatcher.Invoke. Each cleanup step is inside the try, so a
    /// failure still leads to the modal error window, which names whichever log the user should
    /// send, and then to exit code -1.
    /// </summary>
    void handleException()
    {
        try
        {
            showTrayIcon(false);
            // Together with setting _mutex to null, this lets the pipe listener leave its loop.
            WriteAdminPipeMessage(StringTable.Text127());
            _inputHook?.Dispose();
            _inputHook = null;
            _mutex?.Dispose();
            _mutex = null;
        }
        catch (Exception e)
        {
            log.Error(e);
        }
        new ErrorWindow(GetDebugLogging() ? sDebugLogPath : sCrashLogPath).ShowDialog();
        Environment.Exit(-1);
    }
        
    /// <summary>
    /// Clearing the field lets the next ShowPrefWindow build a new window. Selection, settings and
    /// gestures are all saved when the window closes, followed by a generation-0 collection 100 ms
    /// later.
    /// </summary>
    void onPrefWindowClosed(object sender, EventArgs e)
    {
        _prefWin = null;
        SettingsStorage.SaveSelection(null, null);
        SettingsStorage.SaveSettings(null, null);
        SettingsStorage.SaveGestures(null, null);
        
        Task.Run(() =>
        {
            Thread.Sleep(100);
            GC.Collect(0);
        });
    }
        
    void onGesturesChanged(GestureSet settings)
    {
        EnsureSpecialTargets(settings);
    }
    
    /// <summary>
    /// Runs on the background thread and opens a new server stream for each message, while _mutex
    /// is non-null. Text200 opens the preferences asynchronously on the UI dispatcher, since this
    /// thread cannot touch windows, and Text201 exits the process with code 2.
    /// </summary>
    private void ListenAdminPipe()
    {
        while (_mutex != null)
        {
            using (var server = new NamedPipeServerStream(AdminPipeName))
            {
                server.WaitForConnection();
                using (var reader = new StreamReader(server))
                {
                    // ReadLine returns null when a client disconnects without writing. That, or
                    // the empty wake-up line, breaks the loop; any other line is ignored.
                    var line = reader.ReadLine();
                    if (line == StringTable.Text200())
                    {
                        Current.Dispatcher.InvokeAsync(() => ShowPrefWindow(null));
                        continue;
                    }
                    
                    if (line == StringTable.Text201())
                    {
                        Environment.Exit(2);
                    }

                    if (string.IsNullOrEmpty(line))
                        break;
                }
            }
        }
    }
    
    /// <summary>
    /// Both properties start as Text127 and keep that value when the JSON lacks them.
    /// </summary>
    private class VersionModel
    {
        public string Version { get; set; } = StringTable.Text127();
        public string WhatsNew { get; set; } = StringTable.Text127();
    }
}
