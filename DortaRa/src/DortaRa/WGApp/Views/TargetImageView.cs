/*
 * Shows an icon for a gesture target, from either a GestureGroup set through the Target property
 * or a raw path string set through TargetPath. Config, desktop and taskbar targets use bundled
 * images, which are created once in static fields and shared by every instance. Path targets are
 * looked up on one shared scheduler. A path that is not rooted is resolved as a package app, and a
 * file path falls back to its shell icon. Each new load cancels the previous one, so a slow
 * earlier lookup cannot overwrite a newer icon. OnRender paints a gray backdrop behind package app
 * icons.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using Automation;
using Recognition;
using DortaRa.StdEx;
using Window = System.Windows.Window;

namespace DortaRa.WGApp.Views
{
    class TargetImageView : Image
    {
        private static ImageSource DeskIcon, TaskBarIcon, AppIcon, MissingIcon;

        private static SingleThreadScheduler _worker;

        /// <summary>
        /// Created on first use and shared by every instance, so all icon lookups are queued on the
        /// same scheduler.
        /// </summary>
        static SingleThreadScheduler Worker => _worker ??= new SingleThreadScheduler(1);

        /// <summary>
        /// Belongs to the lookup in flight. It is replaced or cleared on every load, so a result
        /// finishing after a newer load is discarded.
        /// </summary>
        private CancellationTokenSource _curToken;

        /// <summary>
        /// This is not an Image property. OnRender reads it to fill the area behind the icon.
        /// </summary>
        private Brush Background { get; set; }


        /// <summary>
        /// Any change of Target reloads the icon from the new value.
        /// </summary>
        public static DependencyProperty TargetProperty = DependencyProperty.Register(nameof(Target), typeof(GestureGroup), typeof(TargetImageView), new PropertyMetadata(targetChanged));


        public GestureGroup Target
        {
            get { return (GestureGroup) GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }


        private string _targetPath;
        public string TargetPath
        {
            set
            {
                // Skips reassigning the same path, which would otherwise cancel and restart an
                // identical lookup.
                if(_targetPath == value)
                    return;
                _targetPath = value;
                load(_targetPath);
            }
            get => _targetPath;
        }

        private static void targetChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ((TargetImageView)o).load(e.NewValue);
            }
            catch(TaskCanceledException){}
        }

        private async Task load(object target)
        {
            // Cancelling makes an earlier LoadAppIconAsync throw after its lookup instead of
            // returning, so its Source assignment never runs.
            _curToken?.Cancel();
            _curToken?.Dispose();
            
            Source = null;
            // isUwp reads _targetPath, which the TargetPath setter has already updated before
            // calling load.
            Background = isUwp() ? Brushes.LightSlateGray : null;
            _curToken = null;

            // A string matches none of the branches below, so after its lookup only the
            // missing-icon check applies.
            if(target is string path)
            {
                // ConfigureAwait(true) resumes on the UI thread, where Source may be set.
                Source = await LoadAppIconAsync(path, (_curToken = new CancellationTokenSource()).Token).ConfigureAwait(true);
            }
            
            if(target is PathTarget app)
            {
                Source = await LoadAppIconAsync(app.Path.Value, (_curToken = new CancellationTokenSource()).Token).ConfigureAwait(true);
            }
            else if(target is GeneralConfig)
            {
                Source = AppIcon ?? (AppIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/icon.ico")));
            }
            else if(target is WinDesktopTarget)
            {
                Source = DeskIcon ?? (DeskIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/desktop.png")));
            }
            else if(target is WinTaskbarTarget)
            {
                Source = TaskBarIcon ?? (TaskBarIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/taskbar.png")));
            }

            // Covers null targets, unhandled target types, and lookups that found nothing.
            if(Source == null)
            {
                Source = MissingIcon ?? (MissingIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/unknown.png")));  
            }
        }

        private bool isUwp()
        {
            // A path set directly takes precedence over the Target object's path.
            var path = _targetPath ?? (Target as PathTarget)?.Path.Value;
            if(path == null)
                return false;
            // A rooted path such as C:\x.exe counts as a file. Anything else is treated as a
            // package app id.
            return !System.IO.Path.IsPathRooted(path);
        }
        
        /// <summary>
        /// The token only stops work that has not started on the worker; a lookup already running
        /// completes anyway, but its result is dropped if the token was cancelled meanwhile.
        /// </summary>
        private static async Task<ImageSource> LoadAppIconAsync(string path, CancellationToken token) 
        {
            // If the token is already cancelled before the work starts, the task never runs and
            // the await throws.
            var found = await Task.Factory.StartNew(() =>
            {
                ImageSource ret = null;
                if(!Path.IsPathRooted(path))
                {
                    var aumid = "";
                    string app = null;
                    // The part before the last '!' is looked up as a package family, and the part
                    // after it is matched against app display names. Without a '!', app stays
                    // null.
                    var i = path.LastIndexOf('!');
                    if(i >= 0)
                    {
                        path.SplitAt(i, out var head, out var tail);
                        aumid = head.ToString();
                        app = tail.ToString();
                    }
                    else
                        aumid = path;
                    WindowUtilities.AppPackage package = null;
                    var fullNames = WindowUtilities.AppPackage.GetPackageFullNamesByFamily(aumid);
                    // Only the first full name returned for the family is used.
                    if(fullNames.Length != 0)
                        package = WindowUtilities.AppPackage.FromFullName(fullNames[0]);
                    var packageApp = package?.Applications.FirstOrDefault(application => application.AppDisplayName == app);
                    // Takes the first non-null image file name in this order, falling back to the
                    // package description.
                    var icon = packageApp?.Square71Logo ?? packageApp?.WideLogo
                                               ?? packageApp?.SplashScreen
                                               ?? packageApp?.AppLogo ?? packageApp?.Square150Logo
                                               ?? packageApp?.Square44Logo ?? package?.Description;
                    if(icon != null)
                    {
                        // When icon is non-null, package is non-null too, because every candidate
                        // in the chain comes from package or its apps.
                        var file = package.FindLatestSuffixedFile(icon);
                        if(file != null && File.Exists(file))
                        {
                            try
                            {
                                var image = new BitmapImage();
                                image.BeginInit();
                                image.UriSource = new Uri(file);
                                image.EndInit();
                                ret = image;
                            }
                            catch(Exception e)
                            {
                                // The failure is only logged. ret stays null, so the shell icon
                                // check below still runs.
                                Console.Error.WriteLine(e);
                            }
                        }
                    }
                }

                // Also reached for rooted paths, and for package ids whose logo lookup failed.
                if(ret == null && File.Exists(path))
                {
                    using var icon = ShellIcon.GetIcon(path, ShellIconSize.SmallIcon);
                    ret = icon?.ToImageSource();
                }

                // Freezing lets an image built on the worker thread be used by the UI thread.
                ret?.Freeze();
                return ret;
            }, token, TaskCreationOptions.None, Worker).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            return found;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A null brush draws nothing, so only package app icons get a backdrop.
            dc.DrawRectangle(Background, null, new Rect(new Point(0, 0), RenderSize));
            base.OnRender(dc);
        }
    }
}
