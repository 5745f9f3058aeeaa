/*
 * Holds the corner and edge callbacks that a gesture recognizer attaches with +=, an enabled and a
 * locked flag, and the hit and leave distances, which live in the CornerTracker rather than in
 * this class.
 */
using System;
using DortaRa.CGMath;
using DortaRa.WGCore;

namespace Recognition
{
    internal abstract class EdgeSettings
    {
        public Func<RectEdgeCorner, Vec2, bool> CornerFilter;
        public Action<RectEdgeCorner, Vec2, double> CornerLeft;
        public Action<RectEdge, Vec2> EdgeSwiped;
        public double CurrentDistance;

        public bool GetIsEnabled() => isEnabled;
        public void SetIsEnabled(bool value) => isEnabled = value;

        /// <summary>
        /// Both distance accessors read and write the tracker directly, so a change takes effect
        /// there at once.
        /// </summary>
        public double GetHitDistance() => Tracker.HitDistance;
        public void SetHitDistance(double value) => Tracker.HitDistance = value;

        public double GetEdgeLeaveDistance() => Tracker.EdgeLeaveDistance;
        public void SetEdgeLeaveDistance(double value) => Tracker.EdgeLeaveDistance = value;

        public RectEdgeCorner GetCurrentCorner() => Tracker.Current;

        public void ResetCorner() => Tracker.Current = default;

        bool isLocked;
        public bool GetIsLocked() => isLocked;
        public void SetIsLocked(bool value)
        {
            // Setting the current value returns early; a change only stores the flag.
            if (value == isLocked)
                return;
            isLocked = value;
        }

        protected readonly CornerTracker Tracker = new CornerTracker();
        private bool isEnabled = true;
    }
}
