/*
 * An observable list of strokes that can be compared, prefix-matched, printed and copied.
 * DistanceTo and StartsWith compare strokes position by position and treat an infinite stroke
 * distance as no match.
 */
using System.Linq;
using App;
using DortaRa.RxEx;

namespace Recognition
{
    internal class GesturePath : RxList<GestureStroke>
    {
        public GestureStroke First() => E.FirstOrDefault();

        public GestureStroke Last() => E.LastOrDefault();

        /// <summary>
        /// Adds non-point stroke distances first, then point-segment pairs. Example: kinds [key,
        /// points, points] on both sides give pointPairs 3-1=2, so the second loop adds pairs 1 and
        /// 2. Empty paths, unequal counts or any infinite stroke distance give infinity.
        /// </summary>
        public double DistanceTo(GesturePath other)
        {
            int count = Count;
            if (count == 0 || count != other.Count)
                return double.PositiveInfinity;

            double total = 0d;
            int pointPairs = count;
            for (int i = 0; i < count; i++)
            {
                GestureStroke mine = this[i];
                GestureStroke theirs = other[i];
                // A pair is measured here when either side is not a PointsSegment, so mixed pairs
                // use the stroke's own Distance.
                if (!(mine is PointsSegment) || !(theirs is PointsSegment))
                {
                    pointPairs--;
                    double distance = mine.Distance(theirs);
                    if (double.IsPositiveInfinity(distance))
                        return double.PositiveInfinity;
                    total += distance;
                }
            }

            if (pointPairs > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (this[i] is PointsSegment mine && other[i] is PointsSegment theirs)
                    {
                        double distance = mine.Distance(theirs);
                        if (double.IsPositiveInfinity(distance))
                            return double.PositiveInfinity;
                        total += distance;
                    }
                }
            }
            return total;
        }

        public bool StartsWith(GesturePath prefix)
        {
            int count = prefix.Count;
            // An empty prefix matches any path; a longer prefix never does.
            if (count > Count)
                return false;

            for (int i = 0; i < count; i++)
            {
                if (double.IsPositiveInfinity(this[i].Distance(prefix[i])))
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            return string.Join<GestureStroke>(Resources.StringTable.Text127(), this);
        }

        public override bool Equals(object obj)
        {
            return obj is GesturePath other && other.SequenceEqual(E);
        }

        public void CopyTo(GesturePath target)
        {
            target.Clear();
            // The target is cleared first and filled with each stroke's Next() result rather than
            // the stroke itself.
            foreach (GestureStroke stroke in this)
                target.Add(stroke.Next());
        }

        public GesturePath Clone()
        {
            var copy = new GesturePath();
            CopyTo(copy);
            return copy;
        }
    }
}
