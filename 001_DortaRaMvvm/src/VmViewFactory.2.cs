using System;
using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    public interface IVmViewFactory
    {
       Tagged<VmViewTag, object> GetView(object vm, string variation = null);

        void ReturnView(Tagged<VmViewTag, object> item);
    }

    public class VmViewFactory : TaggedObjectPool<VmViewTag, object>, IVmViewFactory
    {
        public static VmViewFactory Shared { get; } = new VmViewFactory();

        public void Register(Type vmType, string variation, Func<object> create)
            => Register((vmType, variation), create, null);

        /// <summary>
        /// Tries the runtime type, then each base type, so a view registered for a base view model
        /// serves subclasses; throws when none matches.
        /// </summary>
        public Tagged<VmViewTag, object> GetView(object vm, string variation = null)
        {
            for(Type vmType = vm.GetType(); vmType != null; vmType = vmType.BaseType)
                if (Get((vmType, variation)) is Tagged<VmViewTag, object> v && (bool)v)
                {
                    // Binds the view to vm before returning it, overwriting any earlier binding.
                    if (v.Value is IVmView vmView) vmView.VmObject = vm;
                    return v;
                }

            throw new System.Exception($"No view found for vm: {vm} [{vm?.GetType()}], with variation={variation}");
        }

        public void ReturnView(Tagged<VmViewTag, object> item) => Return(item);



        public override void Return(Tagged<VmViewTag, object> item)
        {
            // Empty tagged items are ignored so callers can return a failed lookup unchecked.
            if (item.IsEmpty) return;

            // Recycle runs before pooling so the view drops its state before reuse.
            if (item.Value is IVmView vm) vm.Recycle();
            base.Return(item);
        }
    }

    public interface IVmView
    {
        object VmObject { get; set; }
        void Recycle();
    }
}
