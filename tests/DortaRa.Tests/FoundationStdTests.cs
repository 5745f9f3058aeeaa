using DortaRa.CGMath;
using DortaRa.StdEx;

namespace DortaRa.Tests;

public class FoundationStdTests
{
    [Fact]
    public void SmallStackOrdersLikeVersionNumbers()
    {
        var v1_2_10 = (SmallStack<int>)(1, 2, 10);
        var v1_2_9 = new SmallStack<int>("1.2.9".Split('.').Select(int.Parse));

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

        Assert.Equal("1.2.10", v1_2_10.ToString());
    }

    [Fact]
    public void StrokeDistanceIsZeroForEqualStrokes()
    {
        var (a, na) = Polar((0, 0), (100, 0), (100, 100));
        var (b, nb) = Polar((0, 0), (100, 0), (100, 100));

        Assert.Equal(0, PolylineUtil.StrokeDistance(a, b, na, nb));
    }

    [Fact]
    public void StrokeDistanceSeparatesShapesButNotSlightBends()
    {
        var (right, nRight) = Polar((0, 0), (100, 0));
        var (down, nDown) = Polar((0, 0), (0, 100));
        // Right, then on at about 17 degrees downwards.
        var (bent, nBent) = Polar((0, 0), (100, 0), (200, 30));

        Assert.True(PolylineUtil.StrokeDistance(right, down, nRight, nDown) > 0.2);
        Assert.True(PolylineUtil.StrokeDistance(bent, right, nBent, nRight) < 0.05);

        // The same turn at another place along the stroke is a different shape.
        var (evenL, nEvenL) = Polar((0, 0), (50, 0), (50, 50));
        var (longArmL, nLongArmL) = Polar((0, 0), (90, 0), (90, 10));
        Assert.True(PolylineUtil.StrokeDistance(evenL, longArmL, nEvenL, nLongArmL) > 0.05);
    }

    [SerializationTypeId("Test.Claimed")]
    class FirstClaimant { }

    [SerializationTypeId("Test.Other", "Test.Claimed")]
    class SecondClaimant { }

    [Fact]
    public void SerializationTypeIdRegistryRefusesAnIdClaimedTwice()
    {
        Assert.Throws<InvalidOperationException>(() => new SerializationTypeIdRegistry(typeof(FirstClaimant).Assembly));
    }

    /// <summary>
    /// The polar form the stroke step builds from its points (WGCore/Structures.cs, StrokeStep
    /// Append and GetPolar): one entry per corner, X its position along the stroke from 0 to 1,
    /// Y the direction of the segment leaving it in half turns, and a last entry that only ends
    /// the stroke. Points going on within 0.05 half turns move the last corner. Like the step's
    /// HitTest, the array holds at least 128 entries and the count comes separately.
    /// </summary>
    static (Vec2[], int) Polar(params (double x, double y)[] input)
    {
        static double angle(Vec2 v) => Math.Atan2(v.Y, v.X) / Math.PI;
        var points = new List<Vec2>();
        var polar = new List<Vec2>();
        var lens = new List<double>();
        double curAngle = 0;
        foreach (var (x, y) in input)
        {
            var pt = new Vec2(x, y).Rounded();
            if (points.Count < 2)
            {
                points.Add(pt);
                if (points.Count == 2)
                {
                    var ln = points[1] - points[0];
                    polar.Add((0, angle(ln))); lens.Add(0);
                    polar.Add((0, 0)); lens.Add(ln.Length());
                }
                continue;
            }
            if (points.Count == 2)
                curAngle = angle(points[1] - points[0]);
            var vec = pt - points[^1];
            var a = angle(vec);
            if (Math.Abs(PolylineUtil.angleDiff(curAngle, a)) < 0.05f)
            {
                points[^1] = pt;
                var curLn = pt - points[^2];
                polar[^2] = (0, angle(curLn));
                polar[^1] = (0, 0);
                lens[^1] = lens[^2] + curLn.Length();
            }
            else
            {
                curAngle = a;
                points.Add(pt);
                polar[^1] = (0, a);
                polar.Add((0, 0));
                lens.Add(lens[^1] + vec.Length());
            }
        }
        var ret = new Vec2[Math.Max(polar.Count, 128)];
        for (int i = 0; i < polar.Count; i++)
            ret[i] = (lens[i] / lens[^1], polar[i].Y);
        return (ret, polar.Count);
    }
}
