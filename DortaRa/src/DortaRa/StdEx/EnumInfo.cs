using System;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
    /// <summary>
    /// The members of an enum, read once. Values and Names are in value order, which for the
    /// enums here is declaration order.
    /// </summary>
    public static class EnumInfo<T> where T : struct, Enum
    {
        public static IReadOnlyList<T> Values { get; } = Enum.GetValues<T>();

        public static IReadOnlyList<string> Names { get; } = Enum.GetNames<T>();

        public static int Count => Values.Count;

        public static string NameOf(T value) => Enum.GetName(value);
    }
}
