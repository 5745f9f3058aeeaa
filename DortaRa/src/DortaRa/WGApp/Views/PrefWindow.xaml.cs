/*
 * Code-behind for the preferences window. Its Loaded handler registers a view factory for each
 * page, list-item and command view-model type on VmViewFactory.Shared, yielding to the dispatcher
 * between batches. It then creates the retained SettingsPageViewModel, applies any page requested
 * through ActivePage and removes a cover element from the template. Unloaded clears the shared
 * factory and OnClosed releases the view model. Export zips the settings data directory into a
 * backup file, and Import unpacks such a file and loads its settings and gestures. Reset reloads
 * bundled default files, and both Import and Reset assign the resulting gestures to
 * AppHost.Instance.platform.CurrentItem.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App;
using Recognition;
using DortaRa.I18N;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGApp.Command;
using DortaRa.WGCore;
using Environment = System.Environment;

namespace DortaRa.WGApp.Views
{
    /// <summary> PrefWindow.xaml 的交互逻辑 </summary>
    partial class PrefWindow
    {
        /// <summary>
        /// Write-only page selector: "About" maps to index 2, "Options" to 1, and any other value,
        /// null included, to 0. If no SettingsPageViewModel exists yet, the name is only stored,
        /// and the Loaded handler applies it later.
        /// </summary>
        public string ActivePage
        {
            set
            {
                _activePage = value;
                if (!(DataContext is SettingsPageViewModel vm)) return;
                vm.SelectedIndex.Value = value == "About" ? 2 : value == "Options" ? 1 : 0;
            }
        }

        /// <summary>
        /// Last requested page name, kept until the Loaded handler has a view model to apply it to.
        /// </summary>
        string _activePage;
        
        public static RoutedUICommand ExportCommand = new RoutedUICommand();
        public static RoutedUICommand ImportCommand = new RoutedUICommand();
        public static RoutedUICommand ResetCommand = new RoutedUICommand();

        public PrefWindow()
        {
            InitializeComponent();
            DpiChanged += PrefWindow_OnDpiChanged;
            // Unloading clears the shared factory of the registrations made in Loaded; the garbage
            // collection runs on a pool thread after a short delay instead of on the UI thread.
            Unloaded += async (sender, args) =>
            {
                await Task.Yield();
                VmViewFactory.Shared.Clear(true);
                Task.Run(() => { Thread.Sleep(100); GC.Collect(); });
            };
            // Each await Task.Yield posts the rest of this handler back to the dispatcher, so the
            // registrations are spread over several dispatcher turns and input and rendering can
            // run between them.
            Loaded += async (sender, args) =>
            {
                await Task.Yield();
                var f = VmViewFactory.Shared;
                // Page views, one per child page view-model type, are registered without a Fill
                // call.
                f.Register(typeof(GestureListPageViewModel), null, () => new GestureListPageView());
                f.Register(typeof(OptionsPageViewModel), null, () => new OptionsPageView());
                f.Register(typeof(AboutPageViewModel), null, () => new AboutPageView());
                
                // List-item view types are filled with a count of 8; the command view types
                // further down use 1.
                f.Register(typeof(GestureIntent), null, () => new IntentItemView());
                f.Fill(new VmViewTag(typeof(GestureIntent), null), 8);
                await Task.Yield();
                f.Register(typeof(TriggerDefViewModel), null, () => new TriggerDefItemView());
                f.Fill(new VmViewTag(typeof(TriggerDefViewModel), null), 8);
                await Task.Yield();

                f.Register(typeof(BaseTargetItemViewModel), null, () => new TargetItemView());
                f.Fill(new VmViewTag(typeof(BaseTargetItemViewModel), null), 8);
                await Task.Yield();

                f.Register(typeof(TargetItemGroupViewModel), null, () => new TargetItemGroupView());
                f.Register(typeof(TargetItemHeaderViewModel), null, () => new TargetItemHeaderView());
                
                f.Register(typeof(SendKeysCommand), null, () => new SendKeysCommandView());
                f.Fill(new VmViewTag(typeof(SendKeysCommand), null), 1);
                await Task.Yield();
                f.Register(typeof(CmdCommand), null, () => new CmdCommandView());
                f.Fill(new VmViewTag(typeof(CmdCommand), null), 1);
                await Task.Yield();
                f.Register(typeof(WindowControlCommand), null, () => new WindowControlCommandView());
                f.Fill(new VmViewTag(typeof(WindowControlCommand), null), 1);
                await Task.Yield();
                f.Register(typeof(ScriptCommand), null, () => new ScriptCommandView());
                f.Fill(new VmViewTag(typeof(ScriptCommand), null), 1);
                await Task.Yield();
                f.Register(typeof(RunAppCommand), null, () => new RunAppCommandView());
                f.Fill(new VmViewTag(typeof(RunAppCommand), null), 1);
                await Task.Yield();
                f.Register(typeof(WebSearchCommand), null, () => new WebSearchCommandView());
                f.Fill(new VmViewTag(typeof(WebSearchCommand), null), 1);
                await Task.Yield();
                f.Register(typeof(MenuCommand), null, () => new MenuCommandView());
                f.Fill(new VmViewTag(typeof(MenuCommand), null), 1);
                
                // Retained here is paired with Release in OnClosed.
                DataContext = new SettingsPageViewModel().Retained();
                // Applies a page name that was set before the DataContext existed.
                ActivePage = _activePage;
                await Task.Yield();
                // The cover element from the window template is removed once setup is done; its
                // parent must be a Grid or the cast throws.
                var cover = (UIElement) Template.FindName("cover", this);
                ((Grid) VisualTreeHelper.GetParent(cover)).Children.Remove(cover);
                Task.Run(() => { Thread.Sleep(100); GC.Collect(); });
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The maximize button is removed by clearing the WS_MAXIMIZEBOX bit in GWL_STYLE; the
            // HWND only exists from OnSourceInitialized on.
            nint hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            const int intMask = ~(int)PInvoke.User32.WindowStyles.WS_MAXIMIZEBOX;
            unchecked
            {
                var style = PInvoke.User32.GetWindowLong(hWnd, PInvoke.User32.WindowLongIndexFlags.GWL_STYLE);
                PInvoke.User32.SetWindowLong(hWnd, PInvoke.User32.WindowLongIndexFlags.GWL_STYLE, (PInvoke.User32.SetWindowLongFlags)(style & intMask));
            }
        }

        protected override async void OnClosed(EventArgs e)
        {
            // The view model is read before base.OnClosed runs. It is null if the window closes
            // before Loaded assigned it, which is why Release uses the null-conditional operator.
            var vm = (SettingsPageViewModel)DataContext;
            base.OnClosed(e);
            vm?.Release();
        }

        private void AppIconMouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Posting WM_SYSCOMMAND with SC_KEYMENU and a space as lParam opens the window's
            // system menu, as Alt+Space does.
            PInvoke.User32.PostMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, PInvoke.User32.WindowMessage.WM_SYSCOMMAND, new IntPtr((int)PInvoke.User32.SysCommands.SC_KEYMENU), new IntPtr(' '));
        }
        
        private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
        private void PrefWindow_OnDpiChanged(object sender, DpiChangedEventArgs e)
        {
            // The glass frame's top edge scales with DPI: at 150% scaling DpiScaleY is 1.5, which
            // gives 54.
            _winChrome.GlassFrameThickness = new Thickness(0, e.NewDpi.DpiScaleY*36, 0, 0);
        }
        private void Export_OnClick(object sender, RoutedEventArgs e)
        {
            var f = new SaveFileDialog();
            // The suggested file name is WG_ followed by the Windows user name, and the dialog
            // appends .wg28bw.
            f.FileName = "WG_" + Environment.UserName;
            f.DefaultExt = ".wg28bw";
            f.OverwritePrompt = true;
            f.AddExtension = true;
            f.Filter = "WGestures 2 Backup (.wg28bw)|*.wg28bw"; // Filter files by extension
            f.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var r = f.ShowDialog(this);
            if (r == true)
            {
                try
                {
                    var dir = SettingsStorage.DataDir;
                    string p = f.FileName;
                    // ZipFile.CreateFromDirectory throws if the target file already exists, so an
                    // overwrite the user confirmed is carried out by deleting the file first.
                    if (File.Exists(p)) File.Delete(p);
                    // Gestures and settings are saved before the data directory is zipped.
                    SettingsStorage.SaveGestures(null, null);
                    SettingsStorage.SaveSettings(null, null);
                    SettingsStorage.WriteVersionFile(Path.Combine(SettingsStorage.DataDir, "Version"));
                    // Because includeBaseDirectory is false, entries sit at the archive root,
                    // which is where Import reads Version, the settings file and the gesture file.
                    ZipFile.CreateFromDirectory(dir, p, CompressionLevel.Fastest, false);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(LangDict.Shared.Get("Error_Export", ex.Message), LangDict.Shared.Get("Error"));
                }
            }
        }

        
        private void Import_OnClick(object sender, RoutedEventArgs e)
        {
            var f = new OpenFileDialog();
            // Accepts three backup extensions, while Export writes only .wg28bw.
            f.Filter = "WGestures 2 Backup (.wg2bw;.wg27bw;.wg28bw)|*.wg2bw;*.wg27bw;*.wg28bw"; // Filter files by extension
            f.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var r = f.ShowDialog();
            if (r == true)
            {
                // Each import unpacks into a fresh GUID-named temp folder, so repeated imports
                // never collide with earlier extractions; the folder is deleted afterwards.
                string unzipTo = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
                try
                {
                    ZipFile.ExtractToDirectory(f.FileName, unzipTo);
                    // Compatibility is checked before anything is loaded, so an exception here
                    // leaves the current settings and gestures untouched.
                    SettingsStorage.CheckCompatibility(Path.Combine(unzipTo, "Version"));
                    // Settings are loaded before gestures are read, so an exception from
                    // ReadGestures arrives after AppSettings.Instance() has already been loaded.
                    SettingsStorage.LoadSettings(AppSettings.Instance(), Path.Combine(unzipTo, SettingsStorage.SETTING_FILE));
                    AppHost.Instance.platform.CurrentItem.Value = SettingsStorage.ReadGestures(Path.Combine(unzipTo, SettingsStorage.GESTURE_FILE));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(LangDict.Shared.Get("Error_Import", ex.Message), LangDict.Shared.Get("Error"));
                }
                finally
                {
                    // Runs on both success and failure; the existence check covers an extraction
                    // that failed before the folder was created.
                    if (Directory.Exists(unzipTo)) Directory.Delete(unzipTo, true);
                }
            }
        }
        private void Reset_OnClick(object sender, RoutedEventArgs e)
        {
            // The native message box is modal to this window. Only Cancel aborts; any other result
            // goes on with the reset.
            if (PInvoke.User32.MessageBox(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                    LangDict.Shared.Get("ResetAlert"), "WGestures",
                    PInvoke.User32.MessageBoxOptions.MB_ICONQUESTION | PInvoke.User32.MessageBoxOptions.MB_OKCANCEL)
                == PInvoke.User32.MessageBoxResult.IDCANCEL)
                return;
            // These are the paths of the bundled gesture file, the settings file and a JSON string
            // dictionary, built from string-table entries.
            string gstFile = AppEnvironment.GetResourcePath(global::Resources.StringTable.Text234(), global::Resources.StringTable.Text228(), global::Resources.StringTable.Text208());
            string settingFile = AppEnvironment.GetResourcePath(global::Resources.StringTable.Text232(), global::Resources.StringTable.Text228(), global::Resources.StringTable.Text208());
            using (var stm = File.OpenText(AppEnvironment.GetResourcePath(global::Resources.StringTable.Text236(), global::Resources.StringTable.Text228(), global::Resources.StringTable.Text208())))
            using (var reader = new JsonTextReader(stm))
            {
                SettingsStorage.LoadSettings(AppSettings.Instance(), settingFile);
                var gestures = SettingsStorage.ReadGestures(gstFile);
                // A LangDict named bootstrap is built from the JSON object;
                // DefaultContractResolver keeps the dictionary keys exactly as they are written.
                var dict = new LangDict("bootstrap",
                    JsonSerializer.Create(new JsonSerializerSettings()
                    {
                        ContractResolver = new DefaultContractResolver()
                    }).Deserialize<Dictionary<string, string>>(reader)!);
                // Each intent name in the default gestures is used as a key into that dictionary
                // and replaced by the value it finds.
                foreach (var target in gestures.AllTargets())
                    foreach (var intent in target.Intents)
                        intent.Name.Value = dict.Get(intent.Name.Value);
                // Replaces the live gesture set with the defaults, as Import does.
                AppHost.Instance.platform.CurrentItem.Value = gestures;
            }
        }

        
        private void ShowLicense_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            SettingsPageViewModel vm = (SettingsPageViewModel)DataContext;
            // FindIndex returns -1 when no child is an AboutPageViewModel, and that -1 is then
            // assigned as the index.
            vm.SelectedIndex.Value = vm.Children.FindIndex(o => o is AboutPageViewModel);
        }

        private void OpenHomepage_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // UseShellExecute is set so the URL opens through the shell's default handler; without
            // it, Process.Start cannot start a URL.
            Process.Start(new ProcessStartInfo(ProjectLinks.GITHUB){UseShellExecute = true});
        }
    }
}
