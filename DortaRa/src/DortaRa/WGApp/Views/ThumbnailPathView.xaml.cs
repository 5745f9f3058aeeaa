/*
 * Draws a thumbnail of a GesturePath and can replay it as a looping animation. A gesture change
 * marks the view dirty, and the next arrange rebuilds it for the current size. Point segments
 * become a path fitted into the box, modifier triggers become pooled labels grouped where each run
 * starts, and edge or corner targets become a colored border side or a corner label. The same pass
 * fills _animSeq, which Replay walks step by step with a pooled ReplayTimer and a tween, until
 * StopReplay shows every step complete.
 */
using System;
using DortaRa.StdEx;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DortaRa.WGCore;
using System.Windows.Threading;
using System.Windows.Media;
using DortaRa.CGMath;
using TinyTween;
using Recognition;
using App;

namespace DortaRa.WGApp.Views
{
    internal partial class ThumbnailPathView : Border
    {
        /// <summary>
        /// One replay step. For _path, from and to become fractions of the guide's points; for
        /// labels they run from 0 to 1. The running copy in anim has delay and wait decremented
        /// each tick.
        /// </summary>
        private struct AnimStep
        {
            public UIElement? target;
            public float delay, wait, dur;
            public float from, to;
        }

        /// <summary>
        /// Labels are shared by all views; a rented label is made visible again because replay
        /// hides labels below half progress.
        /// </summary>
        private static readonly ObjectPool<ModifierLabel> labelPool = new(() => new(), label => 
        {
            label.Visibility = Visibility.Visible; 
        }, -1);

        ReplayTimer _replayTimer;

        EventHandler<long> _timerCb;
        /// <summary>
        /// Timers are shared by all views; returning one disables it and drops its Context and
        /// Tick, so a reused timer carries no handler from another view.
        /// </summary>
        private static ObjectPool<ReplayTimer> _replayTimerPool = new(() =>
        {
            Console.WriteLine("new replayTimer");
            var r = new ReplayTimer();
            r.Interval = 10;
            r.Enabled = false;

            return r;
        }, timer =>
        {
            timer.Enabled = false;
            timer.Context = null;
            timer.Tick = null;

        }, -1);

        public static readonly DependencyProperty GestureProperty = DependencyProperty.Register(
            nameof(Gesture),
            typeof(GesturePath),
            typeof(ThumbnailPathView),
            new(OnGestureChanged));

        public static readonly DependencyProperty IsReplayingProperty =
            DependencyProperty.Register("IsReplaying", typeof(bool), typeof(ThumbnailPathView), new(OnIsReplayingChanged));

        private List<AnimStep> _animSeq = new(4);
        static void OnIsReplayingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var val = (bool)e.NewValue;
            var view = (ThumbnailPathView)d;
            if (val)
            {
                view.Replay();
            }
            else
            {
                view.StopReplay();
            }
        }


        UnsafeUnboxDpSetter<Thickness> _edgeSetter;

        public ThumbnailPathView()
        {
            InitializeComponent();
            this.Loaded += (sender, args) => SetDirty();
            // Every grid child goes back to the label pool; the cast holds because the grid only
            // receives pooled labels, from the corner case and from the group layout.
            this.Unloaded += (sender, args) =>
            {
                StopReplay();
                for (int i = 0, c = grid.Children.Count; i < c; i++)
                {
                    labelPool.Return((ModifierLabel)grid.Children[i]);
                }
                grid.Children.Clear();
            };

            _edgeSetter = new(_edge, Border.BorderThicknessProperty);
        }

        private static void OnGestureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = (ThumbnailPathView)d;

            // A replay in progress indexes _animSeq, which the rebuild clears, so it is stopped
            // first, whether the change comes from the setter, a binding or SetValue.
            obj.StopReplay();
            obj.SetDirty();
        }

        public GesturePath Gesture
        {
            get { return (GesturePath)GetValue(GestureProperty); }
            set
            {
                StopReplay();
                SetValue(GestureProperty, value);
                SetDirty();
            }
        }

        public bool IsReplaying
        {
            get => (bool)GetValue(IsReplayingProperty);
            set => SetValue(IsReplayingProperty, BoxPool.Get(value));
        }

        bool _dirty = true;
        Tween _tween = new Tween();

        /// <summary>
        /// The rebuild waits for the next arrange, so several changes before a layout pass cost one
        /// rebuild.
        /// </summary>
        void SetDirty()
        {
            _dirty = true;
            InvalidateArrange();
        }
        
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            if (_dirty)
            {
                _dirty = false;

                _arrangeItems(arrangeBounds);
            }

            return base.ArrangeOverride(arrangeBounds);
        }

        private void _arrangeItems(Size boxSize)
        {
            var gesture = Gesture;

            // Everything from the previous gesture is reset first, including the edge thickness,
            // so nothing remains when an early return below leaves the view empty.
            _path.Clear();
            _path.Progress = 1;
            _path.Update();
            _animSeq.Clear();

            for (int i = 0, c = grid.Children.Count; i < c; i++)
            {
                labelPool.Return((ModifierLabel)grid.Children[i]);
            }
            grid.Children.Clear();

            Thickness edgeThickness = default;
            _edgeSetter.Set(edgeThickness);

            {
                // _dirty is already false here, so a later arrange at a larger size does not
                // rebuild on its own; SetDirty is needed for that.
                if (gesture == null) return;
                // Fitting needs a real box. Sizes under the padding (10, 14) would make fit
                // (box - padding) negative.
                if (boxSize.IsEmpty || boxSize.Width < 10 || boxSize.Height < 14) return;

                using var guide = ListPool<Vec2>.Shared.Rent();

                // Each trigger adds (guide point count, trigger, label); each point segment, and
                // the end, add a separator with no trigger. Two triggers, a 5-point stroke, then
                // one trigger give two groups: the first two anchored at guide[0], the last at
                // guide[4], since index 5 is clamped to Count - 1.
                using var modifierLabels = ListPool<(int pointIndex, ModifierTrigger act, ModifierLabel label)>.Shared.Rent();
                foreach (var cmd in gesture)
                {
                    if (cmd is ModifierTrigger act)
                    {
                        var label = labelPool.Get();

                        // The label is only rented here; the group layout below adds it to the
                        // grid.
                        modifierLabels.Add((guide.Count, act, label));

                        _animSeq.Add(new()
                        {
                            target = label,
                            dur = 0.2f,
                            from = 0,
                            to = 1,
                        });
                    }
                    else if (cmd is PointsSegment move)
                    {
                        if (move.GetPoints() is null) continue;

                        // The duration is 1.25 times the stroke's Length() in raw gesture units;
                        // the loop below rescales it.
                        var duration = (float)new List<Vec2>(move.GetPoints()).Length() * 1.25f;

                        guide.AddRange(move.GetPoints()!);
                        // from and to hold the stroke's index range in guide and are later divided
                        // by guide.Count: strokes of 5 and 3 points give 0..5 and 5..8, then
                        // 0..0.625 and 0.625..1.
                        _animSeq.Add(new AnimStep
                        {
                            target = _path,
                            from = guide.Count - move.GetPoints()!.Count,
                            to = guide.Count,
                            dur = duration,
                        });

                        modifierLabels.Add((-1, default!, default!));
                    }
                    else if (cmd is EdgeCornerTarget trg)
                    {
                        // A side target draws a 2-pixel border on that one side, colored by the
                        // first character of the target's text.
                        if (trg.EdgeCorner.AsEdge(out var edge))
                        {
                            edgeThickness = edge switch
                            {
                                RectEdge.Top => new(0, 2, 0, 0),
                                RectEdge.Right => new(0, 0, 2, 0),
                                RectEdge.Bottom => new(0, 0, 0, 2),
                                RectEdge.Left => new(2, 0, 0, 0),
                            };
                            _edgeSetter.Set(edgeThickness);

                            _edge.BorderBrush = TriggerStringUtil.GetColor(trg.ToString()[0]);
                        }

                        else if (trg.EdgeCorner.AsCorner(out var corner))
                        {
                            var label = labelPool.Get();
                            grid.Children.Add(label);
                            label.Color = Colors.Black;
                            label.LabelOpacity = 1;
                            label.Text = cmd.ToString();

                            label.Measure(boxSize);
                            var desired = label.DesiredSize;
                            // Corner labels sit 4 pixels in from the corner's two sides: a 20×12
                            // label in a 100×80 box at bottom right lands at (76, 64).
                            var pos = new Point(
                                corner.HasEdge(RectEdge.Left) ? 4 : boxSize.Width - desired.Width - 4,
                                corner.HasEdge(RectEdge.Top) ? 4 : boxSize.Height - desired.Height - 4
                            );

                            label.Arrange(new(pos, desired));

                            _animSeq.Add(new()
                            {
                                target = label,
                                dur = 0.2f,
                                from = 0,
                                to = 1,
                            });
                        }
                    }
                }
                modifierLabels.Add((-1, default!, default!));

                // Gesture length is measured before recentering and scaling, so rawLength is in
                // original units and fittedLength is in box units.
                float rawLength = (float)new List<Vec2>(guide).Length();

                double fittedLength = 0;
                Vec2 padding = (10, 14);

                if (guide.Count > 0)
                {
                    (guide.List as List<Vec2>).RecenterInPlace();
                    fittedLength = (guide.List as List<Vec2>).Length();

                    // The scale is the smaller fit component, and the leftover space is split
                    // evenly together with the padding: a 110×64 box gives fit (100, 50), scale 50
                    // and offset ((10 + 50) / 2, (14 + 0) / 2) = (30, 7).
                    Vec2 fit = boxSize.ToVec2() - padding;
                    var minScale = fit.Min();
                    (guide.List as List<Vec2>).Scale(minScale);
                    (guide.List as List<Vec2>).Translate((padding + (fit - minScale)) / 2);

                    // The drawn path uses these derived point lists, while the label anchors below
                    // read guide itself.
                    using var modified = (guide.List as List<Vec2>).Expand(4);
                    using var even = (modified.List as List<Vec2>).EvenlyDistributeAlongPerimeter(0.5);

                    foreach (var pt in even)
                    {
                        _path.Add(pt.X, pt.Y);
                    }

                    _path.Update();
                }

                for (int i = 0; i < _animSeq.Count; i++)
                {
                    var anim = _animSeq[i];
                    if (anim.target == _path)
                    {
                        anim.from /= guide.Count;
                        anim.to /= guide.Count;
                        if (rawLength > 0)
                        {
                            // Rescales each stroke's duration from raw gesture length to on-screen
                            // length: dur = fittedLength * dur / rawLength * 0.5, floored at 0.1s. With
                            // rawLength = 200, fittedLength = 100 and dur = 250 (1.25 × a 200-long stroke),
                            // this gives 62.5s.
                            anim.dur = Math.Max(0.1f, (float)fittedLength * anim.dur / rawLength * 0.5f);
                        }

                        else anim.dur = 0.1f;
                    }

                    // The last step holds for 0.5 s before the loop starts again.
                    if (i == _animSeq.Count - 1) anim.wait = 0.5f;

                    _animSeq[i] = anim;
                }

                int beg = 0;
                for (int i = 0; i < modifierLabels.Count; i++)
                {
                    if (modifierLabels[i] is { act: null })
                    {
                        // The entry at beg has a label only if the group holds at least one
                        // trigger; separators carry none, so empty groups are skipped.
                        if (modifierLabels[beg] is { label: { } } begTp)
                        {
                            //average over guide
                            var itemSize = new Vec2(12, 10);
                            var itemSpacing = -3;

                            // Labels are 12 wide and overlap by 3, so n labels span 9n + 3: three
                            // labels span 30 and are centered on the anchor point.
                            double groupWidth = (i - beg) * (itemSize.X + itemSpacing) - itemSpacing;

                            Vec2 pt;
                            if (guide.Count == 0) pt = boxSize.ToVec2() / 2 - (groupWidth / 2, itemSize.Y / 2);
                            else pt = guide[Math.Min(begTp.pointIndex, guide.Count - 1)] - (groupWidth / 2, itemSize.Y / 2);
                            var orig = pt;

                            for (int j = 0; j < i - beg; j++)
                            {
                                var (_, act, ml) = modifierLabels[beg + j];

                                var text = act.ToString();
                                grid.Children.Add(ml);
                                ml.Text = text;
                                ml.Color = TriggerStringUtil.GetColor(text[0]).Color;
                                // Only the first label of the first group is fully opaque; the
                                // rest are drawn at 0.55.
                                ml.LabelOpacity = (beg == 0 && j == 0) ? 1 : 0.55;

                                pt = orig + (j * (itemSize.X + itemSpacing), 0);
                                ml.Arrange(new(pt.X, pt.Y, itemSize.X, itemSize.Y));
                            }
                        }
                        beg = i + 1;
                    }
                }
            }
        }



        public void Replay()
        {
            StopReplay();

            if (_animSeq.Count == 0) return;

            // A state of -1 makes NextState start at step 0 and reset every step to zero progress;
            // the callback is kept in _timerCb so StopReplay can detach it.
            state = -1;
            NextState();

            _replayTimer = _replayTimerPool.Get();
            _replayTimer.Tick -= _timerCb;
            _replayTimer.Tick += _timerCb = OnTimerTick;
            _replayTimer.Start();
        }

        /// <summary>
        /// Advances and wraps to 0, resetting all steps to zero at each wrap so the loop replays
        /// from a blank view. The step is copied into anim, so decrementing delay and wait leaves
        /// _animSeq unchanged.
        /// </summary>
        void NextState()
        {
            state++;
            if (state == _animSeq.Count) state = 0;
            if (state == 0) setAnimProgress(-1/*all*/, 0);

            anim = _animSeq[state];

            _tween.Start(anim.from, anim.to, anim.dur, ScaleFuncs.QuadraticEaseOut);
        }

        int state = 0;

        AnimStep anim;
        void OnTimerTick(Object? _, long elapsedMs)
        {
            var t = elapsedMs / 1000f;

            // Each tick first uses up the delay, then advances the tween, and once the tween has
            // stopped uses up the wait before moving to the next step.
            if ((anim.delay -= t) > 0) return;

            _tween.Update(t);
            setAnimProgress(state, _tween.Output);

            if (_tween.State == TinyTween.TweenState.Stopped)
            {
                if ((anim.wait -= t) > 0) return;
                NextState();
            }
        }

        void setAnimProgress(int state, float progress)
        {
            if(state < 0)
            {
                for (int i = 0; i < _animSeq.Count; i++)
                {
                    setAnimProgress(i, progress);
                }
                return;
            }

            var anim = _animSeq[state];
            if (anim.target == _path)
            {
                // All path steps drive the same _path, so its Progress is the current tween
                // output, a fraction of the guide between the step's from and to.
                _path.Progress = progress;
                _path.Update();
            }

            else if (anim.target is ModifierLabel ml)
            {
                // Labels switch from hidden to visible at progress 0.5; Hidden keeps their layout
                // slot.
                ml.Visibility = progress < 0.5f ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public void StopReplay()
        {
            if (_replayTimer == null) return;

            // Every step is shown at full progress so a stopped view shows the complete thumbnail,
            // and the timer then goes back to the shared pool.
            setAnimProgress(-1, 1);
            _replayTimer.Stop();
            _replayTimer.Tick -= _timerCb;
            _timerCb = null;
            _replayTimerPool.Return(_replayTimer);
            _replayTimer = null;
        }

    }
}
