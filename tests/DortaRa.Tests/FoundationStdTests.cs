/*
 * Checks small helpers. SmallStack compares element by element like a version number, with a
 * proper prefix first. The bool box getter hands out the shared boxes, and PointsSegment.Distance
 * is 0 for equal strokes and grows with differences in shape. The type-id registry throws when two
 * types claim the same id.
 */
using App;
using DortaRa.StdEx;

namespace DortaRa.Tests;

public class FoundationStdTests
{
    [Fact]
    public void SmallStackOrdersLikeVersionNumbers()
    {
        // A tuple cast and a parsed sequence both build stacks that can be compared with each
        // other.
        var v1_2_10 = (SmallStack<int>)(1, 2, 10);
        var v1_2_9 = new SmallStack<int>("1.2.9".Split('.').Select(int.Parse));

        // The stacks differ first at the third element, where 10 > 9, so the numbers are compared
        // as numbers and not as text.
        Assert.True(v1_2_10.Gt(v1_2_9));
        Assert.False(v1_2_9.Gt(v1_2_10));
        Assert.True(v1_2_9.Lt(v1_2_10));

        var same = (SmallStack<int>)(1, 2, 9);
        Assert.True(same == v1_2_9);
        Assert.False(same.Gt(v1_2_9));
        Assert.True(same.GtE(v1_2_9));
        Assert.True(same.LtE(v1_2_9));

        // A proper prefix comes first.
        var prefix = (SmallStack<int>)(1, 2);
        Assert.True(prefix.Lt((SmallStack<int>)(1, 2, 0)));
        Assert.True(v1_2_9.Gt(prefix));

        // ToString joins the elements with dots.
        Assert.Equal("1.2.10", v1_2_10.ToString());
    }

    [Fact]
    public void BoxGetterForBoolGivesTheSharedBoxes()
    {
        var value = true;
        // The getter succeeds and gives the shared True box instead of a new one.
        Assert.True(BoxPool.Getter<bool>()(ref value, out var boxed));
        Assert.Same(BoxPool.True, boxed);
    }

    static PointsSegment Stroke(params (double x, double y)[] points)
    {
        var stroke = new PointsSegment();
        foreach (var p in points)
            stroke.Append(p);
        return stroke;
    }

    /// <summary>
    /// StrokeDistance as the stroke step calls it when a drawn path is matched.
    /// </summary>
    [Fact]
    public void StrokeDistanceIsZeroForEqualStrokesAndSeparatesShapesButNotSlightBends()
    {
        Assert.Equal(0, Stroke((0, 0), (100, 0), (100, 100)).Distance(Stroke((0, 0), (100, 0), (100, 100))));

        var right = Stroke((0, 0), (100, 0));
        // Right, then on at about 17 degrees downwards.
        var bent = Stroke((0, 0), (100, 0), (200, 30));
        // A stroke to the right and a stroke downwards are different shapes.
        Assert.True(right.Distance(Stroke((0, 0), (0, 100))) > 0.2);
        Assert.True(bent.Distance(right) < 0.05);

        // The same turn at another place along the stroke is a different shape.
        Assert.True(Stroke((0, 0), (50, 0), (50, 50)).Distance(Stroke((0, 0), (90, 0), (90, 10))) > 0.05);
    }

    [SerializationTypeId("Test.Claimed")]
    class FirstClaimant { }

    /// <summary>
    /// The second id repeats FirstClaimant's id.
    /// </summary>
    [SerializationTypeId("Test.Other", "Test.Claimed")]
    class SecondClaimant { }

    [Fact]
    public void SerializationTypeIdRegistryRefusesAnIdClaimedTwice()
    {
        // Scanning this test assembly finds both claims of the same id.
        Assert.Throws<InvalidOperationException>(() => new SerializationTypeIdRegistry(typeof(FirstClaimant).Assembly));
    }
}
