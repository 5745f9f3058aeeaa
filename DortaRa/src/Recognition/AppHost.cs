/*
 * Connects a gesture recognizer to a set of gesture intents, deciding whether a starting gesture
 * is accepted, which intent the growing path matches, and when that intent's command runs. The
 * constructor installs callbacks on the recognizer. OnGestureStarting resolves the target and
 * collects candidate intents, and OnGestureUpdated re-ranks them on each update and may run a
 * command at once. OnGestureEnded runs or finishes the pending intent, while OnKeyDown and
 * IsExecutionCalled consult the pending state. The nullable pending tuple and the candidates list
 * are the state these callbacks share, so an accepted start must precede the updates and the end.
 * While CurrentIntent is set, normal matching is bypassed and each update is copied into that
 * intent's gesture instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Resources;
using NLog;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Reactive.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Windows;
using Recognition;
using DortaRa.CGMath;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace Recognition
{
    class AppHost
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public event Action<(GesturePath, Vec2, bool)> gesture;
        /// <summary>
        /// The tested flag is true only for notifications raised while CurrentIntent is set:
        /// UpdateExecuting for intentRecognize and the first branch of OnGestureEnded for
        /// intentUpdate.
        /// </summary>
        public event Action<(GestureIntent intent, bool fin, bool tested)> intentRecognize;
        public event Action<(GestureIntent intent, GesturePath path, bool fin, bool tested)> intentUpdate;
        public event Action<(GestureIntent intent, GesturePath path)> intentExecute;
        readonly RxProp<GestureIntent> currentIntent = new RxProp<GestureIntent>();
        TargetMode fallbackMode;
        readonly RxProp<bool> isEnabled = new RxProp<bool>(true);
        
        /// <summary>
        /// Candidates whose gesture distance to the path exceeds this value are skipped in
        /// OnGestureUpdated; a distance exactly equal to it still counts.
        /// </summary>
        double matchThreshold = 0.05;
        /// <summary>
        /// Lets a higher-level candidate displace a closer lower-level one in OnGestureUpdated, and
        /// serves as the strict neighbour bound in AppendNearbyGestures.
        /// </summary>
        double proximityTolerance = 0.01;
        
        bool skipFullScreenTargets;
        public readonly ItemViewModel platform;

        /// <summary>
        /// Filled by Resolve in OnGestureStarting and scanned on every update; both lists are
        /// cleared and reused across gestures.
        /// </summary>
        List<(GestureIntent, GestureGroup)> candidates = new List<(GestureIntent, GestureGroup)>(128);
        List<(GestureIntent, GestureGroup, double)> ranked = new(32);
        TargetQuery targetQuery;
        TargetMode targetMode;

        /// <summary>
        /// Valid only when it has a value; <c>ExecutionCalled</c> tells whether the command of <c>intent</c> has already been executed.
        /// </summary>
        (GestureIntent intent, GesturePath path, bool ExecutionCalled)? pending;

        public GestureRecognizer recognizer;

        int startDragTimeout = 250;

        public RxProp<GestureIntent> CurrentIntent => currentIntent;

        public TargetMode FallbackMode
        {
            get => fallbackMode;
            set => fallbackMode = value;
        }

        public RxProp<bool> IsEnabled => isEnabled;

        public double MatchThreshold
        {
            get => matchThreshold;
            set => matchThreshold = value;
        }

        public double ProximityTolerance
        {
            get => proximityTolerance;
            set => proximityTolerance = value;
        }

        public bool SkipFullScreenTargets
        {
            get => skipFullScreenTargets;
            set => skipFullScreenTargets = value;
        }

        public int StrokeTolerance
        {
            get => recognizer.GetStrokeTolerance();
            set => recognizer.SetStrokeTolerance(value);
        }

        public int StartDragTimeout
        {
            get => startDragTimeout;
            // The setter stores the value and forwards it to the recognizer immediately, even
            // while an intent is executing.
            set => recognizer.Buttons().SetStartDragTimeoutMs((startDragTimeout = value));
        }

        RxProp<GestureSet> CurrentSet => platform.CurrentItem;

        /// <summary>
        /// Keyed by target level, so it holds at most one candidate per level: the closest, with
        /// ties going to the later entry in candidates.
        /// </summary>
        Dictionary<int, (GestureIntent, GestureGroup, double)> bestPerLevel = new(10);
        /// <summary>
        /// Never returns 0, which stays consistent only because the levels in ranked come from
        /// distinct bestPerLevel keys.
        /// </summary>
        private static readonly Comparison<(GestureIntent intent, GestureGroup target, double distance)> levelComparison = (a, b) => a.target.Level() <= b.target.Level() ? -1 : 1;
        private static readonly Stopwatch stopwatch = new Stopwatch();
        
        /// <summary>
        /// Each constructor call overwrites this, so the most recently built host is the one
        /// exposed.
        /// </summary>
        public static AppHost Instance { get; private set; }

        public AppHost(ItemViewModel platform)
        {
            Instance = this;
            this.platform = platform;
            recognizer = platform.Recognizer;
            CurrentIntent.Subscribe(OnCurrentIntentChanged);
            recognizer.AcceptFilter = OnGestureStarting;
            recognizer.builder.AddCompletionCheck(OnGestureUpdated);
            recognizer.AddGestureCompletedHandler(OnGestureEnded);
            recognizer.IgnoreKey = OnKeyDown;
            // Pointer moves are suppressed only while a pending intent's command has already run.
            recognizer.SuppressPointMove = IsExecutionCalled;
        }

        /// <summary>
        /// While an intent is executing the start drag timeout is int.MaxValue. Otherwise it falls
        /// back to StartDragTimeout.
        /// </summary>
        void OnCurrentIntentChanged(GestureIntent value) => recognizer.Buttons().SetStartDragTimeoutMs(value != null ? int.MaxValue : StartDragTimeout);

        /// <summary>
        /// Returns true while a current intent is set, unless the path is a lone FirstZero modifier
        /// trigger. Otherwise it returns the consumed flag computed from pending, or false when
        /// nothing is pending.
        /// </summary>
        bool OnGestureEnded(GesturePath path, bool ExecutionCalled)
        {
            logger.Debug(StringTable.Text153(), path);

            if (CurrentIntent.Value != null)
            {
                intentUpdate?.Invoke((null, path, false, true));
                if (path.Count == 1 && path.Last() is global::App.ModifierTrigger pt && pt.Key == TypedId.FirstZero)
                    return false;
                
                return true;
            }
            
            logger.Debug(StringTable.Text154(), pending?.intent);
            // pending is cleared before any command runs, so OnKeyDown and IsExecutionCalled see
            // nothing pending during and after it.
            if (pending.Let(out var data))
            {
                var consumed = true;
                pending = null;
                
                if (!data.ExecutionCalled)
                {
                    // For a press-and-hold path with the passed flag set, nothing runs; the intent
                    // is dropped so no OnEnd follows, and listeners get a null intent with fin
                    // false.
                    if (GestureExtensions.IsPressAndHold(path) && ExecutionCalled)
                    {
                        data.ExecutionCalled = true;
                        data.intent = null;
                        consumed = false;
                    }
                    else
                    {
                        logger.Debug(StringTable.Text155(), data.intent);
                        intentExecute?.Invoke((data.intent, data.path));
                        // Runs with the targetQuery and targetMode captured when the gesture
                        // started.
                        data.intent.Command.Value?.Execute(data.intent, data.path, targetQuery, platform.Locator, targetMode);
                        data.intent.Command.Value?.OnEnd();
                    }
                }
                else
                {
                    // The command already ran at recognition, so only OnEnd is due; the end counts
                    // as consumed only when the passed flag is false.
                    consumed = !ExecutionCalled;
                    data.intent?.Command.Value?.OnEnd();
                }


                // fin is true only when the command ran in this method, because
                // data.ExecutionCalled is read after the branches above may have changed it.
                intentUpdate?.Invoke((data.intent, data.path, !data.ExecutionCalled, false));
                return consumed;
            }

            intentUpdate?.Invoke((null, path, false, false));
            return false;
        }

        bool UpdateExecuting(GesturePath path, GestureIntent intent)
        {
            // A lone FirstZero or FirstOne modifier trigger leaves the executing intent's gesture
            // untouched and reports false.
            if (path.Count == 1 && path.First() is global::App.ModifierTrigger pt && (pt.Key == TypedId.FirstZero || pt.Key == TypedId.FirstOne))
                return false;
            
            // The executing intent's gesture is replaced with the current path before listeners
            // are told.
            intent.Gesture.Clear();
            path.CopyTo(intent.Gesture);

            intentRecognize?.Invoke((intent, false, true));
            return true;
        }
        
        bool OnGestureUpdated(GesturePath path)
        {
            logger.Trace(StringTable.Text156(), path);
            
            // no updates while executing
            if (CurrentIntent.Let(out var executing) != null)
                return UpdateExecuting(path, executing);
            
            if (logger.IsDebugEnabled)
                stopwatch.Restart();
            // An empty path clears candidates, so nothing can match again until the next accepted
            // start refills them.
            if (path.Count == 0)
                candidates.Clear();

            bestPerLevel.Clear();
            foreach (var candidate in candidates)
            {
                var (intent, target) = candidate;

                var distance = intent.Gesture.DistanceTo(path);

                // just do not compare and store
                if(distance > matchThreshold)
                    continue;
                
                //filter successors
                bestPerLevel.TryGetValue(target.Level(), out var stored);
                // A missing level yields a default tuple with a null intent; the <= lets a later
                // candidate at equal distance replace the stored one.
                if (stored.Item1 == null || distance <= stored.Item3)
                {
                    //storing it in the filtering dict
                    bestPerLevel[target.Level()] = (intent, target, distance);
                }
            }

            //cast back to item list
            ranked.Clear();
            foreach (var kvp in bestPerLevel)
            {
                ranked.Add(kvp.Value);
            }

            //sorting ascending
            ranked.Sort(levelComparison);

            // ranked is in ascending level order, so best starts at the lowest level. A higher
            // level replaces it if closer, or if shapeDist is under proximityTolerance. With
            // tolerance 0.01, level 0 at 0.030 and level 1 at 0.036 differ by 0.006, so level 1
            // wins although farther.
            var best = default((GestureIntent intent, GestureGroup target, double distance));
            foreach (var pair in ranked)
            {
                var (intentCurrent, targetCurrent, distanceCurrent) = pair;
                if (best.intent == null)
                {
                    best = (intentCurrent, targetCurrent, distanceCurrent);
                }
                else
                {
                    // shapeDist is the smaller of the two intents' mutual shape distance and the
                    // gap between their path distances, so either one being small is enough.
                    var shapeDist = intentCurrent.Gesture.DistanceTo(best.intent.Gesture);
                    shapeDist = Math.Min(shapeDist, Math.Abs(distanceCurrent - best.distance));
                    // the priority is already sorted in candidates, 
                    // which means one intent comes later is not guaranteed with a smaller or even equal priority
                    if (distanceCurrent < best.distance || 
                        // or less distance while their priority are close
                        shapeDist < proximityTolerance)
                        best = (intentCurrent, targetCurrent, distanceCurrent);
                }
            }
            
            

            if (logger.IsDebugEnabled && stopwatch.ElapsedMilliseconds >= 1)
                logger.Debug(StringTable.Text157(), stopwatch.ElapsedMilliseconds);


            var toBeExecuted = best.intent;
            
            // An unchanged choice on a points segment returns early, keeping pending and skipping
            // both OnEnd and re-execution; null equals null here, so this also applies when
            // nothing is pending and nothing matched.
            if (pending?.intent == toBeExecuted && path.Last() is global::App.PointsSegment) return true;
            
            // if last execuatble has not yet been invoked onEnd()
            var previousExecBundle = pending;
            pending = null;
            // A previous intent whose command already ran gets OnEnd once the choice moves to
            // another intent or to none.
            if (previousExecBundle is { Item3: true } exec && exec.Item1 != toBeExecuted)
            {
                exec.Item1.Command.Value?.OnEnd();
            }

            if (toBeExecuted == null)
            {
                // The null notification is sent only when something was pending, so listeners are
                // not told of a loss that never had a match.
                if (previousExecBundle.HasValue)
                    intentRecognize?.Invoke((null, false, false));
                return false;
            }
            else
            {
                var execWhenRecognized = toBeExecuted.ExecuteOnRecognize.Value;
                // The third field records whether the command runs now; OnGestureEnded reads it to
                // choose between running the command and only calling OnEnd.
                pending = (toBeExecuted, path, execWhenRecognized);

                if (execWhenRecognized)
                {
                    logger.Debug(StringTable.Text158(), toBeExecuted);
                    intentExecute?.Invoke((toBeExecuted, path));
                    toBeExecuted.Command.Value?.Execute(toBeExecuted, path, targetQuery, platform.Locator, targetMode);

                    // A modifier trigger ending the path is marked to eat later keys, and the
                    // builder is locked after an immediate execution.
                    if(path.Last() is global::App.ModifierTrigger pt1)
                        pt1.EatsLaterKeys = true;

                    recognizer.builder.SetLocked(true);
                }

                intentRecognize?.Invoke((toBeExecuted, execWhenRecognized, false));
                return true;
            }
        }

        bool OnGestureStarting((GesturePath, Vec2, bool) e)
        {
            // While a current intent is set, only a path whose start matches a general trigger is
            // accepted, and candidates and pending are left untouched.
            if (CurrentIntent.Neq(null))
            {//don't care about triggers, simply send the gesture
                var hasTrigger = CurrentSet.Value.General.Triggers.FindBy(e.Item1, TriggerDef.STARTS_WITH, out var _);
                if (hasTrigger && !e.Item3)
                    gesture?.Invoke((e.Item1, e.Item2, true));
                
                logger.Debug(StringTable.Text159(), hasTrigger, e.Item1);
                
                return hasTrigger;
            }

            if (!isEnabled.Value)
            {
                logger.Trace(StringTable.Text160(), e.Item1);
                return false;
            }

            if (skipFullScreenTargets && platform.Locator.IsFullScreen(e.Item2))
            {
                logger.Debug(StringTable.Text161()); 
                return false;
            }

            // A true result from MatchesNoTrigger rejects the gesture.
            if (CurrentSet.Value.MatchesNoTrigger(e.Item1))
            {
                logger.Trace(StringTable.Text162(), e.Item1);
                return false;
            }

            // Reached only by starts that passed the checks above, so a new accepted gesture never
            // inherits the previous pending intent, while rejected starts leave it unchanged.
            pending = null;
            
            // Paths beginning at an edge or corner target use Focused mode, all others
            // FallbackMode; the mode and the located query are kept for later Execute calls.
            targetMode = e.Item1.First() is global::App.EdgeCornerTarget 
                ? TargetMode.Focused 
                : fallbackMode;

            targetQuery = platform.Locator.Locate(e.Item2, targetMode);

            logger.Debug(StringTable.Text163(), targetQuery);

            //get the match candidates
            candidates.Clear();
            
            // Resolve returning false, or true with no candidates, rejects the start. Otherwise
            // the result follows info.Enabled, and the gesture event fires only when enabled and
            // the third flag is false.
            if (CurrentSet.Value.Resolve(platform.HitTester, e.Item1, in targetQuery, candidates, out var info))
            {
                var count = candidates.Count;
                if (count == 0)
                {
                    logger.Debug(StringTable.Text164(), e.Item1);
                    return false;
                }
                else
                {
                    var enabled = info.Enabled.Value;
                    if (enabled && !e.Item3)
                        gesture?.Invoke((e.Item1, e.Item2, false));
                    
                    logger.Debug(StringTable.Text165(), enabled, e.Item1);
                    
                    return enabled;
                }
            }
            else
            {
                logger.Debug(StringTable.Text166());
                return false;
            }
        }

        public void AppendNearbyGestures(GesturePath path, GesturePath newPath)
        {
            var targets = platform.CurrentItem.Value.AllTargets();
            // Copies newPath into the gesture of every other intent lying within
            // ProximityTolerance of path.
            foreach (var result in FindNearbyIntents(targets, path, ProximityTolerance))
            {
                var intent = result.intent;
                logger.Debug(StringTable.Text167(), intent);
                newPath.CopyTo(intent.Gesture);
            }
        }

        /// <summary>
        /// Lazily yields each intent whose gesture is strictly closer than threshold, skipping the
        /// intent that owns gesture by reference; with threshold 0.01, 0.009 is kept and 0.01
        /// dropped.
        /// </summary>
        public IEnumerable<(GestureGroup target, GestureIntent intent, double distance)> FindNearbyIntents(
            IEnumerable<GestureGroup> targets, GesturePath gesture, double threshold)
        {
            foreach (var target in targets)
            {
                var intents = target.Intents;
                foreach (var intent in intents)
                {
                    if (ReferenceEquals(gesture, intent.Gesture))
                        continue;
                    var dist = intent.Gesture.DistanceTo(gesture);
                    if (dist >= threshold)
                        continue;
                    yield return (target, intent, dist);
                }
            }
        }

        /// <summary>
        /// Consulted only after the pending command has run. Primary, which is also ICommand's
        /// default, gives false, and Secondary or Tertiary give true. Any other value, or no
        /// executed command, gives false.
        /// </summary>
        bool OnKeyDown(TypedId key)
        {
            var command = pending?.intent?.Command.Value;
            if (command != null && pending.Value.ExecutionCalled)
            {
                switch (command.OnKeyDown(key))
                {
                    case ShellRegion.Primary: return false;
                    case ShellRegion.Tertiary: return true;
                    case ShellRegion.Secondary: return true;
                }
            }

            return false;
        }

        /// <summary>
        /// False when nothing is pending, as well as before the pending command runs.
        /// </summary>
        bool IsExecutionCalled() => pending?.ExecutionCalled == true;
    }
}
