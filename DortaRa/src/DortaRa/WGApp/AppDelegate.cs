/*
 * This is the WPF entry class of a mouse-gesture app. A named mutex keeps it to one instance per
 * machine, and a per-user named pipe lets later launches pass a single command to the running one.
 * Startup then sets up logging, language, license, data files and prefs, builds the gesture and
 * HUD systems, the tray icon and the pause hotkey, and checks for updates. InitSystems must run
 * before InitUI, because the tray view model receives _gestureSystem. Unhandled errors from the
 * app domain, the dispatcher and unobserved tasks all go to OnFatal. OnFatal acts once: it copies
 * the log, releases the hook and mutex, shows an error window and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using PInvoke;
using DortaRa.CGMath;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;
using Key = DortaRa.WGCore.Key;

namespace DortaRa.WGApp
{


	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class AppDelegate : Application
	{
		/// <summary>
		/// Name of the machine-wide mutex that decides whether this process is the first instance.
		/// </summary>
		const string APPID = "com.dortara.wgestures2";
		/// <summary>
		/// Registration id for the pause/resume hotkey; registering again under this id is how a
		/// changed pref replaces the hotkey.
		/// </summary>
		const string PAUSE_RESUME_HOTKEY_ID = "com.dortara.wgestures2.PauseResume";

		/// <summary>
		/// Per-user data root under roaming AppData; the standard log lives directly in it.
		/// </summary>
		static string APPDATA = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WGestures2");
		static string LOGPATH = Path.Combine(APPDATA, "log.txt");
		/// <summary>
		/// Both files go on the Desktop: the trace log when started with --Trace, and a copy of the
		/// standard log made after a crash.
		/// </summary>
		static string TRACE_LOGPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "WG_debug.txt");
		static string INFO_CRASH_LOGPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "WG_crash.txt");

		Mutex _mutex;
		GestureSystem _gestureSystem;
		HudSystem _hud;
		Hardcodet.Wpf.TaskbarNotification.TaskbarIcon _statusIcon;
		DeviceHook _hook;
		static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
		GlobalHotKeyManager _hkMgr;
		Thread _pipeThread;
		/// <summary>
		/// Crash flag, 0 or 1, flipped with Interlocked.Exchange so that only the first fatal error
		/// runs the teardown and error window.
		/// </summary>
		int _faulted = 0;

		/// <summary>
		/// True only when the exact argument "--Trace" is on the command line; it also turns on HUD
		/// debug and changes which log the error window shows.
		/// </summary>
		public static bool IsTracing { get; private set; }

		public AppDelegate()
		{
			System.Diagnostics.Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
			Thread.CurrentThread.Priority = ThreadPriority.Highest;

			// Three different error sources are routed to the same handler, which guards itself
			// against running twice.
			AppDomain.CurrentDomain.UnhandledException += (_, args) => OnFatal("Unhandled Exception: {}", args.ExceptionObject as Exception);
			DispatcherUnhandledException += (_, e) => OnFatal("DispatcherUnhandledException: {}", e.Exception);
			TaskScheduler.UnobservedTaskException += (_, args) => OnFatal("UnobservedTaskException: {}", args.Exception);

			var config = new NLog.Config.LoggingConfiguration();
			if (Environment.GetCommandLineArgs().IndexOf("--Trace") >= 0)
			{
				IsTracing = true;
				// Trace rule: every level from Trace up goes to the Desktop file, and that file is
				// deleted and recreated on each start.
				config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, new NLog.Targets.FileTarget { Name = "TraceLog", FileName = TRACE_LOGPATH, DeleteOldFileOnStartup = true, Layout = "${longdate}|${level:uppercase=true}|${logger:shortName=true}| ${message}" }, "*");
			}
			// The standard Info-and-above log is always written, traced or not, and is also
			// recreated on each start.
			config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new NLog.Targets.FileTarget { Name = "StandardLog", FileName = LOGPATH, DeleteOldFileOnStartup = true, Layout = "${longdate}|${level:uppercase=true}|${logger:shortName=true}| ${message}" }, "*");
			NLog.LogManager.Configuration = config;
		}

		/// <summary>
		/// Raises the <see cref="E:System.Windows.Application.Startup" /> event.
		/// </summary>
		/// <param name="e">A <see cref="T:System.Windows.StartupEventArgs" /> that contains the event data.</param>
		protected override async void OnStartup(StartupEventArgs e)
		{
			// OnStartup is async void, so an exception from DoStartup would otherwise escape the
			// caller; it is sent to OnFatal here instead.
			try
			{
				await DoStartup(e);
			}
			catch (Exception ex)
			{
				OnFatal("Startup Excetion: {}", ex);
				return;
			}

		}

		/// <summary>
		/// Returns the MD5 of the .dll beside the executable as 32 lowercase hex digits, with the
		/// dashes from BitConverter removed.
		/// </summary>
		string GetEntryHash()
		{
			using (var md5 = MD5.Create())
			using (var stream = File.OpenRead(AppUtil.GetExecutablePath().Replace(".exe", ".dll")))
			{
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
			}
		}

		async Task DoStartup(StartupEventArgs e)
		{
			// The mutex is requested as initially owned. singleInstance comes back false when
			// another process already created a mutex with this name.
			_mutex = new Mutex(true, AppDelegate.APPID, out var singleInstance);
			if (!singleInstance)
			{
				// A later launch with no arguments sends "--ShowSettings", so starting the app
				// again brings up the running instance's settings window. Only the first argument
				// is forwarded.
				PostIpcCmd(e.Args.FirstOrDefault() ?? "--ShowSettings");
				Environment.Exit(0);
				return;
			}

			// "--Shutdown" reaching this point means no other instance was running, so there is
			// nothing to stop and the process just exits.
			if (e.Args.IndexOf("--Shutdown") >= 0)
			{
				Environment.Exit(0);
				return;
			}

			// The pipe listener starts right after the mutex is owned, so later launches can reach
			// it even while the rest of startup is still running.
			StartIpcPipe();

			var hasUiAccess = WinProcUtil.HasUiAccess();
			log.Info("WGestures {} ({}) {}", ((SmallStack<int>)AppUtil.GetVersion()).JoinToString("."), System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture, AppUtil.GetExecutablePath());
			log.Info("UIA: {}", hasUiAccess);
			log.Info("OS: {} ({})", System.Runtime.InteropServices.RuntimeInformation.OSDescription, System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
			log.Info("Args: {}", e.Args);
			if (IsTracing) log.Info("Trace ENABLED.");

			// AppData.Init comes before LoadLicense, LoadData and LoadPrefs, which all use AppData
			// paths.
			AppData.Init(AppDelegate.APPDATA, AppUtil.GetVersion());

			LoadLanguage();

			if (IsTracing) User32.MessageBox((IntPtr)0, LangDict.Shared.Get("DebugModeMsg"), AppUtil.GetName(), User32.MessageBoxOptions.MB_OK | User32.MessageBoxOptions.MB_ICONINFORMATION | User32.MessageBoxOptions.MB_TOPMOST);
			// When the process lacks UI access the user is warned; answering No exits before any
			// hook or window is created.
			if (!hasUiAccess && User32.MessageBox((IntPtr)0, LangDict.Shared.Get("UIAMissing"), AppUtil.GetName(), User32.MessageBoxOptions.MB_YESNO | User32.MessageBoxOptions.MB_ICONEXCLAMATION | User32.MessageBoxOptions.MB_TOPMOST) == User32.MessageBoxResult.IDNO)
				{ Environment.Exit(0); return; }

			AppData.LoadLicense();
			log.Info("User:{}, Valid:{}", License.Shared.User.Value, License.Shared.IsValid.Value);

			// LoadData copies the bundled prefs.json into place on a fresh install, so it has to
			// run before LoadPrefs reads that file.
			LoadData();
			LoadPrefs();

			InitSystems();
			InitUI();
			InitPrefs();
			// Each new hotkey value is parsed from its recorded key string into key events, turned
			// into a hotkey and registered under the fixed id. The registered hotkey toggles
			// gesturing. A key code of 0 clears the tray label. Parse or registration errors are
			// only logged, so a bad value leaves gestures working.
			Prefs.Shared.PauseResumeHotkey.Subscribe(value =>
			{
				try
				{
					using (var hkEvents = ListPool<SendInput.SKEvent>.Shared.Rent())
					{
						SendInput.Parse(value, hkEvents.List);
						var hk = GlobalHotKeyManager.HotKeyFromRecording(hkEvents.List);
						_hkMgr.RegisterHotKey(PAUSE_RESUME_HOTKEY_ID, hk, args => _gestureSystem.Enabled.Invert());
						((StatusIconViewModel)_statusIcon.DataContext).PauseResumeHotkey = (int)hk.key == 0 ? null : hk.ToString();

					}
				}
				catch (Exception e)
				{
					log.Error("fail to register hotkey: {}", e);
				}
			});
		
			if(AppData.IsFirstRun)
				ShowSettings();

			WarmUps();

			// Keeps the device hook in step with the Enabled flag and shows a toast, coloured with
			// the "executed" label colour when enabled and the normal one when disabled.
			_gestureSystem.Enabled.Subscribe(e =>
			{
				_hook.Enabled = e;
				var pref = Prefs.Shared;
				HudSystem.Instance.ShowToast(LangDict.Shared.Get(e ? "WGEnabled" : "WGDisabled"), 750, 500, (e ? pref.LabelColorExecuted.Value : pref.LabelColorNormal.Value).ToArgbString());
			});


			// The update check is awaited last; its failures are logged inside and never reach
			// OnStartup.
			await CheckUpdateAsync();
		}

		/// <summary>
		/// Every call is logged, but only the first one gets past the Interlocked guard.
		/// </summary>
		void OnFatal(string msg, Exception ex)
		{
			log.Fatal(msg, ex);
			if (Interlocked.Exchange(ref _faulted, 1) != 0) return;

			try
			{
				// Under tracing, the error window shows the Desktop trace log instead, so the
				// standard log is copied only when not tracing.
				if (!IsTracing && File.Exists(LOGPATH))
				{
					if (File.Exists(INFO_CRASH_LOGPATH)) File.Delete(INFO_CRASH_LOGPATH);
					File.Copy(LOGPATH, INFO_CRASH_LOGPATH);
				}
			}
			catch (Exception ex2)
			{
				log.Fatal(ex2);
			}

			// Dispatcher.Invoke moves the teardown and the modal dialog onto the UI thread,
			// because the fault may come from a background thread.
			Dispatcher.Invoke(() =>
			{
				try
				{
					SetShowStatusItem(false);
					// Sends an empty line to this process's own pipe, which ends its listener
					// loop. Disposing the mutex afterwards lets a new instance start as the first
					// one.
					PostIpcCmd("");
					_hook?.Dispose();
					_hook = null;
					_mutex?.Dispose();
					_mutex = null;
				}catch(Exception e)
				{
					log.Error(e);
				}

				// ShowDialog blocks until the user closes the window; the process then exits with
				// code -1.
				new Views.ErrorWindow(IsTracing ? TRACE_LOGPATH : INFO_CRASH_LOGPATH).ShowDialog();
				Environment.Exit(-1);
			});
		}

		/// <summary>
		/// Loads the tray icon from application resources and binds its menu commands. The menu and
		/// the icon share one view model built on _gestureSystem.
		/// </summary>
		void InitUI()
		{
			if (_statusIcon == null)
				_statusIcon = (Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)FindResource("StatusIcon");

			_statusIcon.TrayLeftMouseUp += (_, ___) => ShowSettings();
			var ctx = _statusIcon.ContextMenu;

			ctx.DataContext = _statusIcon.DataContext = new StatusIconViewModel(_gestureSystem, IsTracing);
			ctx.CommandBindings.Add(new CommandBinding(UICommands.ShowSettings, (sender, args) => ShowSettings()));
			ctx.CommandBindings.Add(new CommandBinding(UICommands.ToggleWGestures, (sender, args) => _gestureSystem.Enabled.Invert()));
         ctx.CommandBindings.Add(new CommandBinding(UICommands.Feedback, (sender, args) => Process.Start(new ProcessStartInfo(R.PRODUCT_PAGE) { UseShellExecute = true })));
         ctx.CommandBindings.Add(new CommandBinding(UICommands.Quit, (sender, args) => Shutdown()));
			// Restart: the pipe listener is stopped and the icon and mutex released before the new
			// process starts, so it passes the mutex check instead of forwarding to this one; this
			// process then exits with code 1.
			ctx.CommandBindings.Add(new CommandBinding(UICommands.QuitDebugAndRestart, (sender, args) =>
			{
                try
                {
                    PostIpcCmd("");
                    _statusIcon?.Dispose();
                    _mutex?.Dispose();
                }
                catch(Exception e)
                {
                    log.Error(e);
                }

                Process.Start(new ProcessStartInfo(AppUtil.GetExecutablePath()) { UseShellExecute = true });
				Environment.Exit(1);
			}));
			// Same steps as the restart command, but the new process is started with --Trace,
			// which turns on trace logging.
			ctx.CommandBindings.Add(new CommandBinding(UICommands.DebugWG, (sender, args) =>
			{
                try
                {
                    PostIpcCmd("");
                    _statusIcon?.Dispose();
                    _mutex?.Dispose();
                }
                catch(Exception e)
                {
                    log.Error(e);
                }
                Process.Start(new ProcessStartInfo(AppUtil.GetExecutablePath(), "--Trace") { UseShellExecute = true });
				Environment.Exit(1);
			}));

         _hkMgr = new GlobalHotKeyManager();
		}

		/// <summary>
		/// The only open settings window, or null; it is cleared in the window's Closed handler.
		/// </summary>
		Views.PrefWindow _curPrefWindow;

		/// <summary>
		/// Runs on the UI thread, either from tray events or marshalled from the pipe thread. If a
		/// settings window is open it is restored and focused instead of opening a second. On
		/// close, license, prefs and gestures are saved and memory is collected.
		/// </summary>
		async void ShowSettings()
		{
			log.Info("ShowSettings");

			if (_curPrefWindow != null)
			{
				_curPrefWindow.WindowState = WindowState.Normal;
				_curPrefWindow.Activate();
				return;
			}

			_curPrefWindow = new Views.PrefWindow();
			_curPrefWindow.Closed += (sender, args) => { 
				_curPrefWindow = null;
				AppData.SaveLicense(null);
                AppData.SavePrefs(null);
                AppData.SaveGestures(null);
				GC.Collect();
			};

			_curPrefWindow.Show();
			_curPrefWindow.Activate();
		}

		/// <summary>
		/// Releases the device hook and mutex on a normal shutdown; the tray Quit command reaches
		/// here through Shutdown().
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			log.Info("OnExit");

			base.OnExit(e);
         _hook?.Dispose();
			_mutex?.Dispose();
			_mutex = null;
		}


		/// <summary>
		/// Loads the gesture repository, falling back to defaults if loading fails. One DeviceHook
		/// feeds the drag, key and edge/corner detectors, and any of mouse buttons 0 to 4 can start
		/// a drag. The four command types are registered so commands can be created from them.
		/// </summary>
		void InitSystems()
		{
			var repo = LoadRepo(AppData.GesturesFilePath);

			_hook = new DeviceHook(false, null);
			
			
			var driver = new GestureDriver(new WinDragDetector(_hook), new WinKeyDetector(_hook), new WinEdgeCornerDetector(_hook));
			driver.DragDetector.TriggerKeys.AddRange(new Key[] { Key.Mouse(0), Key.Mouse(1), Key.Mouse(2), Key.Mouse(3), Key.Mouse(4), });
			
			var platform = new GesturingPlatform { repo = new RxProp<TargetRepository>(repo), driver = driver, locator = new WinTargetLocator(), hitter = new WinTargetHitter() };
			CommandFactory.Shared.CommandTypes.AddRange(new Type[] { typeof(Command.SendKeysCommand), typeof(Command.CmdCommand), typeof(Command.WindowControlCommand), typeof(Command.ScriptCommand) });

			_gestureSystem = new GestureSystem(platform);
		
		

			_gestureSystem.TargetMode = TargetMode.UnderCursor;
			_hud = new HudSystem(_gestureSystem);
			_hud.Debug = IsTracing;
		}


		/// <summary>
		/// Fallback repository used when the gestures file cannot be loaded: default triggers, an
		/// Explorer app target and a desktop target named in the current language.
		/// </summary>
		TargetRepository CreateDefaultRepo()
		{
			var repo = TargetRepository.Create();
			SetDefaultTriggers(repo);

			var explorer = AppTarget.FromPath(@"C:\Windows\explorer.exe", null);
			repo.Apps.Add(explorer);

			var desktop = WinDesktopTarget.Create();
			desktop.Name.Value = LangDict.Shared.Get("Desktop");
			repo.Specials.Add(desktop);

			return repo;
		}

		/// <summary>
		/// Settings -> OS
		/// </summary>
		/// <param name="autoStart"></param>
		void SetAutoStart(bool autoStart)
		{

			// The registration key holds the app name plus only the first version number, for
			// example "<name> 2" for version 2.x, so minor updates reuse the same entry.
			var key = AppUtil.GetName() + " " + AppUtil.GetVersion().Item1.ToString();
			if (autoStart)
				AutoStarter.Register(key, AppUtil.GetExecutablePath());
			else
				AutoStarter.Unregister(key);
		}

        /// <summary>
        /// Settings -> OS
        /// </summary>
        /// <param name="show"></param>
        void SetShowStatusItem(bool show)
        {
            _statusIcon.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }








		string GetBundleResPath(string name, string ext) => AppUtil.GetBundleResPath(name, ext);




        /// <summary>
        /// The user name is part of the pipe name, so instances run by different users on one
        /// machine don't receive each other's commands.
        /// </summary>
        static readonly string PIPENAME = $"com.dortara.wgestures2.{Environment.UserName}";
		/// <summary>
		/// A background thread, so a listener blocked in WaitForConnection does not keep the
		/// process alive.
		/// </summary>
		void StartIpcPipe()
		{
			_pipeThread = new Thread(() =>
			{
				// The listener runs only while the mutex is held. An empty line, as PostIpcCmd("")
				// sends on the way out, or a null from a client that closed without writing ends
				// the loop; other lines are ignored.
				while (_mutex != null)
				{
					// A new server stream is created for each connection, and only one line is
					// read from each client.
					using (var pipe = new NamedPipeServerStream(PIPENAME))
					{
						pipe.WaitForConnection();
						using (var reader = new StreamReader(pipe))
						{
                            var line = reader.ReadLine();
                            if (line == "--ShowSettings")
							{
								// ShowSettings touches WPF windows, so it is posted to the UI
								// dispatcher instead of run on this thread.
								Current.Dispatcher.InvokeAsync(ShowSettings);
							}
							else if (line == "--Shutdown")
							{
								Environment.Exit(2);
							}
							else if (string.IsNullOrEmpty(line))
							{
								break;
							}
						}
					}
				}
			})
			{
				IsBackground = true
			};

			_pipeThread.Start();
		}


        /// <summary>
        /// Sends one line to whichever instance is listening, waiting up to 5000 ms to connect. A
        /// timeout or any other error is logged and swallowed, so callers in shutdown paths
        /// continue.
        /// </summary>
        void PostIpcCmd(string cmd)
        {
            try
            {
                log.Info("PostIpcCmd: {}", cmd);

                using (var pipe = new NamedPipeClientStream(PIPENAME))
                {
                    pipe.Connect(5000);
                    using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                    {
                        writer.WriteLine(cmd);
                    }
                }
            }
            catch(Exception e)
            {
                log.Error("PostIpcCmd: {}", e);
            }
        }


        /// <summary>
        /// Fetches JSON with Version and WhatsNew fields for the current language. The version
        /// string is split on dots, so "2.3.1" becomes 2, 3, 1, and compared with Gt against the
        /// running version. A newer version matching SkipVersion in prefs is only logged; otherwise
        /// the new-version window is shown.
        /// </summary>
        static async Task CheckUpdateAsync()
		{
			try
			{
				var currentVersion = (SmallStack<int>)AppUtil.GetVersion();
				using (var webClient = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 })
				{
					var url = R.CHECK_UPDATE_URL(LangDict.Shared.Code);
					log.Info("Check update from: {}", url);
					var resp = await webClient.DownloadStringTaskAsync(url);
					var res = JsonConvert.DeserializeAnonymousType(resp, new { Version = "", WhatsNew = "" });
					log.Info("Current: {} vs. Latest: {}", currentVersion.JoinToString("."), res?.Version);

					var latestVersion = new SmallStack<int>(res.Version.Split(".").Select(int.Parse));
					if (latestVersion.Gt(currentVersion))
					{
                        if(res.Version == Prefs.Shared.SkipVersion.Value)
                        {
                            log.Info("Skipped version {} becuase of Pref", res.Version);
                        }
                        else
                        {
							log.Info("Show update!");
							new Views.NewVersionWindow {
								DataContext = new Views.NewVersionViewModel(currentVersion.ToString(), latestVersion.ToString(), res.WhatsNew)
							}.Show();
                        }
					}
					else
					{
						log.Info("No need to update");
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("Fail to check update: {}", ex);
			}

			GC.Collect(0);
		}

		/// <summary>
		/// The language code is the name of the folder holding tr.json, without its extension. For
		/// example a folder named de_DE gives "de_DE", and the folder "Base" maps to "en_US".
		/// </summary>
		void LoadLanguage()
		{
			var path = GetBundleResPath("tr", "json");
			var code = Path.GetFileNameWithoutExtension(DirectoryPathEx.DeleteLastPathComponent(path));
			if (code == "Base") code = "en_US";

			log.Info("Language: {code}", code);

			using (var sr = File.OpenText(path))
			{
				var dict = new JsonSerializer().Deserialize<Dictionary<string, string>>(new JsonTextReader(sr));
				LangDict.Shared.Reset(code, dict);
			}
		}


		/// <summary>
		/// On the first run of this version, data from the last launched older version is copied
		/// forward. Then the current version is recorded, and prefs and gestures are seeded from
		/// the bundle if they are missing.
		/// </summary>
		void LoadData()
		{

            if (AppData.IsFirstRun && File.Exists(AppData.LastLaunchedVersionFilePath))
            {
                var lastVersion = AppData.LoadVersion(AppData.LastLaunchedVersionFilePath);
				if(lastVersion.Lt(AppData.Version))
				{
					var dataDirPath = Path.Combine(AppData.DataPath, lastVersion.ToString());
					if(Directory.Exists(dataDirPath))
					{
                        log.Info("lastVersion={lastVersion}", lastVersion);

						//migrate settings
						DirectoryPathEx.DirectoryCopy(dataDirPath, AppData.CurVerDataPath, true);

						// Repositories from version 2.1.0 or earlier hold each direction as its
						// own StrokeStep, so adjacent strokes are merged into a single point path.
						if (File.Exists(AppData.GesturesFilePath) && lastVersion.LtE((SmallStack<int>)(2, 1, 0)))
						{
                            log.Info("Migrating StrokeStep's...");

							var repo = LoadRepo(AppData.GesturesFilePath);
							// Steps are walked from the end so RemoveAt(i) leaves the lower
							// indices unchanged. With strokes A then B, B gets (0,0), then
							// −50·dirB, then −50·dirB−50·dirA, and A is removed. Reverse makes B
							// run from −50·dirB−50·dirA through −50·dirB to (0,0).
							foreach (var t in repo.AsBaseTargets())
								foreach (var intent in t.Intents)
								{
									StrokeStep lastStroke = null;
									for (var i = intent.Gesture.Steps.Count - 1; i >= 0; i--)
									{
										var stroke = intent.Gesture.Steps[i] as StrokeStep;
										if(stroke != null)
										{
											if (lastStroke == null)
											{
												lastStroke = stroke;
												stroke.Append((Vec2)(0d, 0d));
											}
											else
											{
												intent.Gesture.Steps.RemoveAt(i);
											}

											lastStroke.Append(lastStroke.Last() - stroke._direction.ToVec2() * 50);
										}
										else
										{
											// A non-stroke step ends the current run, so strokes
											// on either side of it are merged separately.
											lastStroke = null;
										}
									}

									foreach (var step in intent.Gesture.Steps)
										if (step is StrokeStep s) s.Reverse();
								}

							// Migrated repositories also get their trigger list rebuilt with the
							// current default set before saving.
							SetDefaultTriggers(repo);
							AppData.SaveGestures(repo, AppData.GesturesFilePath);
						}
					}
				}
			}

			Directory.CreateDirectory(AppData.CurVerDataPath);
            AppData.SaveVersion(AppData.LastLaunchedVersionFilePath);

		


            if (!File.Exists(AppData.PrefsPath))
			{
				var name = GetBundleResPath("prefs", "json");
				log.Info("bootstrapping prefs from: {prefs}", name);
				File.Copy(name, AppData.PrefsPath);
			}
			
			if (!File.Exists(AppData.GesturesFilePath))
			{
				var path = GetBundleResPath("gestures", "json");

				log.Info("bootstrapping repo from: {gestures}", path);

				var repo = LoadRepo(path);
				// Intent names in the bundled gestures are keys that are looked up in the
				// bootstrap translation table before the repository is saved.
				var bootstrapTrJson = File.ReadAllText(GetBundleResPath("tr_bootstrap", "json"));
				var bootstrapTrDict = new LangDict("bootstrap", JsonConvert.DeserializeObject<Dictionary<string, string>>(bootstrapTrJson));
				foreach (var t in repo.AsBaseTargets())
					foreach (var intent in t.Intents)
						intent.Name.Value = bootstrapTrDict.Get(intent.Name.Value);

				AppData.SaveGestures(repo, AppData.GesturesFilePath);
			}


         
		}

		/// <summary>
		/// A prefs file that fails to load is logged, and loading goes on with whatever values
		/// Prefs already holds. The hotkey default is applied only when the value is null.
		/// </summary>
		void LoadPrefs()
		{
			var pref = Prefs.Shared;

			if (File.Exists(AppData.PrefsPath))
			{
				log.Info("Loading prefs from: {AppData.PrefsPath}", AppData.PrefsPath);

				try
				{
					AppData.LoadPrefs(pref);
				}
				catch (Exception e)
				{
					log.Error(e, "Error loading prefs.json.");
				}
			}

			pref.PauseResumeHotkey.Value ??= "#({ESC})";
			// Save is hooked here so that code holding only Prefs can write them back through
			// AppData.
			pref.Save = () => AppData.SavePrefs(null);
		}

		/// <summary>
		/// Clears and rebuilds the triggers. There are five button-press triggers, with button 0
		/// disabled, and for each edge and each corner there are seven more: the move alone, with a
		/// scroll, and with each of buttons 0 to 4.
		/// </summary>
		void SetDefaultTriggers(TargetRepository repo)
		{
			var triggers = repo.General.Triggers;
			
			triggers.Clear();
			
			triggers.Add(new TriggerDef(new Gesture() { new KeyDownStep(Key.Mouse(1)) }));
			triggers.Add(new TriggerDef(new Gesture() { new KeyDownStep(Key.Mouse(2)) }));
			triggers.Add(new TriggerDef(new Gesture() { new KeyDownStep(Key.Mouse(0)) }){ Enabled = { Value = false } });
			triggers.Add(new TriggerDef(new Gesture() { new KeyDownStep(Key.Mouse(3)) }));
			triggers.Add(new TriggerDef(new Gesture() { new KeyDownStep(Key.Mouse(4)) }));


			foreach (var e in EnumInfo<RectEdge>.Values)
			{
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e), new ScrollStep(false) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e), new KeyDownStep(Key.Mouse(1)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e), new KeyDownStep(Key.Mouse(2)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e), new KeyDownStep(Key.Mouse(0)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e), new KeyDownStep(Key.Mouse(3)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)e), new KeyDownStep(Key.Mouse(4)) }));
			}

			foreach(var c in EnumInfo<RectCorner>.Values)
			{
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c), new ScrollStep(false) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c), new KeyDownStep(Key.Mouse(1)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c), new KeyDownStep(Key.Mouse(2)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c), new KeyDownStep(Key.Mouse(0)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c), new KeyDownStep(Key.Mouse(3)) }));
				triggers.Add(new TriggerDef(new Gesture { new MoveToEdgeCornerStep((RectEdgeCorner)c), new KeyDownStep(Key.Mouse(4)) }));
			}
		}

		/// <summary>
		/// Any load failure gives a default repository instead of an exception, so startup and
		/// migration always get a repository.
		/// </summary>
		TargetRepository LoadRepo(string path)
		{
			try
			{
				return AppData.LoadGestures(path);
			}
			catch (Exception e)
			{
				log.Error("Fail to load repo: {}", e);
				return CreateDefaultRepo();
			}

		}

		/// <summary>
		/// Subscribes each pref so its value is pushed into the gesture system, the HUD or the OS
		/// settings. The HUD bindings are skipped when HudSystem.Instance is null.
		/// </summary>
		void InitPrefs()
		{
			var pref = Prefs.Shared;
			var gs = GestureSystem.Instance;
			var hud = HudSystem.Instance;

			pref.AutoStart.Subscribe( autoStart => SetAutoStart(autoStart));
			pref.StartDragTimeout.Subscribe(value => gs.StartTimeOut = value);
			pref.TargetMode.Subscribe(value => gs.TargetMode = value);
			pref.ShowStatusIcon.Subscribe(value => SetShowStatusItem(value));
			
			if (hud != null)
			{
				pref.ShowPath.Subscribe(value => hud.ShowPath = value);
				pref.ShowGestureName.Subscribe(value => hud.ShowGestureName = value);
				pref.ShowStartDragTimeoutIndicator.Subscribe(value => hud.ShowStartDragTimeoutIndicator = value);
				pref.PathColorNormal.Subscribe(value => hud.PathColorNormal = value);
				pref.PathColorRecognized.Subscribe(value => hud.PathColorRecognized = value);
				pref.LabelColorNormal.Subscribe(value => hud.LabelColorNormal = value);
				pref.LabelColorExecuted.Subscribe(value => hud.LabelColorExecuted = value);
				pref.PathLineWidth.Subscribe(value => hud.PathLineWidth = value);
				pref.GestureNamePos.Subscribe(value => hud.GestureNamePos = value);
				pref.FadeOutExecuted.Subscribe(value => hud.FadeOutExecuted = value);
			}
		}

		/// <summary>
		/// Rents and at once releases two 2048-element Vec2 lists, two 2048-element Vec2 arrays and
		/// one 4096-element float array, then runs a generation-0 collection on a thread-pool
		/// thread.
		/// </summary>
		void WarmUps()
		{
			using (ListPool<Vec2>.Shared.Rent(2048))
			using (ListPool<Vec2>.Shared.Rent(2048))
			using (SimpleArrayPool<Vec2>.Shared.UsingRent(2048))
			using (SimpleArrayPool<Vec2>.Shared.UsingRent(2048))
			using (SimpleArrayPool<float>.Shared.UsingRent(4096)) { }

			Task.Run(() => {
				GC.Collect(0, GCCollectionMode.Default);
			});
		}
	}
}
