/*
 * Update notice window and its view model: the window expects a NewVersionViewModel as its
 * DataContext and offers three exits, which open the releases page, skip the offered version, or
 * just close.
 */
using System.Windows;
using NLog;

namespace DortaRa.WGApp.Views
{
    class NewVersionViewModel
    {
        public string OldVersion { get; }
        public string NewVersion { get; }
        public string ChangeLog { get; }

        public NewVersionViewModel(string oldVersion, string newVersion, string changeLog)
        {
            OldVersion = oldVersion;
            NewVersion = newVersion;
            ChangeLog = changeLog;
        }
    }

    /// <summary>
    /// Interaction logic for NewVersionWindow.xaml
    /// </summary>
    public partial class NewVersionWindow : Window
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True from Loaded until Closed, so other code can tell whether the window is on screen.
        /// </summary>
        public static bool Showing;

        public NewVersionWindow()
        {
            InitializeComponent();
            Loaded += (o, e) => Showing = true;
            Closed += (o, e) => Showing = false;
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            global::App.WindowUtilities.OpenWithShell(global::Recognition.ProjectLinks.ReleasesUrl);
            Close();
        }

        private void BtnSkip_OnClick(object sender, RoutedEventArgs e)
        {   
            // Stores the offered version as the one to skip, then invokes the settings change
            // callback before closing.
            global::App.AppSettings.Instance().SkipVersion.Value = ((NewVersionViewModel)DataContext).NewVersion;
            global::App.AppSettings.Instance().ChangeCallback.Invoke();
            Close();
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
