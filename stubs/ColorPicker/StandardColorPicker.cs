// Stand-in for the ColorPicker control library for WPF: a colour picker of four RGBA sliders and a preview swatch.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ColorPicker
{
    /// <summary>
    /// Picks a colour with one slider per channel (R, G, B, A) over a swatch of the current colour.
    /// SelectedColor follows the sliders and the sliders follow SelectedColor; every change of
    /// SelectedColor raises ColorChanged.
    /// </summary>
    public class StandardColorPicker : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color),
            typeof(StandardColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public static readonly RoutedEvent ColorChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ColorChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(StandardColorPicker));

        private readonly Slider _red, _green, _blue, _alpha;
        private readonly Border _swatch;
        private bool _updatingSliders;

        /// <summary>
        /// Builds only a swatch and four 0-255 channel sliders, unlike the library's
        /// StandardColorPicker, which also has a colour square, HSV sliders and a hex box.
        /// </summary>
        public StandardColorPicker()
        {
            var grid = new Grid { Margin = new Thickness(6), Width = 220 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            _swatch = new Border { Height = 24, Margin = new Thickness(0, 0, 0, 6), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumnSpan(_swatch, 3);
            grid.Children.Add(_swatch);

            _red = AddChannel(grid, "R");
            _green = AddChannel(grid, "G");
            _blue = AddChannel(grid, "B");
            _alpha = AddChannel(grid, "A");

            Background = Brushes.White;
            Content = grid;
            ShowColor(SelectedColor);
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedEventHandler ColorChanged
        {
            add { AddHandler(ColorChangedEvent, value); }
            remove { RemoveHandler(ColorChangedEvent, value); }
        }

        private Slider AddChannel(Grid grid, string label)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            var slider = new Slider { Minimum = 0, Maximum = 255, SmallChange = 1, LargeChange = 16, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
            var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };

            slider.ValueChanged += (sender, args) =>
            {
                value.Text = ((int)args.NewValue).ToString();
                if (!_updatingSliders)
                {
                    SelectedColor = Color.FromArgb((byte)_alpha.Value, (byte)_red.Value, (byte)_green.Value, (byte)_blue.Value);
                }
            };

            Grid.SetRow(name, row);
            Grid.SetRow(slider, row);
            Grid.SetColumn(slider, 1);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 2);
            grid.Children.Add(name);
            grid.Children.Add(slider);
            grid.Children.Add(value);
            return slider;
        }

        private void ShowColor(Color color)
        {
            _updatingSliders = true;
            try
            {
                _red.Value = color.R;
                _green.Value = color.G;
                _blue.Value = color.B;
                _alpha.Value = color.A;
            }
            finally
            {
                _updatingSliders = false;
            }
            _swatch.Background = new SolidColorBrush(color);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (StandardColorPicker)d;
            picker.ShowColor((Color)e.NewValue);
            picker.RaiseEvent(new RoutedEventArgs(ColorChangedEvent, picker));
        }
    }
}
