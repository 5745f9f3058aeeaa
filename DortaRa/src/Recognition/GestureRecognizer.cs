/*
 * Turns button presses, moves, releases, key filters and corner or edge events into gesture paths
 * built by a StrokeRecognizer, and reports each finished path to the gesture completed handlers. A
 * nullable state drives the flow: null is idle, Stroke tracks a pressed button, Edge a corner
 * accepted by AcceptFilter, and EdgeRejected a corner it refused. Each start point asks
 * AcceptFilter whether the current items may go on, and a null filter counts as refusal. Complete
 * clears the state before raising handlers, so code that must stay at a corner saves and restores
 * it around that call.
 */
using System;
using App;
using NLog;
using DortaRa.CGMath;
using DortaRa.WGCore;

namespace Recognition
{
    internal class GestureRecognizer
    {
        private readonly RecognizerBase buttons;
        private readonly EdgeSettings edges;
        private readonly StrokeCallbacks keys;

        /// <summary>
        /// Minimum gap between two accepted keys for which IsThirdOrFourth is true; quicker repeats
        /// are consumed without being added.
        /// </summary>
        public TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(100);
        private DateTime lastDebounce;
        public StrokeRecognizer builder;
        private TrackState? state;
        private DateTime lastEdgeSwipe = DateTime.UtcNow;
        /// <summary>
        /// Starts at its default time, so the 100 ms window in OnPressed cannot match until
        /// OnCornerLeft has run.
        /// </summary>
        private (DateTime time, RectEdgeCorner corner) lastCornerHover;
        private event Func<GesturePath, bool, bool> gestureCompleted;

        public RecognizerBase Buttons() => buttons;

        public EdgeSettings Edges() => edges;

        public StrokeCallbacks Keys() => keys;

        public Func<(GesturePath, Vec2, bool), bool> AcceptFilter { private get; set; }
        public Func<TypedId, bool> IgnoreKey { private get; set; }
        public Func<bool> SuppressPointMove { private get; set; }

        public void AddGestureCompletedHandler(Func<GesturePath, bool, bool> handler) => gestureCompleted += handler;

        public void RemoveGestureCompletedHandler(Func<GesturePath, bool, bool> handler) => gestureCompleted -= handler;

        public int GetStrokeTolerance() => builder.GetTolerance();

        public void SetStrokeTolerance(int value) => builder.SetTolerance(value);

        public GestureRecognizer(RecognizerBase buttons, StrokeCallbacks keys, EdgeSettings edges)
        {
            this.edges = edges;
            this.buttons = buttons;
            this.keys = keys;
            builder = new StrokeRecognizer();

            Buttons().Pressed += OnPressed;
            Edges().CornerFilter += OnCornerFilter;
            Keys().KeyFilter += OnKeyFilter;
            Keys().KeyHeld += OnKeyHeld;
            Buttons().Moved += OnMoved;
            Buttons().Released += OnReleased;
            Edges().CornerLeft += OnCornerLeft;
            Edges().EdgeSwiped += OnEdgeSwiped;
            Keys().PointMoved += OnPointMoved;
        }

        void OnPressed(object sender, GestureEventArgs e)
        {
            logger.Debug(Resources.StringTable.Text140());
            if (!state.HasValue)
            {
                state = TrackState.Stroke;
                builder.Reset(false);
                // A press within 100 ms of leaving a corner begins with that corner, so a quick
                // move off a corner still yields a corner gesture.
                if (DateTime.UtcNow - lastCornerHover.time < TimeSpan.FromMilliseconds(100))
                    builder.AddCorner(lastCornerHover.corner, e.Pos, false);
            }
            else if (state == TrackState.Edge || state == TrackState.EdgeRejected)
            {
                // From a corner state the press is first tried as corner plus key.
                builder.Reset(true);
                builder.AddCorner(Edges().GetCurrentCorner(), e.Pos, false);
            }

            builder.AddKey(e.Key.Value, e.Pos, false);
            if (AcceptFilter?.Invoke((builder.GetItems(), e.Pos, false)) ?? false)
            {
                e.SetShouldStart(true);
                builder.Validate();
                if (builder.Head is ModifierTrigger trigger && trigger.IsExclusive)
                {
                    e.Swallowed = true;
                    return;
                }
            }
            else
            {
                // A refused press from idle or mid-stroke drops back to idle with an empty
                // builder.
                if (state == TrackState.Stroke)
                {
                    state = null;
                    builder.Reset(false);
                    return;
                }
                if (state == TrackState.Edge || state == TrackState.EdgeRejected)
                {
                    // Retries with the key alone; if that is refused too, the builder goes back to
                    // holding only the current corner and the corner state is kept for the next
                    // press.
                    builder.Reset(false);
                    builder.AddKey(e.Key.Value, e.Pos, false);
                    if (AcceptFilter?.Invoke((builder.GetItems(), e.Pos, false)) ?? false)
                    {
                        e.SetShouldStart(true);
                        builder.Validate();
                        if (builder.Head is ModifierTrigger trigger2 && trigger2.IsExclusive)
                        {
                            e.Swallowed = true;
                            return;
                        }
                    }
                    else
                    {
                        builder.Reset(false);
                        builder.AddCorner(Edges().GetCurrentCorner(), e.Pos, false);
                    }
                }
            }
        }

        bool OnCornerFilter(RectEdgeCorner corner, Vec2 pos)
        {
            logger.Debug(Resources.StringTable.Text141(), corner);
            // Only an idle recognizer claims a corner.
            if (state.HasValue) return false;

            state = TrackState.Edge;
            builder.Reset(false);
            builder.AddCorner(corner, pos, false);
            if (AcceptFilter?.Invoke((builder.GetItems(), pos, false)) ?? false)
            {
                builder.Validate();
                return true;
            }
            // EdgeRejected rather than null lets a press made while still at the corner retry with
            // the key; OnCornerLeft returns it to idle.
            state = TrackState.EdgeRejected;
            builder.Reset(false);
            return false;
        }

        bool OnKeyFilter(TypedId key, Vec2 pos)
        {
            logger.Debug(Resources.StringTable.Text142(), key, state);
            if (!state.HasValue) return false;
            if (IgnoreKey?.Invoke(key) ?? false) return false;

            // With a button held, any other key joins the gesture as a chord.
            if (Buttons().GetIsActive() && Buttons().GetAnchor() != key)
            {
                if (key.IsThirdOrFourth())
                {
                    var now = DateTime.UtcNow;
                    // Returning true consumes a repeat that came sooner than DebounceInterval
                    // without adding it. Example: with the 100 ms default, a second such key 60 ms
                    // after the first is consumed.
                    if (now - lastDebounce < DebounceInterval)
                        return true;
                    lastDebounce = now;
                }
                logger.Trace(Resources.StringTable.Text143());
                builder.AddKey(key, pos, false);
                builder.Validate();
                return true;
            }

            // At an accepted corner with no button held, corner plus key is a full gesture
            // reported at once.
            if (state == TrackState.Edge)
            {
                logger.Trace(Resources.StringTable.Text144());
                builder.AddCorner(Edges().GetCurrentCorner(), pos, false);
                builder.AddKey(key, pos, false);
                if (key.IsThirdOrFourth())
                {
                    var now = DateTime.UtcNow;
                    if (now - lastDebounce < DebounceInterval)
                        return AcceptFilter?.Invoke((builder.GetItems(), pos, true)) ?? false;
                    lastDebounce = now;
                }
                if (AcceptFilter?.Invoke((builder.GetItems(), pos, false)) ?? false)
                {
                    builder.Validate();
                    // The removal runs before Complete, so handlers see the builder after it; Edge
                    // is set again because Complete clears the state, so further keys still fire
                    // while the pointer stays at the corner.
                    builder.RemoveLast(false);
                    Complete(false);
                    state = TrackState.Edge;
                    return true;
                }
                builder.RemoveLast(false);
                Complete(false);
                state = TrackState.Edge;
                return false;
            }
            return false;
        }

        bool OnKeyHeld(TypedId key)
        {
            logger.Debug(Resources.StringTable.Text145(), key, state);
            if (state.HasValue)
                return true;
            return false;
        }

        void OnMoved(object sender, MouseMove e)
        {
            if (SuppressPointMove?.Invoke() ?? false) return;

            // Any move not suppressed switches to Stroke, even from a corner state, so the
            // following release resets the builder instead of keeping the corner.
            state = TrackState.Stroke;
            builder.AddPoint(e.Pos, true);
        }

        void OnReleased(object sender, StrokeEndEventArgs e)
        {
            logger.Debug(Resources.StringTable.Text146(), e.Key);
            // Saved before Complete, which sets the state to null.
            var previous = state;
            // A timed-out release is passed as cancelled; the event is marked valid only when the
            // handlers return true.
            if (Complete(e.IsTimeout))
                e.SetValid(true);

            // After a press at a corner, the state is restored and the last item removed so the
            // corner stays for the next press.
            if (previous == TrackState.Edge || previous == TrackState.EdgeRejected)
            {
                logger.Trace(Resources.StringTable.Text147());
                state = previous;
                builder.RemoveLast(false);
                return;
            }
            logger.Trace(Resources.StringTable.Text148());
            builder.Reset(false);
        }

        void OnCornerLeft(RectEdgeCorner corner, Vec2 pos, double distance)
        {
            logger.Debug(Resources.StringTable.Text149(), corner, state);
            lastCornerHover = (DateTime.UtcNow, corner);
            if (state == TrackState.EdgeRejected)
            {
                state = null;
                return;
            }
            if (state != TrackState.Edge) return;

            // Edges are compared with the edge leave distance and corners with the hit distance.
            if (distance < (corner.IsEdge() ? Edges().GetEdgeLeaveDistance() : Edges().GetHitDistance()))
            {
                logger.Debug(Resources.StringTable.Text150());
                builder.Reset(true);
            }

            // With no button held, or with an anchor equal to the default id, leaving the corner
            // ends the gesture and clears the builder.
            if (!Buttons().GetIsActive() || Buttons().GetAnchor() == default(TypedId))
            {
                Complete(false);
                builder.Reset(false);
            }
        }

        void OnEdgeSwiped(RectEdge edge, Vec2 pos)
        {
            if (logger.IsTraceEnabled)
                logger.Trace(Resources.StringTable.Text151(), edge.ToString().Substring(0, 1));
            if (state != TrackState.Edge) return;

            // Acts only while a corner gesture whose head item is an EdgeCornerTarget is active.
            if (builder.Head is EdgeCornerTarget target)
            {
                var now = DateTime.UtcNow;
                // Swipe events more than 250 ms apart add the corner again, and only once the
                // builder holds more than one item; closer ones add points along the edge. The
                // time is updated on both paths, so a steady run of swipes keeps adding points.
                if (now - lastEdgeSwipe > TimeSpan.FromMilliseconds(250))
                {
                    if (builder.ItemCount() > 1)
                        builder.AddCorner(target.EdgeCorner, pos, true);
                }
                else builder.AddPointOnEdge(pos, edge, true);
                lastEdgeSwipe = now;
            }
        }

        void OnPointMoved(Vec2 pos)
        {
        }

        bool Complete(bool cancelled = false)
        {
            // When idle, returns false without raising handlers.
            if (state.HasValue)
            {
                state = null;
                // With several handlers the result is the last one's return value; with none it is
                // false.
                return gestureCompleted?.Invoke(builder.GetItems(), cancelled) ?? false;
            }
            return false;
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }

    internal static class GestureExtensions
    {
        /// <summary>
        /// True for a single trigger press, or a corner followed by one trigger, when
        /// IsThirdOrFourth is false for that trigger's key.
        /// </summary>
        public static bool IsPressAndHold(this GesturePath gesture)
        {
            bool single = gesture.Count == 1
                && gesture.First() is ModifierTrigger first
                && !first.Key.IsThirdOrFourth();
            bool afterEdge = gesture.Count == 2
                && gesture.First() is EdgeCornerTarget
                && gesture.Last() is ModifierTrigger last
                && !last.Key.IsThirdOrFourth();
            return single | afterEdge;
        }
    }
}
