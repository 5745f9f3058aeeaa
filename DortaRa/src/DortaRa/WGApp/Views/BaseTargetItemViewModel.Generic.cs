/*
 * Gives subclasses a Target typed as their specific gesture group by casting the base view model's
 * stored target.
 */
using Recognition;

namespace DortaRa.WGApp.Views
{
    internal abstract class BaseTargetItemViewModel<T>: BaseTargetItemViewModel where T : GestureGroup
    {
        public new T Target => (T)base.Target;
        protected BaseTargetItemViewModel(T target) : base(target)
        {
        }
    }
}
