/*
 * Wraps one int that is read as a RectEdge or a RectCorner, whichever enum defines it.
 * Construction rejects every nonzero value that neither enum defines, so 0, which is also the
 * default, is the only value that may be neither. Implicit conversions come in from int or either
 * enum and go out to nullable enums. Equality and hashing compare only the raw int.
 */
using DortaRa.StdEx;
using Resources;

namespace DortaRa.WGCore;

readonly struct RectEdgeCorner : IEquatable<RectEdgeCorner>
{
    public int Value { get; }

    public RectEdgeCorner(int value)
    {
        Value = value;
        // Value must be set before this check because HasValue reads it.
        if (value != 0 && !HasValue())
            throw new ArgumentException(StringTable.Text175());
    }

    public bool HasValue()
    {
        return AsEdge(out _) || AsCorner(out _);
    }

    public bool AsEdge(out RectEdge edge)
    {
        // Casts the raw int to the enum and asks whether that member is defined; a value that both
        // enums define counts as both.
        return ((RectEdge)Value).IsDefined(out edge);
    }

    public bool AsCorner(out RectCorner corner)
    {
        return ((RectCorner)Value).IsDefined(out corner);
    }

    public bool IsEdge() => AsEdge(out _);
    public bool IsCorner() => AsCorner(out _);

    /// <summary>
    /// Goes through the validating constructor, so converting an undefined nonzero int implicitly
    /// throws ArgumentException.
    /// </summary>
    public static implicit operator RectEdgeCorner(int value)
    {
        return new(value);
    }
    public static implicit operator RectEdgeCorner(RectEdge value)
    {
        return new((int)value);
    }

    public static implicit operator RectEdgeCorner(RectCorner value)
    {
        return new((int)value);
    }

    /// <summary>
    /// Yields null for a corner or for 0, so callers can test HasValue on the result instead of
    /// calling AsEdge.
    /// </summary>
    public static implicit operator RectEdge?(RectEdgeCorner ec)
    {
        if (ec.AsEdge(out var v)) return v;
        return null;
    }

    public static implicit operator RectCorner?(RectEdgeCorner ec)
    {
        if (ec.AsCorner(out var v)) return v;
        return null;
    }

    public bool Equals(RectEdgeCorner other)
    {
        return Value == other.Value;
    }

    public override bool Equals(object? obj)
    {
        if (obj is RectEdgeCorner o) return Equals(o);
        return false;
    }

    public override int GetHashCode()
    {
        return Value;
    }
    
    public static bool operator ==(RectEdgeCorner left, RectEdgeCorner right)
    {
        return left.Equals(right);
    }
    
    public static bool operator !=(RectEdgeCorner left, RectEdgeCorner right)
    {
        return !left.Equals(right);
    }

    public override string ToString()
    {
        if (AsEdge(out var edge))
            return edge.Name();
        if (AsCorner(out var corner))
            return corner.Name();

        // Used only for values that are neither an edge nor a corner.
        return StringTable.Text176();
    }
}
