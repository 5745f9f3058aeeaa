using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Asks for an application: the path of its program and the name to show for it.
    /// </summary>
    partial class TargetPickerWindow : Window
    {
        public TargetPickerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts from an application already chosen, to point it at another program.
        /// </summary>
        public TargetPickerWindow((string path, string name) initial) : this()
        {
            txtPath.Text = initial.path;
            txtName.Text = initial.name;
        }

        /// <summary>
        /// The path and the name as entered, trimmed; an empty name leaves the name to be taken
        /// from the program.
        /// </summary>
        public (string path, string name) Result => (txtPath.Text.Trim(), txtName.Text.Trim());

        void Browse_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "*.exe|*.exe|*.*|*.*",
                FileName = txtPath.Text,
            };
            if (dlg.ShowDialog(this) == true)
                txtPath.Text = dlg.FileName;
        }

        void TxtPath_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            btnOk.IsEnabled = txtPath.Text.Trim().Length > 0;
        }

        void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
