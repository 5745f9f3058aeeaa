using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a MenuCommand: the names of its entries and the number of columns.
    /// </summary>
    partial class MenuCommandView : UserControl
    {
        public MenuCommandView()
        {
            InitializeComponent();
        }
    }
}
