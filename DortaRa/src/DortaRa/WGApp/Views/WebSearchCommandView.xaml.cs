using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a WebSearchCommand: the browser and the search address.
    /// </summary>
    partial class WebSearchCommandView : UserControl
    {
        public WebSearchCommandView()
        {
            InitializeComponent();
        }
    }
}
