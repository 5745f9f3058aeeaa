using System.Reactive.Subjects;

namespace DortaRa.RxEx
{
    /// <summary>
    /// An observable value. Subscribe delivers the current value at once, then each change; a set
    /// with a value equal to the current one changes nothing and notifies no one.
    /// </summary>
    public class RxProp<T> : IObservable<T>, IObserver<T>, IComplete, System.ComponentModel.INotifyPropertyChanged
    {
        private T _value;
        private readonly BehaviorSubject<T> _subject;
        private readonly PropChangeHandler<T> _handler;

        public RxProp() : this(default(T), null)
        {
        }

        public RxProp(T init) : this(init, null)
        {
        }

        public RxProp(PropChangeHandler<T> handler) : this(default(T), handler)
        {
        }

        public RxProp(T init, PropChangeHandler<T> handler)
        {
            _value = init;
            _subject = new BehaviorSubject<T>(init);
            _handler = handler;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                var old = _value;
                if (EqualityComparer<T>.Default.Equals(old, value))
                    return;

                _value = value;
                if (_handler != null)
                {
                    _handler(this, old, value, PropChange.SubscriberChanged);
                    _handler(this, old, value, PropChange.ValueChanged);
                }
                _subject.OnNext(value);
                PropertyChanged?.Invoke(this, ValueChangedArgs);
            }
        }

        // Bindings to Value in XAML follow changes made in code.
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private static readonly System.ComponentModel.PropertyChangedEventArgs ValueChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(Value));

        public bool IsValueEqualsDefault => EqualityComparer<T>.Default.Equals(_value, default(T));

        /// <summary>
        /// Sets the value and returns the one it replaced.
        /// </summary>
        public T Swap(T value)
        {
            var old = _value;
            Value = value;
            return old;
        }

        public bool Neq(T other) => !EqualityComparer<T>.Default.Equals(_value, other);

        public T Let(out T value)
        {
            value = _value;
            return value;
        }

        public IDisposable Subscribe(IObserver<T> observer) => _subject.Subscribe(observer);

        public void OnNext(T value) => Value = value;

        public void OnError(Exception error) => _subject.OnError(error);

        public void OnCompleted() => _subject.OnCompleted();

        public override string ToString() => _value?.ToString();
    }
}
