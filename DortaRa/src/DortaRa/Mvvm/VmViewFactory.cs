/*
 * Pools views under a tag made of a view model type and a variation name. Register stores a
 * creator per tag; GetView walks the view model's runtime type and then its base types until the
 * pool yields a view for that tag, gives the view model to views implementing IVmView and returns
 * the tagged view. Return recycles IVmView views before handing them back to the base pool, and
 * ignores empty items.
 */
using System;
using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    /// <summary>
    /// Equality compares Key with object.Equals and Variation by string value, so a null variation
    /// and an empty one are different tags; the hash combines the same two values.
    /// </summary>
    public struct VmViewTag : IEquatable<VmViewTag>
    {
        public Object Key { get; }
        public string Variation { get; }

        public VmViewTag(Object vmType, string variation = null)
        {
            (Key, Variation) = (vmType, variation);
        }


        /// <summary>
        /// Lets a (type, variation) tuple be passed wherever a tag is expected, as Register and
        /// GetView do.
        /// </summary>
        public static implicit operator VmViewTag((Object, string) t) => new VmViewTag(t.Item1, t.Item2);

        public bool Equals(VmViewTag other)
        {
            return object.Equals(Key, other.Key) && Variation == other.Variation;
        }

        public override bool Equals(object obj)
        {
            return obj is VmViewTag other && Equals(other);
        }

        public override int GetHashCode() => HashCode.Combine(Key, Variation);

        public static bool operator ==(VmViewTag left, VmViewTag right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(VmViewTag left, VmViewTag right)
        {
            return !left.Equals(right);
        }

        public void Deconstruct(out Object key, out string variation)
        {
            (key, variation) = (Key, Variation);
        }
        
        public override string ToString() => $"{nameof(VmViewTag)}[{Key}@{Variation??"null"}]";
    }

    public class VmViewFactory : TaggedObjectPool<VmViewTag, object>, IVmViewFactory
    {
        public static VmViewFactory Shared { get; } = new VmViewFactory();

        public void Register(Type vmType, string variation, Func<object> create) => 
            base.Register((vmType, variation), create, null);
       

        public Tagged<VmViewTag, object> GetView(object vm, string variation = null)
        {
            // A view registered for a base class serves derived view models unless a closer type
            // has one; the variation must match exactly at every level.
            var vmType = vm.GetType();

            while (vmType != null)
            {
                var got = Get((vmType, variation));
                if (got)
                {
                    if (got.Value is IVmView view)
                        view.VmObject = vm;
                    
                    return got;
                }
                else
                {
                    vmType = vmType.BaseType;
                }
            }

            // Reached only after the walk has gone past object without a match.
            throw new Exception($"No view found for vm: {vm} [{vm?.GetType()}], with variation={variation}");
        }

        public void ReturnView(Tagged<VmViewTag, object> item)
        {
            Return(item);
        }

        public override void Return(Tagged<VmViewTag, object> item)
        {
            if (item.IsEmpty)
                return;

            // Recycle runs before the view re-enters the pool.
            if (item.Value is IVmView view)
                view.Recycle();
            
            base.Return(item);
        }
    }

    public interface IVmView
    {
        Object VmObject { get; set; }

        void Recycle();
    }

    public interface IVmViewFactory
    {
        Tagged<VmViewTag, object> GetView(object vm, string variation = null);
        void ReturnView(Tagged<VmViewTag, object> item);
    }
}
