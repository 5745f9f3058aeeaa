using System.Windows;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Shown after an unhandled error, before the program ends; it tells where the log of the
    /// error was written.
    /// </summary>
    public partial class ErrorWindow : Window
    {
        public ErrorWindow(string logPath)
        {
            InitializeComponent();
            txtLogPath.Text = logPath;
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
