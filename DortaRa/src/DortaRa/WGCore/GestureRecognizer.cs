/*
 * Builds a Gesture as a list of steps from input events: arrivals at a screen edge or corner, key
 * presses, and pointer moves that are merged into stroke steps. _lastPos holds the last accepted
 * pointer position, and moves shorter than a threshold from it are ignored. Steps are taken from
 * per-type object pools and handed back to them on Clear and Pop. Each mutating method can raise
 * GestureChanged when called with notify set.
 */
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace DortaRa.WGCore;

public class GestureRecognizer {
    Vec2? _lastPos;
    /// <summary>
    /// Minimum distance for an accepted move, compared as a squared length in Move; MinMoveAfterKey
    /// replaces it while the last step is a KeyDownStep.
    /// </summary>
    public int MinMove { get; set; } = 10;
    public int MinMoveAfterKey { get; set; } = 25;
    public event System.Func<Gesture, bool>? GestureChanged;

    Gesture _gesture = new(null);

    public Gesture Gesture => _gesture;

    /// <summary>
    /// Move stops appending once the current stroke holds more points than this.
    /// </summary>
    public int MaxStrokePointCount = 1024;

    /// <summary>
    /// Every method that adds a step returns early once this many steps exist.
    /// </summary>
    public int MaxSteps = 8;

    public int EdgeMinMove = 10;

    ObjectPool<MoveToEdgeCornerStep> _ecPool = new(() => new(default), null);
    ObjectPool<StrokeStep> _strokePool = new(() => new(128), null);
    ObjectPool<KeyDownStep> _keyDownPool = new(() => new(default), null);


    /// <summary>
    /// Pre-fills each pool so the first steps of a gesture come from the pool.
    /// </summary>
    public GestureRecognizer() {
        _ecPool.Fill(2);
        _strokePool.Fill(2);
        _keyDownPool.Fill(4);
    }

    public void Clear(bool notify = false) {
        _lastPos = null;
        foreach(var s in _gesture.Steps)
            returnStep(s);
        _gesture.Steps.Clear();

        if(notify)
            NotifyGestureChanged();
    }

    /// <summary>
    /// An edge or corner step is only added while fewer than MaxSteps exist, and any earlier steps
    /// are cleared first, so it becomes the first step.
    /// </summary>
    public void EdgeCorner(RectEdgeCorner edgeCorner, Vec2 pos, bool notify = false) {
        if(_gesture.Steps.Count >= MaxSteps)
            return;

        if(_gesture.Steps.Count > 0)
            Clear();
        _lastPos = pos;
        MoveToEdgeCornerStep step = _ecPool.Get();
        step.EdgeCorner = edgeCorner;

        _gesture.Steps.Add(step);

        if(notify)
            NotifyGestureChanged();
    }

    public void KeyDown(Key key, Vec2 pos, bool notify = false) {
        var steps = _gesture.Steps;
        if(steps.Count >= MaxSteps)
            return;

        _lastPos = pos;

        var replaced = false;
        // if already contains key down
        if(steps.Count > 1) {
            // When the last step is a KeyDownStep with EatsLaterKeys set, the new key overwrites
            // it instead of adding a step; this only applies when more than one step exists.
            if(steps[steps.Count - 1] is KeyDownStep { EatsLaterKeys: true } existing) {
                existing.Key = key;
                replaced = true;
            }
        }

        if(!replaced) {
            KeyDownStep step = _keyDownPool.Get();
            step.Key = key;
            step.EatsLaterKeys = false;
            steps.Add(step);
        }

        if(notify)
            NotifyGestureChanged();
    }

    public void Move(Vec2 pos, bool notify = false) {
        Move(pos, null, notify);
    }

    public void Move(Vec2 pos, RectEdge? onEdge, bool notify = false) {
        if(_gesture.Steps.Count >= MaxSteps)
            return;

        if(_gesture.LastStep() is StrokeStep stroke && stroke.Count() > MaxStrokePointCount)
            return;


        if(_gesture.LastStep() is KeyDownStep { EatsLaterKeys: true })
            return;

        // The first move after a reset only anchors the position and records nothing.
        if(_lastPos == null) {
            _lastPos = pos;
            return;
        }

        var minMove = LastStep is KeyDownStep ? MinMoveAfterKey : MinMove;

        var move = pos - _lastPos.Value;
        // With MinMove 10, a move of (6,8) has squared length 100, not below 100, and is accepted;
        // (6,7) gives 85 and is dropped.
        if(move.LengthSquared() < (onEdge.HasValue ? EdgeMinMove * EdgeMinMove : minMove * minMove))
            return;

        var lastPos = _lastPos.Value;
        _lastPos = pos;

        StrokeStep? strokeStep = _gesture.LastStep() as StrokeStep;

        var moveDir = move.ClosestAxis4();
        // On an edge only moves along that edge count: the left and right edges need an Up or Down
        // direction, the top and bottom edges Left or Right.
        if(onEdge.Let(out var edge)) {
            if((edge is RectEdge.Left or RectEdge.Right && moveDir is not (AxisDir.Up or AxisDir.Down)) ||
               (edge is RectEdge.Top or RectEdge.Bottom && moveDir is not (AxisDir.Left or AxisDir.Right))) {
                return;
            }
        }

        // A new stroke starts with both the previous and the current position, so it has a
        // direction from its first move.
        if(strokeStep == null) {
            var step = _strokePool.Get();
            step.Clear();
            step.Append(lastPos);
            step.Append(pos);
            _gesture.Steps.Add(step);
        } else
            strokeStep.Append(pos);

        if(notify)
            NotifyGestureChanged();
    }

    /// <summary>
    /// Gives a step back to the pool of its type; any other IStep type throws ArgumentException.
    /// </summary>
    private void returnStep(IStep step) {
        switch(step){
            case MoveToEdgeCornerStep s: _ecPool.Return(s); return;
            case StrokeStep s: _strokePool.Return(s); return;
            case KeyDownStep s: _keyDownPool.Return(s); return;
            default: throw new ArgumentException();
        }
    }

    /// <summary>
    /// Resetting _lastPos means the next Move only re-anchors instead of extending a stroke.
    /// </summary>
    public void Pop(bool notify = false) {
        _lastPos = null;
        if(_gesture.Steps.Count > 0) {
            returnStep(_gesture.Steps.Pop());
            if(notify)
                NotifyGestureChanged();
        }
    }

    public bool NotifyGestureChanged() => GestureChanged?.Invoke(Gesture) ?? false;
    public int StepCount => _gesture.Steps.Count;
    public IStep? FirstStep => Gesture.FirstStep();
    public IStep? LastStep => Gesture.LastStep();
}
