/*
 * Tracks whether a point rests on one side or one corner of a rectangle. Update measures the
 * point's distance to each side and hands each side, with its two neighbours, to TryEnterOrLeave,
 * which sets or clears Current. Entering needs HitDistance or less, while leaving needs the larger
 * EdgeLeaveDistance or CornerLeaveDistance, so a point just past HitDistance keeps its state.
 */
using DortaRa.CGMath;
using DortaRa.WGCore;

namespace Recognition;

class CornerTracker {
    public RectEdgeCorner Current { get; set; }

    public double HitDistance { get; set; } = 2;
    public double EdgeLeaveDistance { get; set; } = 25;
    public double CornerLeaveDistance { get; set; } = 50;
    public double EdgeMargin = 100;

    public void Update(Vec4 bounds, Vec2 pos, out double distance) {
        var _top = (pos.Y - bounds.Top, RectEdge.Top);
        var _bot = (bounds.Bottom - pos.Y, RectEdge.Bottom);
        var _r = (bounds.Right - pos.X, RectEdge.Right);
        var _l = (pos.X - bounds.Left, RectEdge.Left);
        double min;


        // The chain stops at the first call that returns true, so Current changes at most once per
        // Update, and with no change distance is 0. Example: bounds 0,0,1920,1080 and pos (1,500)
        // enter Left (top 500 and bottom 580 are both at least EdgeMargin), with distance 1.
        _ = TryEnterOrLeave(_top, _l, _r, out min) || TryEnterOrLeave(_bot, _l, _r, out min) || TryEnterOrLeave(_r, _top, _bot, out min) || TryEnterOrLeave(_l, _top, _bot, out min);

        distance = min;
    }

    bool TryEnterOrLeave((double dist, RectEdge edge)  target, (double dist, RectEdge edge) a, (double dist, RectEdge edge) b, out double minDistToEdge) {
         var (dt, et) = target;
         var (da, ea) = a;
         var (db, eb) = b;

        if(Current == default) {
            if(dt > HitDistance) {
                minDistToEdge = default;
                return false;
            }

            if(da <= HitDistance) Current = (RectEdgeCorner)(et | ea);
            else if(db <= HitDistance) Current = (RectEdgeCorner)(et | eb);
            else if(da >= EdgeMargin && db >= EdgeMargin) Current = (RectEdgeCorner)et;
            else {
                minDistToEdge = default;
                return false;
            }
        } else {
            // Only a call whose side belongs to Current can leave it: an edge when it is over
            // EdgeLeaveDistance away or under EdgeMargin from a neighbour, a corner when it is
            // over CornerLeaveDistance from either of its sides.
            var leaving =
                (Current == (RectEdgeCorner)et && (dt > EdgeLeaveDistance || da < EdgeMargin || db < EdgeMargin)) ||
                (Current == (RectEdgeCorner)(et | ea) && (dt > CornerLeaveDistance || da > CornerLeaveDistance)) ||
                (Current == (RectEdgeCorner)(et | eb) && (dt > CornerLeaveDistance || db > CornerLeaveDistance));

            if(!leaving) {
                minDistToEdge = default;
                return false;
            }

            Current = default;
        }

        minDistToEdge = Math.Min(dt, Math.Min(da, db));
        return true;
    }
}
