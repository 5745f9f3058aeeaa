using System.Windows;
using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a ScriptCommand: the script.
    /// </summary>
    partial class ScriptCommandView : UserControl
    {
        public ScriptCommandView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The log window shows what scripts write with WG.Log while it is open.
        /// </summary>
        void ShowLog_OnClick(object sender, RoutedEventArgs e)
        {
            ScriptLogWindow.Open(Window.GetWindow(this));
        }
    }
}
