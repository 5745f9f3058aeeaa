using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a CmdCommand: the command line and its options.
    /// </summary>
    partial class CmdCommandView : UserControl
    {
        public CmdCommandView()
        {
            InitializeComponent();
        }
    }
}
