/*
 * Pairs an interned category string with a long number; four category names come from the string
 * table. Equality depends on the category: in the third and fourth categories only the sign of
 * Number counts, so numbers 5 and 9 compare equal there while 5 and -5 do not. In every other
 * category the number must match exactly. GetHashCode follows the same rule, so values that
 * compare equal share a hash. TryParse reads text of the form category:number.
 */
using System.Diagnostics.CodeAnalysis;
using Resources;

namespace Recognition;

readonly struct TypedId : IEquatable<TypedId>
{
    /// <summary>The key will be `string.Intern`'ed</summary>
    public string Category { get; }
    public long Number { get; }

    public static readonly string FirstCategory = StringTable.Text171();
    public static readonly string SecondCategory = StringTable.Text172();
    public static readonly string ThirdCategory = StringTable.Text173();
    public static readonly string FourthCategory = StringTable.Text174();

    public static readonly TypedId FirstZero = CreateFirst(0);
    public static readonly TypedId FirstOne = CreateFirst(1);
    public static readonly TypedId FirstTwo = CreateFirst(2);

    /// <summary>
    /// With times null, any number in the first category matches; otherwise Number must equal
    /// times.
    /// </summary>
    public bool IsFirst(long? times = null) => Category == FirstCategory && (!times.HasValue || times.Value == Number);
    public bool IsSecond() => Category == SecondCategory;
    public bool IsThird() => Category == ThirdCategory;
    public bool IsFourth() => Category == FourthCategory;
    public bool IsThirdOrFourth() => IsThird() || IsFourth();

    public (string Key, long Value) AsTuple()
    {
        return (Category, Number);
    }
    public static TypedId CreateFirst(long times) => new TypedId(FirstCategory, times);
    public static TypedId CreateSecond(long times) => new TypedId(SecondCategory, times);
    public static TypedId CreateThird(long times) => new TypedId(ThirdCategory, times);
    public static TypedId CreateFourth(long times) => new TypedId(FourthCategory, times);

    public static string Format(TypedId v)
    {
        return $"{v.Category}{StringTable.Text168()}{v.Number}";
    }

    public static bool TryParse(string s, out TypedId v)
    {
        var p = s.IndexOf(':');
        // p > 0 rejects an empty category and a missing colon (-1). The text after the first colon
        // must parse as a long, so "x:12" gives category x and number 12, while "x:" fails.
        if (p > 0 && p < s.Length && long.TryParse(s.Substring(p + 1), out var nVal))
        {
            var key = s.Substring(0, p);
            v = new TypedId(key, nVal);
            return true;
        }

        // On failure the out value is the default, whose Category is null.
        v = default;
        return false;
    }


    public TypedId(string category, long number)
    {
        // string.Intern throws on null, so a null category fails here; default(TypedId) still has
        // a null Category.
        Category = string.Intern(category);
        Number = number;
    }

    public bool Equals(TypedId other)
    {
        // The rule is chosen from this value's category, but categories must match anyway, so the
        // result does not depend on which side is compared.
        if (IsThirdOrFourth())
            return (Category == other.Category && Math.Sign(Number) == Math.Sign(other.Number));
        return Category == other.Category && Number == other.Number;
    }

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        if (obj is TypedId v) return Equals(v);
        return false;
    }

    public override int GetHashCode()
    {
        // Hashing the sign rather than the number keeps, for example, third-category 5 and 9 in
        // the same bucket, as Equals requires.
        var sign = IsThirdOrFourth() ? Math.Sign(Number) : Number;
        return HashCode.Combine(Category, sign);
    }

    public static bool operator ==(TypedId left, TypedId right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(TypedId left, TypedId right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// True selects the first category; false selects the second, keeping the number unchanged.
    /// </summary>
    public static implicit operator TypedId((long val, bool isFirst) tup)
        => tup switch {
            (var val, true) => CreateFirst(val),
            _ => CreateSecond(tup.val)
        };

    public override string ToString()
    {
        if (IsFirst())
        {
            // Only numbers 0 to 4 in the first category get fixed texts; other numbers and
            // categories fall through to the generic form.
            switch (Number)
            {
                case 0:
                    return StringTable.Text34();
                case 1:
                    return StringTable.Text35();
                case 2:
                    return StringTable.Text169();
                case 3:
                    return StringTable.Text37();
                case 4:
                    return StringTable.Text38();
            }
        }

        return $"{Category}{StringTable.Text170()}{Number}";
    }

    public void Split(out string key, out long parameter)
    {
        key = Category;
        parameter = Number;
    }
}
