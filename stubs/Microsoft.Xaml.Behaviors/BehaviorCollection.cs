// Stand-in for the XAML Behaviors library for WPF: the collection that attaches its behaviours to its owner.
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// The behaviours of one element. Once the collection has an owner, a behaviour added to it is
    /// attached to that owner and a behaviour removed from it is detached.
    /// </summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly List<Behavior> _attached = new List<Behavior>();

        internal BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        public DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject owner)
        {
            if (ReferenceEquals(owner, AssociatedObject))
            {
                return;
            }
            if (AssociatedObject != null)
            {
                throw new InvalidOperationException("The behaviours are already attached to another element.");
            }

            AssociatedObject = owner;
            Sync();
        }

        internal void Detach()
        {
            foreach (var behavior in _attached)
            {
                behavior.Detach();
            }
            _attached.Clear();
            AssociatedObject = null;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (AssociatedObject != null)
            {
                Sync();
            }
        }

        /// <summary>
        /// Brings the attached set in line with the items: a Reset (Clear) names no old items, so
        /// the previous set is kept here rather than read from the event.
        /// </summary>
        private void Sync()
        {
            foreach (var behavior in _attached.ToList())
            {
                if (!Contains(behavior))
                {
                    behavior.Detach();
                    _attached.Remove(behavior);
                }
            }
            foreach (var behavior in this)
            {
                if (!_attached.Contains(behavior))
                {
                    behavior.Attach(AssociatedObject);
                    _attached.Add(behavior);
                }
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BehaviorCollection();
        }
    }
}
