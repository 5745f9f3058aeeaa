/*
 * Acts as a gesture stroke that names one rectangle edge or corner. It matches another stroke only
 * when that stroke is of the same type and holds an equal edge-or-corner value; anything else
 * counts as infinitely far. Next returns a new instance with the same value, and ToString maps
 * each edge or corner to its own string-table text.
 */
using System.Reflection;
using Recognition;
using DortaRa.StdEx;
using DortaRa.WGCore;
using Resources;

namespace App;

[SerializationTypeId("MoveToEdgeCorner", "MoveToEdgeCornerStep")]
class EdgeCornerTarget : GestureStroke
{
    public RectEdgeCorner EdgeCorner { get; set; }

    public EdgeCornerTarget([Obfuscation(Exclude = true)] RectEdgeCorner value)
    {
        EdgeCorner = value;
    }

    public override double Distance(GestureStroke another)
    {
        // A null argument also fails the type pattern, so null yields infinity rather than
        // throwing.
        if (another is not EdgeCornerTarget p || p.EdgeCorner != EdgeCorner)
            return double.PositiveInfinity;
        return 0;
    }

    public override GestureStroke Next()
    {
        return new EdgeCornerTarget(EdgeCorner);
    }

    public override string ToString()
    {
        // Edge is tested before corner, so a value that both enums define is shown as an edge.
        if (EdgeCorner.AsEdge(out var edge))
        {
            switch (edge)
            {
                case RectEdge.Left:
                    return StringTable.Text457();
                case RectEdge.Right:
                    return StringTable.Text458();
                case RectEdge.Top:
                    return StringTable.Text459();
                case RectEdge.Bottom:
                    return StringTable.Text460();
            }
            SwitchGuard.ThrowUnmatched(edge);
            return null!;
        }

        if (EdgeCorner.AsCorner(out var corner))
        {
            switch (corner)
            {
                case RectCorner.LeftBottom:
                    return StringTable.Text461();
                case RectCorner.LeftTop:
                    return StringTable.Text462();
                case RectCorner.RightTop:
                    return StringTable.Text463();
                case RectCorner.RightBottom:
                    return StringTable.Text464();
            }
            SwitchGuard.ThrowUnmatched(corner);
            return null!;
        }

        // Reached only when EdgeCorner is neither an edge nor a corner, which RectEdgeCorner
        // allows just for Value 0.
        return StringTable.Text465();
    }

    public override bool Equals(object? obj)
    {
        // A non-matching object becomes null here, so Equals returns false.
        return Distance(obj as EdgeCornerTarget) == 0;
    }
}
