/*
 * Hosts a view model whose concrete view is chosen at run time by VmViewFactory.Shared.
 * VmFactoryView borrows a view on each refresh, binds it through DataContext and returns it on
 * reset. VmViewportAwareFactory does the same, but only while it overlaps the visible area of its
 * enclosing ScrollViewer. VmCachedFactoryView instead keeps one view per view-model type in a
 * Grid, rebinds and shows only the current one, and returns all of them to the factory when
 * unloaded.
 */
using System;
using System.Collections.Generic;
using NLog;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using Logger = NLog.Logger;
using System.Windows;
using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    public class VmFactoryView: VmUserControl<object>
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();
        private static int nextId = 0;
        public string Id => $"{id}";

        /// <summary>
        /// Each instance takes the next value of the static counter; this number appears in trace
        /// output and in ToString.
        /// </summary>
        private int id = nextId++;
        public VmFactoryView()
        {
            _log.Trace("{id} ctor");
        }

        /// <summary>
        /// The view currently borrowed from the factory, or null while none is attached. It must go
        /// back through ReturnView on reset.
        /// </summary>
        private Tagged<VmViewTag, object>? vi;
        protected override void OnRefresh(Action<IDisposable> d)
        {
            _log.Trace("{id}:{Vm}", id, Vm);
            var factory = VmViewFactory.Shared;
            vi = factory.GetView(Vm);            // decide which view to use
            // vi is a nullable wrapper, so the first Value unwraps it and the second gives the
            // view object.
            var viewInstance = (FrameworkElement)vi.Value.Value;
            viewInstance.DataContext = Vm;                       // [bind] vm & view
            this.Child = viewInstance;                           // attach it!
        }

        protected override void OnReset()
        {
            _log.Trace("{id}:{Vm}", id, Vm);
            // The child is detached before the view is returned, so the view has no parent here
            // when the factory hands it out again.
            Child = null;                              // detach!
            if (vi.Let(out var view))
            {
                VmViewFactory.Shared.ReturnView(view);
            }

            vi = null;
        }

    

        public override string ToString()
        {
            return $"VmFactoryView[{id}]";
        }
    }

    public class VmViewportAwareFactory: VmFactoryView
    {
        private ScrollViewer _scroll;
        private bool _viewable;
        /// <summary>
        /// The handler is kept in a field so that the same delegate is added in OnLoaded and
        /// removed in OnUnloaded.
        /// </summary>
        private readonly ScrollChangedEventHandler _onScrollChanged;

        public VmViewportAwareFactory()
        {
            _onScrollChanged = OnScrollChanged;
        }

        protected override void OnLoaded()
        {
            _scroll = this.FindAncestor<ScrollViewer>();
            _scroll.ScrollChanged += _onScrollChanged;
            // _viewable is false while base.OnLoaded runs, so its refresh is stopped by OnRefresh
            // below. checkViewable then builds the view only if the control is really on screen.
            _viewable = false;
            base.OnLoaded();
            checkViewable();
        }

        protected override void OnUnloaded()
        {
            _scroll.ScrollChanged -= _onScrollChanged;
            // Set before base.OnUnloaded, which calls Reset and returns the view.
            _viewable = false;
            base.OnUnloaded();
            _scroll = null;
        }
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            checkViewable();
        }
        private void checkViewable()
        {
            if(!IsDescendantOf(_scroll)) return;
            // Our bounds are mapped into the ScrollViewer's coordinates and tested against its
            // rendered area. For example, with a viewer 300 high, a 40-high item at Y 350 spans
            // 350 to 390, misses 0 to 300, and counts as hidden.
            var bounds = TransformToAncestor(_scroll).TransformBounds(new Rect(RenderSize));
            var vis = new Rect(_scroll.RenderSize).IntersectsWith(bounds);
            if(_viewable != vis)
            {
                _viewable = vis;
                // While keyboard focus is inside, the flag still changes, but the view is neither
                // built nor torn down, so focused content survives being scrolled out of sight.
                if(!IsKeyboardFocusWithin)
                {
                    // Without a Vm there is nothing to build yet; the Vm's arrival refreshes.
                    if(vis) { if(Vm != null) Refresh(); }
                    else Reset();
                }
            }
        }
        protected override void OnRefresh(Action<IDisposable> d)
        {
            if(!_viewable) return;
            base.OnRefresh(d);
        }
    }

    public class VmCachedFactoryView: VmUserControl<object>
    {
        private readonly Grid _holder;
        public UIElement? View { get; private set; } = null;
        /// <summary>
        /// One factory view per view-model type, kept for as long as the control stays loaded.
        /// </summary>
        private readonly Dictionary<Type, Tagged<VmViewTag, object>> _map = new();

        public VmCachedFactoryView()
        {
            Child = _holder = new Grid();
        }

        protected override void OnRefresh(Action<IDisposable> d)
        {
            // Example: a Vm of type A, then B, then A again. A's view is created once, B's view is
            // added beside it, and the third refresh only rebinds A's view and shows it.
            if(!_map.TryGetValue(Vm.GetType(), out var vi))
            {
                vi = VmViewFactory.Shared.GetView(Vm);
                _map.Add(Vm.GetType(), vi);
                var viewInstance = (FrameworkElement)vi.Value;
                viewInstance.DataContext = Vm;
                _holder.Children.Add(viewInstance);
            }
            else
            {
                ((FrameworkElement)vi.Value).DataContext = Vm;
            }

            View = (UIElement) vi.Value;
            
            // Exactly the view that matches the current Vm's type is visible; every other cached
            // view is collapsed.
            foreach (var pair in _map)
            {
                ((UIElement)pair.Value.Value).SetValue(VisibilityProperty, pair.Value == vi ? Visibility.Visible : Visibility.Collapsed);
            }
        }
        /// <summary>
        /// Views stay in the holder on reset; they are only hidden, so the next refresh can reuse
        /// them.
        /// </summary>
        protected override void OnReset()
        {
            base.OnReset();
            View = null;
            foreach (var pair in _map)
            {
                ((UIElement)pair.Value.Value).SetValue(VisibilityProperty, Visibility.Collapsed);
            }
        }
        protected override void OnUnloaded()
        {
            // base.OnUnloaded already runs Reset, so the views are collapsed before they are
            // detached, unbound and returned. Clearing the map makes the next load build new
            // views.
            base.OnUnloaded();
            View = null;
            _holder.Children.Clear();
            foreach (var pair in _map)
            {
                ((FrameworkElement)pair.Value.Value).DataContext = null;
                VmViewFactory.Shared.Return(pair.Value);
            }
            _map.Clear();
        }
    }
}
