/*
 * Runs the remove command only after a press and a release both land on the Remove element,
 * marking each event handled so neither reaches the item beneath.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Interaction logic for ItemHoverView.xaml
    /// </summary>
    public partial class ItemHoverView : DockPanel
    {
        /// <summary>
        /// Set by the press and cleared by the release, so a release without a matching press here
        /// does nothing.
        /// </summary>
        private bool _mouseDown;
        public ItemHoverView()
        {
            InitializeComponent();
        }

        private void Remove_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDown = true;
            e.Handled = true;
        }

        private void Remove_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if(_mouseDown)
            {
                _mouseDown = false;
                e.Handled = true;
                GestureListPageView.RemoveItemCommand.Execute(null, this);
            }
        }
    }
}
