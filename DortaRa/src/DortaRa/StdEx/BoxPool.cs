/*
 * Caches boxed values of value types so callers can get an object reference from a pool instead of
 * boxing again. Bool uses two fixed boxes, and each enum type is seeded with all of its declared
 * values. Other structs are found only after Add has stored them, and Get throws on a miss. Add
 * publishes a new dictionary by copy-on-write with compare-exchange, and Getter builds a cached
 * reflection delegate to the matching TryGet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DortaRa.StdEx
{
    public static class BoxPool
    {
        public readonly static object Double_1 = 1d;

        public readonly static object Double_0 = 0d;
        public readonly static object True  = BoolBoxes.True;
        public readonly static object False = BoolBoxes.False;

        public static object Get<T>(T value) where T: struct => Get<T>(ref value);

        public static object Get<T>(ref T value)
            where T: struct
        {
            // For bool the argument is reinterpreted in place and one of the two shared boxes is
            // returned, so bool never needs Add.
            if (typeof(T) == typeof(bool))
            {
                if (Unsafe.As<T, bool>(ref value))
                    return True;
                return False;
            }

            // Enums are looked up by their underlying integer. Only undeclared values, such as
            // combined flags, need an Add first.
            if (typeof(T).IsEnum)
            {
                if (EnumBoxes<T>.TryGet(ref value, out var boxed))
                    return boxed;
            }
            else
            {
                // Other structs hit only after an equal value was added. For example, Get(2.5)
                // throws until Add has been called with a span holding 2.5.
                if (StructBoxes<T>.TryGet(ref value, out var boxed))
                    return boxed;
            }

            throw new System.Exception("Missing boxed object. Can not boxing automatically because it will return a ref to stack! Make sure call BoxPool.Add(...) to cache it before using.");
        }

        public static object? Get<T>(T? value) where T: struct => Get<T>(ref value);

        /// <summary>
        /// When Let yields an inner value, that value is looked up as a plain struct and the same
        /// miss exception applies; otherwise null is returned.
        /// </summary>
        public static object? Get<T>(ref T? value)
            where T: struct
        {
            if (value.Let(out var inner))
            {
                return Get(ref inner);
            }

            return null;
        }

        /// <summary>
        /// Bool is rejected because its boxes are fixed. Adding a key that already exists replaces
        /// its box with the new one.
        /// </summary>
        public static void Add<T>(ReadOnlySpan<T> values) where T: struct
        {
            if (typeof(T) == typeof(bool))
                throw new System.Exception($"Bool only at Get(bool)");

            if (typeof(T).IsEnum)
            {
                EnumBoxes<T>.Add(values);
            }
            else
            {
                StructBoxes<T>.Add(values);
            }
        }


        /// <summary>
        /// Holds one delegate per requested type, which _createGetter builds through GetOrAdd.
        /// </summary>
        private static ConcurrentDictionary<System.Type, System.Delegate> _getters = new();
        private static System.Func<System.Type, System.Delegate>          _createGetter = type =>
        {
            // Nullable<X> is unwrapped to X only to choose the cache class. The method is still
            // searched with the original type, so nullables bind to the ref T? overload.
            var genericArg = type;
            if (genericArg.IsGenericType && genericArg.GetGenericTypeDefinition() == typeof(System.Nullable<>))
                genericArg = genericArg.GetGenericArguments()[0];
            // Reference types, and non-enum structs that do not declare their own Equals(object),
            // get a null delegate, and Getter<T> then returns null.
            if (!genericArg.IsValueType)
                return null!;

            if (!genericArg.IsEnum && genericArg.GetMethod("Equals", new[] { typeof(object) })!.DeclaringType != genericArg)
                return null!;
            var getter = genericArg == typeof(bool) ? typeof(BoolBoxes) : (genericArg.IsEnum ? typeof(EnumBoxes<>) : typeof(StructBoxes<>)).MakeGenericType(genericArg);
            return getter.GetMethod(nameof(StructBoxes<byte>.TryGet), new [] { type.MakeByRefType(), typeof(object).MakeByRefType() }).CreateDelegate(typeof(BoxGetter<>).MakeGenericType(type));
        };
        /// <summary>
        /// Every TryGet overload matches this shape, so each one can be bound as a delegate. It
        /// returns false when no box is cached.
        /// </summary>
        public delegate bool BoxGetter<T>(ref T value, out object? boxed);
        public static BoxGetter<T> Getter<T>() => (BoxGetter<T>)_getters.GetOrAdd(typeof(T), _createGetter);
        /// <summary>
        /// Each value is boxed once before Add's retry loop, so every retry inserts the same box
        /// objects.
        /// </summary>
        private static PooledArray<object> UsingBoxAll<T>(ReadOnlySpan<T> values) where T : struct
        {
            var buf = System.Buffers.ArrayPool<object>.Shared.UsingRent(values.Length);
            for(int i=0; i<values.Length; i++)
                buf[i] = values[i];
            return buf;
        }

        private static class BoolBoxes
        {
            public readonly static object True = true;
            public readonly static object False = false;
            public static bool TryGet(ref bool value, out object? boxed)
            {
                boxed = value ? True : False;
                return true;
            }

            public static bool TryGet(ref bool? value, out object? boxed)
            {
                boxed = value is {} inner ? (inner ? True : False) : null;
                return true;
            }
        }
        private static class EnumBoxes<T>
            where T : struct
        {
            /// <summary>
            /// Keys are the underlying bits widened to ulong. This dictionary is never null after
            /// the static constructor, so TryGet does no null check.
            /// </summary>
            static Dictionary<ulong, object> _boxes;
            static EnumBoxes()
            {
                Add((T[])System.Enum.GetValues(typeof(T)));
            }

            public static void Add(ReadOnlySpan<T> values)
            {
                Dictionary<ulong, object> SnapShot;
                Dictionary<ulong, object> dict;
                using var buf = UsingBoxAll(values);

                // A new dictionary gets the snapshot's entries plus the new boxes. It is published
                // only if _boxes still refers to the snapshot; otherwise another Add won and the
                // loop rebuilds from the newer one. A published dictionary is never written to
                // again.
                do
                {
                    dict = new((_boxes?.Count ?? 0) + values.Length);
                    SnapShot = Volatile.Read(ref _boxes);

                    dict.EnsureCapacity((SnapShot?.Count ?? 0) + values.Length);
                    if(SnapShot != null)
                        foreach(var (k, v) in SnapShot)
                            dict.Add(k, v);
                    foreach(var v in buf)
                        dict[EnumToUlong((T) v)] = v!;

                } while (!ReferenceEquals(Interlocked.CompareExchange(ref _boxes, dict, SnapShot), SnapShot));
            }

            public static bool TryGet(ref T value, out object? boxed)
            {
                return _boxes.TryGetValue(EnumToUlong(value), out boxed);
            }

            public static bool TryGet(ref T? value, out object? boxed)
            {
                if (value.Let(out var inner))
                    return TryGet(ref inner, out boxed);

                boxed = null;
                return true;
            }

            /// <summary>
            /// The value is reinterpreted as an unsigned integer of the same width and then
            /// zero-extended. For example, an sbyte-backed member of -1 becomes the key 255.
            /// </summary>
            private static ulong EnumToUlong(T value)
            {
                if (typeof(T).IsEnum)
                    switch (System.Type.GetTypeCode(typeof(T).GetEnumUnderlyingType()))
                    {
                        case System.TypeCode.SByte:
                        case System.TypeCode.Byte:
                            return Unsafe.As<T, byte>(ref value);
                        case System.TypeCode.Int16:
                        case System.TypeCode.UInt16:
                            return Unsafe.As<T, ushort>(ref value);
                        case System.TypeCode.Int32:
                        case System.TypeCode.UInt32:
                            return Unsafe.As<T, uint>(ref value);
                        case System.TypeCode.Int64:
                        case System.TypeCode.UInt64:
                            return Unsafe.As<T, ulong>(ref value);
                    }

                // A non-enum T falls through to this exception.
                throw new System.Exception("sdfsdf");
            }
        }

        private static class StructBoxes<T>
            where T : struct
        {
            /// <summary>
            /// This stays null until the first Add, so TryGet reports a miss instead of reading it.
            /// </summary>
            static Dictionary<T, object>? _boxes;
            public static void Add(ReadOnlySpan<T> values)
            {
                Dictionary<T, object>? SnapShot;
                Dictionary<T, object> dict;
                using var buf = UsingBoxAll(values);

                do
                {
                    dict = new((_boxes?.Count ?? 0) + values.Length);
                    SnapShot = Volatile.Read(ref _boxes);

                    dict.EnsureCapacity((SnapShot?.Count ?? 0) + values.Length);
                    if(SnapShot != null)
                        foreach(var (k, v) in SnapShot)
                            dict.Add(k, v);
                    foreach(var v in buf)
                        dict[(T)v] = v!;

                } while (!ReferenceEquals(Interlocked.CompareExchange(ref _boxes, dict, SnapShot), SnapShot));
            }

            public static bool TryGet(ref T value, out object? boxed)
            {
                if (_boxes is { } boxes)
                    return boxes.TryGetValue(value, out boxed);
                boxed = null;
                return false;
            }

            /// <summary>
            /// A null nullable counts as found with a null box, so the Getter delegate reports
            /// success for null.
            /// </summary>
            public static bool TryGet(ref T? value, out object? boxed)
            {
                if (value.Let(out var inner))
                    return TryGet(ref inner, out boxed);

                boxed = null;
                return true;
            }
        }
    }
}
