/*
 * A base view model that stores one reactive property cell per caller member name, created lazily
 * in a dictionary, and keeps a sorted set of component objects it has retained. Each cell reports
 * changes to changeHandler: a SubscriberChanged report retains a new RcObject value as a component
 * and releases the old one, while a ValueChanged report raises PropertyChanged under the property
 * name. When RcDidClear runs, every cell is completed and every component is released before the
 * base clear.
 */
using System;
using System.Collections.Generic;
using DortaRa.RxEx;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;

namespace DortaRa.Mvvm
{
    public abstract class RcViewModel : RcObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Both backing fields stay null until first needed, so RemoveComp and RcDidClear test them
        /// directly to avoid allocating.
        /// </summary>
        SortedSet<object> _comps = null;
        Dictionary<string, object> _cells = null;


        /// <summary>
        /// The set uses the default comparer for object, so components must be orderable that way;
        /// that order also fixes the reverse release order in RcDidClear.
        /// </summary>
        SortedSet<object>       comps => _comps ?? (_comps = new SortedSet<object>());
        Dictionary<string, object > cells => _cells ?? (_cells = new Dictionary<string, object>(4));
        public object Context { get; set; }


        protected RcViewModel()
        {
            this.ReleaseLater();
        }

        protected RxProp<T> Get<T>(bool create, [CallerMemberName] string name = null)
        {
            // TryGetValue runs first and fills cell; a cell is created only when missing and
            // create is true, otherwise a missing name yields null.
            if (!cells.TryGetValue(name, out var cell) & create)
            {
                // The lambda captures name so that change reports from this cell raise
                // PropertyChanged for the right property.
                cells[name] = cell = new RxProp<T>((p, old, @new, type) => changeHandler(p, name, old, @new, type));
            }
            return (RxProp<T>) cell;
        }

        /// <summary>
        /// Reads without allocating the dictionary; returns null when no cell exists, and the cast
        /// throws if the cell was created with another T.
        /// </summary>
        protected RxProp<T> Get<T>([CallerMemberName] string name = null) => (RxProp<T>) _cells?.GetValueOrDefault(name);


        /// <summary>
        /// Creates the cell on demand, so the first Set of a name also registers its change
        /// handler.
        /// </summary>
        protected RxProp<T> Set<T>(T value, [CallerMemberName] string name = null)
        {
            var p = Get<T>(true, name);
            p.Value = value;
            return p;
        }


        /// <summary>
        /// Returns the change type unchanged after acting on it.
        /// </summary>
        private PropChange changeHandler<T>(object sender, string name, T oldValue, T newValue, PropChange type)
        {
            if(type == PropChange.SubscriberChanged)
            {
                if (newValue is RcObject newRc)
                    AddComp(newRc);
                if (oldValue is RcObject oldRc)
                    RemoveComp(oldRc);

            }else if(type == PropChange.ValueChanged)
            {
                OnPropertyChanged(name);
            }

            return type;
        }

        
        /// <summary>
        /// Duplicates are ignored, so each component is retained once and released once; a child
        /// view model gets this as its Context.
        /// </summary>
        public void AddComp(RcObject rc)
        {
            EnsureRcNotZero();
            if (comps.Contains(rc))
                return;

            comps.Add(rc);
            if (rc is RcViewModel vm)
                vm.Context = this;

            rc.Retain();
        }

        public void RemoveComp(RcObject rc)
        {
            EnsureRcNotZero();
            // Unknown objects are ignored, which keeps Release balanced with the single Retain
            // from AddComp.
            if (_comps == null || !comps.Contains(rc))
                return;
            comps.Remove(rc);

            if (rc is RcViewModel vm)
                vm.Context = null;

            rc.Release();
        }


        /// <summary>
        /// Completes each cell before releasing components, then clears both collections and calls
        /// the base last.
        /// </summary>
        protected override void RcDidClear()
        {
            if(_cells != null)
            {
                foreach (var cell in _cells)
                    ((IComplete)cell.Value).OnCompleted();

                _cells.Clear();
            }

            if(_comps != null)
            {
                foreach (var comp in _comps.Reverse())
                {
                    if (comp is RcViewModel vm)
                        vm.Context = null;

                    (comp as RcObject)?.Release();
                }

                _comps.Clear();
            }

            base.RcDidClear();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
