using System.Windows;
using System.Windows.Input;
using DortaRa.I18N;
using MenuItem = System.Windows.Controls.MenuItem;
using Window = System.Windows.Window;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// TargetItemHeaderView.xaml 的交互逻辑
    /// </summary>
    partial class TargetItemHeaderView : VmUserControl<TargetItemHeaderViewModel>
    {
        public TargetItemHeaderView()
        {
            InitializeComponent();
        }

        private void RequestAdd_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before opening the dialog so the menu does not process the same press
            // as well.
            e.Handled = true;

            var vm = ((FrameworkElement)e.OriginalSource).DataContext as TargetItemHeaderViewModel;
            // A child type that accepts group view models adds a group straight away, with no
            // picker and no path or name.
            if(vm.ChildType.IsAssignableFrom(typeof(TargetItemGroupViewModel)))
            {
                vm.RequestAdd.OnNext((vm, null));
                return;
            }

            var picker = new TargetPickerWindow() {Owner = Window.GetWindow(this)};
            // Returns only after the modal picker closes; a cancel or close adds nothing.
            var ok = picker.ShowDialog();
            if(ok != true)
                return;

            var createInfo = picker.Result;
            var path = createInfo.path;
            var name = createInfo.name;

            // Sent on this view's Vm subject, with the item's own view model as the first value.
            Vm.RequestAdd.OnNext((vm,(path, name)));
        }

        // MenuItem stupidly stacks context menu layers, thus subsequent OS mouseDown events are chained to parent contextMenu
        // causing parent contextMenu item triggered after our child (when user clicked parent)
        // so we have to mark this event handled
        private void UIElement_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
