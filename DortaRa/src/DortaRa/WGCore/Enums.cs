namespace DortaRa.WGCore;

/// <summary>
/// A screen edge. Each edge is its own bit, so every value is also a valid RectEdgeCorner, and 0
/// (none) is no member.
/// </summary>
public enum RectEdge
{
    Left = 1,
    Top = 2,
    Right = 4,
    Bottom = 8,
}

/// <summary>
/// A screen corner: the bits of its two edges, so corners and edges never share a value.
/// </summary>
public enum RectCorner
{
    LeftTop = 3,
    RightTop = 6,
    LeftBottom = 9,
    RightBottom = 12,
}

public static class RectCornerExtensions
{
    /// <summary>
    /// True when edge is one of the corner's two edges.
    /// </summary>
    public static bool HasEdge(this RectCorner corner, RectEdge edge)
    {
        return ((int)corner & (int)edge) != 0;
    }
}

/// <summary>
/// Which window a command acts on: the one under the cursor or the focused one.
/// </summary>
public enum TargetMode
{
    UnderCursor,
    Focused,
}
