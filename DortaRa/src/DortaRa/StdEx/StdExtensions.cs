using System;
using System.Collections.Generic;
using System.Linq;

namespace DortaRa.StdEx
{
    public static class StdExtensions
    {
        /// <summary>
        /// True when v has a value, which is then given out.
        /// </summary>
        public static bool Let<T>(this T? v, out T value) where T : struct
        {
            value = v.GetValueOrDefault();
            return v.HasValue;
        }

        /// <summary>
        /// Runs f on self; meant for x?.Let(...).
        /// </summary>
        public static void Let<T>(this T self, Action<T> f) where T : class
        {
            f(self);
        }

        /// <summary>
        /// The first item that match accepts for key, or null.
        /// </summary>
        public static T FindBy<T, TKey>(this IEnumerable<T> src, TKey key, Func<TKey, T, bool> match) where T : class
        {
            foreach (var item in src)
            {
                if (match(key, item))
                    return item;
            }
            return null;
        }

        public static bool FindBy<T, TKey>(this IEnumerable<T> src, TKey key, Func<TKey, T, bool> match, out T found)
        {
            foreach (var item in src)
            {
                if (match(key, item))
                {
                    found = item;
                    return true;
                }
            }
            found = default;
            return false;
        }

        /// <summary>
        /// The index of the first item that match accepts for key, or -1.
        /// </summary>
        public static int FindIndexBy<T, TKey>(this IReadOnlyList<T> src, TKey key, Func<TKey, T, bool> match)
        {
            for (int i = 0; i < src.Count; i++)
            {
                if (match(key, src[i]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The index of the first item equal to item, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> src, T item)
        {
            var eq = EqualityComparer<T>.Default;
            var i = 0;
            foreach (var x in src)
            {
                if (eq.Equals(x, item))
                    return i;
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Adds item and returns it.
        /// </summary>
        public static T Added<T>(this ICollection<T> c, T item)
        {
            c.Add(item);
            return item;
        }

        /// <summary>
        /// Adds the pair and returns value.
        /// </summary>
        public static TValue Added<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key, TValue value)
        {
            d.Add(key, value);
            return value;
        }

        /// <summary>
        /// Raises the event and returns args, so a handler's answer can be read from them.
        /// </summary>
        public static TArgs Invoked<TArgs>(this EventHandler<TArgs> h, object sender, TArgs args)
        {
            h?.Invoke(sender, args);
            return args;
        }

        public static string JoinToString<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

        /// <summary>
        /// The type's name with its generic arguments, e.g. "Dictionary&lt;String, Int32&gt;".
        /// </summary>
        public static string GetFriendlyName(this Type type)
        {
            if (!type.IsGenericType)
                return type.Name;
            var name = type.Name;
            var tick = name.IndexOf('`');
            if (tick >= 0)
                name = name[..tick];
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetFriendlyName)) + ">";
        }

        /// <summary>
        /// True when v is a declared member of its enum, by exact value. value is v then, else
        /// default.
        /// </summary>
        public static bool IsDefined<TEnum>(this TEnum v, out TEnum value) where TEnum : struct, Enum
        {
            var defined = Enum.IsDefined(v);
            value = defined ? v : default;
            return defined;
        }

        /// <summary>
        /// The member's name; a value with no member gives its number.
        /// </summary>
        public static string Name<TEnum>(this TEnum v) where TEnum : struct, Enum => Enum.GetName(v) ?? v.ToString();

        /// <summary>
        /// Cuts s to maxLen characters, the last of them an ellipsis, when it is longer.
        /// </summary>
        public static string Ellipsised(this string s, int maxLen)
        {
            if (s == null || s.Length <= maxLen)
                return s;
            return s[..Math.Max(0, maxLen - 1)] + "\u2026";
        }

        /// <summary>
        /// Splits around s[index], which belongs to neither part.
        /// </summary>
        public static void SplitAt(this string s, int index, out ReadOnlySpan<char> head, out ReadOnlySpan<char> tail)
        {
            head = s.AsSpan(0, index);
            tail = s.AsSpan(index + 1);
        }

        /// <summary>
        /// Splits around the last c and returns its index. Without a c it returns -1, head is s
        /// and tail is empty.
        /// </summary>
        public static int SplitAtLastIndexOf(this string s, char c, out ReadOnlySpan<char> head, out ReadOnlySpan<char> tail)
        {
            var index = s.LastIndexOf(c);
            if (index < 0)
            {
                head = s;
                tail = ReadOnlySpan<char>.Empty;
                return -1;
            }
            s.SplitAt(index, out head, out tail);
            return index;
        }
    }

    public static class SwitchGuard
    {
        /// <summary>
        /// Marks a switch that left a value without a case; it always throws.
        /// </summary>
        public static void ThrowUnmatched<T>(T value)
        {
            throw new System.Runtime.CompilerServices.SwitchExpressionException(value);
        }
    }
}
