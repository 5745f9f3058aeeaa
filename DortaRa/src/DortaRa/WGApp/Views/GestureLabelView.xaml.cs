using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// A still copy of the gesture name label, for previewing its colours. Bg's background is its
    /// own brush, which the owner recolours.
    /// </summary>
    public partial class GestureLabelView : UserControl
    {
        public GestureLabelView()
        {
            InitializeComponent();
        }
    }
}
