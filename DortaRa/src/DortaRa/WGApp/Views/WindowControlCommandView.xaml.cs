using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a WindowControlCommand: what it does to the window.
    /// </summary>
    partial class WindowControlCommandView : UserControl
    {
        public WindowControlCommandView()
        {
            InitializeComponent();
        }
    }
}
