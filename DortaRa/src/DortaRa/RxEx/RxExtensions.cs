using System.Reactive.Linq;

namespace DortaRa.RxEx
{
    public static class RxExtensions
    {
        public static void Invert(this RxProp<bool> p)
        {
            p.Value = !p.Value;
        }

        /// <summary>
        /// Follows the observable chosen for the latest source value, dropping the one chosen
        /// before. The selector never sees null: a null source value, or a null observable from
        /// the selector, yields default(TResult) instead.
        /// </summary>
        public static IObservable<TResult> SelectManyNullSafe<TSource, TResult>(this IObservable<TSource> source, Func<TSource, IObservable<TResult>> selector)
        {
            return source
                .Select(s => (s == null ? null : selector(s)) ?? Observable.Return(default(TResult)))
                .Switch();
        }
    }
}
