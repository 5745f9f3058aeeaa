using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a RunAppCommand: the program, its arguments, and how a running one is found and activated.
    /// </summary>
    partial class RunAppCommandView : UserControl
    {
        public RunAppCommandView()
        {
            InitializeComponent();
        }
    }
}
