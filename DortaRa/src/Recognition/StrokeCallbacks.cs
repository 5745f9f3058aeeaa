/*
 * Callback slots for key filtering, key holds and pointer moves, which a gesture recognizer fills.
 */
using System;
using DortaRa.CGMath;

namespace Recognition
{
    internal abstract class StrokeCallbacks
    {
        public Func<TypedId, Vec2, bool> KeyFilter;
        public Func<TypedId, bool> KeyHeld;
        public Action<Vec2> PointMoved;
    }
}
