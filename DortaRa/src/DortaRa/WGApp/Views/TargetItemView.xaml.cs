/*
 * Item view for a single target. On refresh it styles the label differently for link and normal
 * items and follows the Title. It feeds the icon either the live path of a path target or the
 * target object. Clicking the icon of a non-link app item opens a picker prefilled with the
 * current path and name. If the chosen path differs, the item is relocated through the nearest
 * TargetListViewModel above it.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App;
using Automation;
using DortaRa.I18N;
using DortaRa.Mvvm;
using DortaRa.StdEx;
using Window = System.Windows.Window;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// TargetItemView.xaml 的交互逻辑
    /// </summary>
#nullable enable
    partial class TargetItemView : VmUserControl<BaseTargetItemViewModel>
    {
        public TargetItemView()
        {
            InitializeComponent();
            lbName.LostFocus += (o, e) =>
            {
                Vm?.UserRename((string)lbName.Content);
            };
        }

        /// <summary>
        /// Boxed once, so the SetValue calls below reuse the same objects.
        /// </summary>
        private static object NormalIconWidth = 20.0;
        private static object LinkIconWidth = 20.0;

        private static object NormalMargin = new Thickness(32,0, 58, 0);
        private static object LinkMargin = new Thickness(26,0, 30, 0);
        private static object NormalFontSize = 12.0;
        private static object LinkFontSize = 10.0;

        protected override void OnRefresh(Action<IDisposable> d)
        {
            lbName.Foreground = Vm.IsLink ? Brushes.DodgerBlue : Brushes.Black;
            lbName.SetValue(MarginProperty, Vm.IsLink ? LinkMargin : NormalMargin);
            lbName.SetValue(System.Windows.Controls.Control.FontSizeProperty, Vm.IsLink ? LinkFontSize : NormalFontSize);
            lbName.SetValue(FocusableProperty, BoxPool.Get(Vm.CanRename));
            
            d.Invoke(Vm.Title.Subscribe(s =>
            {
                lbName.Content = s;
            }));

            icon.SetValue(WidthProperty, Vm.IsLink ? LinkIconWidth : NormalIconWidth);

            // The hand cursor marks exactly the items that Icon_OnMouseDown acts on.
            icon.Cursor = Vm is AppTargetItemViewModel && !Vm.IsLink ? Cursors.Hand : null;
            // Both inputs are cleared first, so an icon left over from a previously bound view
            // model is replaced.
            icon.Target = null;
            icon.TargetPath = null;
            if(Vm.Target is PathTarget pathTarget)
            {
                // Each path change reloads the icon through the TargetPath setter.
                d.Invoke(pathTarget.Path.Subscribe(p =>
                {
                    icon.TargetPath = p;
                }));
            }
            else
            {
                icon.Target = Vm.Target;
            }

            // Targets that are neither app nor special targets look up the empty key.
            showHoverBehavior.DragToolTip = LangDict.Shared.Get(Vm.Target is AppTarget ? "AppTargetItemDragTooltip" : Vm.Target is SpecialTarget ? "SpecialTargetItemDragTooltip" : "");
        }
        
        private void Icon_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(!(Vm is AppTargetItemViewModel vmTarget) || vmTarget.IsLink)
                return;

            var target = (PathTarget)vmTarget.Target;
            e.Handled = true;

            var dlg = new TargetPickerWindow((target.Path.Value, target.Name.Value)) {Owner = Window.GetWindow(this)};
            var treeViewItem = this.FindAncestor<System.Windows.Controls.TreeViewItem>();
            // The gold border marks the item being edited while the modal picker is open.
            BorderThickness = new Thickness(1);
            BorderBrush = Brushes.Gold;
            var ok = dlg.ShowDialog();
            BorderBrush = null;
            BorderThickness = (new Thickness(0));
            if(ok != true)
                return;

            var createInfo = dlg.Result;
            var path = createInfo.path;
            var name = createInfo.name;
            

            // Only a path change is acted on. A changed name alone has no effect here.
            if(path != target.Path.Value)
            {
                // If the picker returns no name, the current name is used for the title.
                var newTarget = AppTarget.Create(path, PathTarget.GetTitle(path, name ?? target.Name.Value));
                // Checks the contexts above Vm.Context and stops at the first TargetListViewModel.
                // A context that is not an RcViewModel yields null and ends the loop.
                object ancestor = Vm.Context;
                while(ancestor != null)
                {
                    ancestor = (ancestor as RcViewModel)?.Context;
                    if(ancestor is TargetListViewModel list)
                    {
                        list.UserRelocateAppTarget((AppTargetItemViewModel)Vm, newTarget);
                        break;
                    }
                }
            }
        }
    }
}
