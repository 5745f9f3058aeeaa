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
    }
}
