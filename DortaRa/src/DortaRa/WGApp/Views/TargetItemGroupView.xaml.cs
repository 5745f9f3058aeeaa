/*
 * Group header in the target tree. Its expander is bound two-way to the enclosing TreeViewItem's
 * IsExpanded. The label shows the group's Title, and the label's text is passed to UserRename when
 * it loses focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// TargetItemGroupView.xaml 的交互逻辑
    /// </summary>
    partial class TargetItemGroupView : VmUserControl<TargetItemGroupViewModel>
    {
        public TargetItemGroupView()
        {
            InitializeComponent();
            lbName.LostFocus += (o, e) =>
            {
                Vm?.UserRename((string)lbName.Content);
            };
        }

        protected override void OnRefresh(Action<IDisposable> d)
        {
            var parentItem = this.FindAncestor<TreeViewItem>();
            
            // Binds to the TreeViewItem found at refresh time. OnReset clears the binding, so a
            // recycled view does not stay tied to its old item.
            Expander.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(TreeViewItem.IsExpanded)){Source=parentItem, Mode=BindingMode.TwoWay});

            // The subscription is handed to d, which owns its disposal.
            d.Invoke(Vm.Title.Subscribe(s =>
            {
                lbName.Content = s;
            }));
        }

        protected override void OnReset()
        {
            BindingOperations.ClearBinding(Expander, ToggleButton.IsCheckedProperty);
        }
    }
}
