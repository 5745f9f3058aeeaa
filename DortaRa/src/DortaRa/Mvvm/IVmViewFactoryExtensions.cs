/*
 * Adds a typed GetView that asks an IVmViewFactory for a view and casts it to V, keeping the tag.
 */
using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    public static class IVmViewFactoryExtensions
    {
        public static Tagged<VmViewTag, V> GetView<V>(
            this IVmViewFactory @this,
            object vm,
            string variation = null
        ) where V : class
        {
            var (tag, view) = @this.GetView(vm, variation);
            return (tag, (V) view);
        }
    }
}
