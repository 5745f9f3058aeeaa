using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a SendKeysCommand: the keys, how they are sent, and its options.
    /// </summary>
    partial class SendKeysCommandView : UserControl
    {
        public SendKeysCommandView()
        {
            InitializeComponent();
        }
        void Record_OnKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) => ((Command.SendKeysCommand)DataContext).SetRecording(e.RoutedEvent == GotKeyboardFocusEvent);
    }
}
