/*
 * A label whose text, foreground colour and foreground opacity are exposed as plain properties;
 * colour and opacity read and write the SolidColorBrush Color and Opacity properties of the
 * label's Foreground through typed setters.
 */
using System.Windows.Controls;
using System.Windows.Media;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Interaction logic for ModifierLabel.xaml
    /// </summary>
    public partial class ModifierLabel : Border
    {
        private UnsafeUnboxDpSetter<double> _opacitySetter;
        private UnsafeUnboxDpSetter<Color> _fgColorSetter;

        public string Text
        {
            get => label.Text;
            set => label.Text = value;
        }

        public Color Color
        {
            get => _fgColorSetter.Get();
            set => _fgColorSetter.Set(value);

        }
        public double LabelOpacity
        {
            get => _opacitySetter.Get();
            set => _opacitySetter.Set(value);
        }

        public ModifierLabel()
        {
            InitializeComponent();
            // The setters are built after InitializeComponent because they need the label's
            // Foreground, and the label field is only filled once the XAML is loaded.
            _fgColorSetter = new UnsafeUnboxDpSetter<Color>(label.Foreground, SolidColorBrush.ColorProperty);
            _opacitySetter = new UnsafeUnboxDpSetter<double>(label.Foreground, SolidColorBrush.OpacityProperty);
        }
    }
}
