using System.Windows;
using Recognition;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Shown while a gesture is recorded: it previews the gesture drawn so far; OK keeps it.
    /// </summary>
    partial class AddGestureWindow : Window
    {
        public AddGestureWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The gesture previewed; setting the same path again redraws it, as it grows while being
        /// recorded.
        /// </summary>
        public GesturePath? Gesture
        {
            set => thumbnail.Gesture = value!;
        }

        void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
