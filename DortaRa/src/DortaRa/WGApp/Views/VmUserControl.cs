/*
 * Base for controls driven by a view model taken from DataContext. The non-generic class sends
 * every DataContext change to the instance. The generic class turns those changes, and
 * Loaded/Unloaded, into paired Reset and Refresh calls: subclasses build in OnRefresh and tear
 * down in OnReset. Refresh runs only while the control is loaded with a non-null Vm, and
 * disposables registered during OnRefresh are kept until the next Reset.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NLog;
using DortaRa.StdEx;
using Logger = NLog.Logger;
using static System.Windows.FrameworkPropertyMetadataOptions;
namespace DortaRa.WGApp.Views
{

    public abstract class VmUserControl: HitBorder
    {
        static VmUserControl()
        {
            // Overriding the metadata attaches the change callback to the inherited DataContext
            // property once, for every subclass.
            DataContextProperty.OverrideMetadata(typeof(VmUserControl),
                new FrameworkPropertyMetadata(OnDataContextChanged));
        }

        protected VmUserControl()
        {
        }


        private static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VmUserControl)d).OnDataContextChanged(d, e);
        }

        protected abstract void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e);
    }

    public class VmUserControl<VM> : VmUserControl where VM: class
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();
        private VM _vm;
        private Action<IDisposable> _add;
        private bool _loaded = false;
        private bool _isRefreshing = false;
        private List<IDisposable> _toReset = new();


        public VmUserControl()
        {
            Loaded += _onLoaded;
            Unloaded += _onUnloaded;

            // Disposables handed over while OnRefresh runs are held until the next Reset. Any
            // handed over at another time are disposed at once, because no Reset would release
            // them.
            _add = (d) =>
            {
                if(_isRefreshing)
                {
                    _toReset.Add(d);
                    return;
                }
                d.Dispose();
            };
        }

        protected virtual void OnVmChanged()
        { }

        protected override void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(_log.IsTraceEnabled) _log.Trace("{e.OldValue} ===> {e.NewValue}", e.OldValue, e.NewValue);

            // Teardown runs before Vm changes, so OnReset still sees the old view model.
            Reset();


            // WPF passes this sentinel when a recycled or detached container loses its item, and
            // it is treated as having no view model.
            if(ReferenceEquals(e.NewValue, BindingOperations.DisconnectedSource))
            {
                Vm = default;
            }
            else
            {
                Vm = (VM)e.NewValue;
            }

            if (_loaded && Vm != null)
            {
                Refresh();
            }
        }

        private void _onLoaded(object sender, RoutedEventArgs args)
        {
            if(_log.IsTraceEnabled) _log.Trace("Vm={Vm}: Parent={Parent}, VisualParent={VisualParent}", this.Vm, Parent, VisualParent);
            OnLoaded();
        }


        private void _onUnloaded(object sender, RoutedEventArgs args)
        {
            // An Unloaded that arrives without a Loaded before it is ignored.
            if(_loaded)
                OnUnloaded();
        }

        protected virtual void OnLoaded()
        {
            _loaded = true;
            _log.Trace("Vm={Vm}", this.Vm);
            if (Vm != null)
                doRefresh();
        }

        protected virtual void OnUnloaded()
        {
            _loaded = false;
            _log.Trace("Vm={Vm}", this.Vm);
            Reset();
        }

        public void Reset()
        {
            // Cleared first, so a disposable given to the add callback during a Reset is disposed
            // at once.
            _isRefreshing = false;
            
            if (_toReset.Count > 0)
            {
                // The list is copied and cleared before anything is disposed, so a nested Reset
                // started by a Dispose finds the list empty and nothing is disposed twice.
                using var toDisposeArr = ArrayPool<IDisposable>.Shared.RentCopy(_toReset);
                _toReset.Clear();
                foreach (var disposable in toDisposeArr)
                    disposable.Dispose();
            }

            OnReset();
        }

        public void Refresh()
        {
            // Throws when unloaded or without a Vm; internal callers check these conditions before
            // calling.
            if (_loaded == false || Vm == null)
                throw new InvalidOperationException("You can only Refresh a Loaded VmUserControl with a non-null Vm.");
            
            doRefresh();
        }

        protected virtual void OnRefresh(Action<IDisposable> d) { }
        protected virtual void OnReset() { }

        private void doRefresh()
        {
            // Resetting before building means every refresh starts from a torn-down state, so
            // repeated Refresh calls never stack up subscriptions.
            Reset();
            _isRefreshing = true;
            OnRefresh(_add);
            _isRefreshing = false;
        }

        public VM Vm
        {
            get => _vm;
            private set
            {
                // Only a change to a different reference counts, so setting the same view model
                // again does not call OnVmChanged.
                if (ReferenceEquals(_vm, value))
                {
                    return;
                }

                _vm = value;
                OnVmChanged();
            }
        }
    }
}
