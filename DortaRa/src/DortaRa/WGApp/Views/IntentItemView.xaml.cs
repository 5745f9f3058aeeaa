/*
 * Code-behind for one gesture intent row. OnRefresh subscribes to the intent's gesture, command
 * description, execute flag and name, and copies each value into the thumbnail, description text,
 * flash marker and name label. An edited name is written back to the view model when the label
 * loses focus. Hovering replays the thumbnail, while leaving or resetting stops the replay.
 * Clicking the thumbnail hands this intent to the enclosing list's view model for editing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Interaction logic for IntentItemView.xaml
    /// </summary>
    internal partial class IntentItemView : VmUserControl<GestureIntent>
    {
        /// <summary>
        /// IntentsListView sets this to true when it focuses the name of a newly added intent. It
        /// is cleared once an inner TextBox loses focus.
        /// </summary>
        public bool IsFresh { get; set; } = false;

        public IntentItemView()
        {
            InitializeComponent();
            lbName.LostFocus += delegate
            {
                if(Vm != null)
                    Vm.Name.Value = (string)lbName.Content;
            };
        }

        protected override void OnRefresh(Action<IDisposable> d)
        {
            // Each subscription is handed to d instead of being stored on this control.
            d(Vm.Gesture.Subscribe(_ =>
            {
                thumbnail.Gesture = Vm.Gesture;
            }));
            d(Vm.CommandDescription.Subscribe(s =>
            {
                desc.Text = s;
            }));
            d(Vm.ExecuteOnRecognize.Subscribe(execute =>
            {
                // Hidden, unlike Collapsed, keeps the flash marker's layout space, so the row does
                // not shift.
                flash.SetValue(VisibilityProperty, BoxPool.Get(execute ? Visibility.Visible : Visibility.Hidden));
            }));
            d(Vm.Name.Subscribe(n =>
            {
                lbName.Content = n;
            }));
        }

        protected override void OnReset()
        {
            thumbnail.StopReplay();
        }

        void LbName_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TextBox)
                IsFresh = false;
        }


        private void Thumbnail_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the click as handled so that routed handlers further up do not react to it
            // too.
            e.Handled = true;
            var intentsList = this.FindAncestor<IntentsListView>();
            intentsList.Vm.OnUserEditGesture(this.Vm);
        }
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            thumbnail.Replay();
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            thumbnail.StopReplay();
        }
    }
}
