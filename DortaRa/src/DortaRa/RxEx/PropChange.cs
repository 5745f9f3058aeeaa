namespace DortaRa.RxEx
{
    /// <summary>
    /// What a set of an RxProp did, as told to its handler. A set with an equal value does not
    /// reach the handler.
    /// </summary>
    public enum PropChange
    {
        None = 0,
        ValueChanged,
        neq = ValueChanged,
        /// <summary>
        /// The value object was swapped: the handler takes over the new one and lets go of the old.
        /// It comes before ValueChanged.
        /// </summary>
        SubscriberChanged,
    }

    /// <summary>
    /// Told of each change of an RxProp before its subscribers are. The return value is not used.
    /// </summary>
    public delegate PropChange PropChangeHandler<T>(RxProp<T> sender, T oldValue, T newValue, PropChange change);
}
