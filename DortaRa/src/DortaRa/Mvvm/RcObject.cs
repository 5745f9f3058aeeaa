using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;

namespace DortaRa.Mvvm
{
    /// <summary>
    /// Reference-counted object. It starts with one reference, its creation reference; when the
    /// count reaches zero RcDidClear runs and Rc fires once, then completes.
    /// </summary>
    public class RcObject : IComparable
    {
        static long _lastId;
        readonly long _id = Interlocked.Increment(ref _lastId);
        int _rcValue = 1;
        bool _releaseLater;
        AsyncSubject<Unit> _rc;

        public int RcValue => _rcValue;

        /// <summary>
        /// Emits once when the object is cleared, then completes, so TakeUntil(Rc) ends there. Read
        /// after clearing, it has already fired.
        /// </summary>
        public IObservable<Unit> Rc
        {
            get
            {
                if (_rc == null)
                {
                    _rc = new AsyncSubject<Unit>();
                    if (_rcValue == 0)
                        fireRc();
                }
                return _rc;
            }
        }

        /// <summary>
        /// The first retain after ReleaseLater takes over the creation reference instead of adding
        /// one, so the new owner's Release is the last.
        /// </summary>
        public void Retain()
        {
            EnsureRcNotZero();
            if (_releaseLater)
                _releaseLater = false;
            else
                _rcValue++;
        }

        public void Release()
        {
            EnsureRcNotZero();
            if (--_rcValue == 0)
                RcDidClear();
        }

        internal void SetReleaseLater() => _releaseLater = true;

        protected virtual void RcDidClear()
        {
            if (_rc != null)
                fireRc();
        }

        void fireRc()
        {
            _rc.OnNext(Unit.Default);
            _rc.OnCompleted();
        }

        protected void EnsureRcNotZero()
        {
            if (_rcValue == 0)
                throw new ObjectDisposedException(GetType().Name, "reference count is already zero");
        }

        /// <summary>
        /// Orders by creation, so sorted sets of children keep a stable, unique order.
        /// </summary>
        public int CompareTo(object obj) => _id.CompareTo(((RcObject)obj)._id);
    }

    public static class RcObjectExtensions
    {
        public static T Retained<T>(this T @this) where T : RcObject
        {
            @this.Retain();
            return @this;
        }

        /// <summary>
        /// Hands the creation reference to whoever retains the object first; an object nobody
        /// retains keeps it and is never cleared.
        /// </summary>
        public static T ReleaseLater<T>(this T @this) where T : RcObject
        {
            @this.SetReleaseLater();
            return @this;
        }
    }
}
