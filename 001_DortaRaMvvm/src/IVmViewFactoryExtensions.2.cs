using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    public static class IVmViewFactoryExtensions
    {
        public static Tagged<VmViewTag, V> GetView<V>(this IVmViewFactory @this, object vm, string variation = null) where V : class
        {
            // The cast to V throws InvalidCastException when the registered view is not a V; the
            // tag is passed through unchanged.
            var (tag, view) = @this.GetView(vm, variation);
            return (tag, (V)view);
        }
    }
}
