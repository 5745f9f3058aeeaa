using System.Windows;
using System.Windows.Controls;
using DortaRa.WGApp.Command;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Editor of a MenuCommand: its entries, added and removed here, the name, command type and
    /// command settings of the selected entry, and the number of columns.
    /// </summary>
    partial class MenuCommandView : UserControl
    {
        /// <summary>
        /// Picks the selected entry's command type as the gesture detail does; released when the
        /// selection moves on.
        /// </summary>
        CommandSelectorViewModel _selector;

        public MenuCommandView()
        {
            InitializeComponent();
        }

        void LbCommands_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selector?.Release();
            cbCommandType.DataContext = _selector = lbCommands.SelectedItem is MenuCommandItem item ? new CommandSelectorViewModel(item.Command) : null;
        }

        void Add_OnClick(object sender, RoutedEventArgs e)
        {
            lbCommands.SelectedItem = ((MenuCommand)DataContext).Commands.Added(new MenuCommandItem("", CommandRegistry.Instance().Create(0)));
        }

        void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            if (lbCommands.SelectedItem is MenuCommandItem item)
                ((MenuCommand)DataContext).Commands.Remove(item);
        }
    }
}
