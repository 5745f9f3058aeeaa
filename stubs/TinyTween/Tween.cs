// Stand-in for the TinyTween tweening library: a float tween driven by elapsed seconds through an easing function.
namespace TinyTween
{
    /// <summary>
    /// Maps progress in [0, 1] to eased progress.
    /// </summary>
    public delegate float ScaleFunc(float progress);

    public enum TweenState
    {
        Running,
        Stopped,
    }

    public static class ScaleFuncs
    {
        public static readonly ScaleFunc QuadraticEaseOut = p => p * (2 - p);

        public static readonly ScaleFunc CubicEaseIn = p => p * p * p;
    }

    /// <summary>
    /// Moves Output from a start value to an end value over a duration in seconds. Start sets Output
    /// to the start value; each Update adds elapsed time (clamped to the duration) and sets Output to
    /// start + (end - start) * scale(elapsed / duration). The tween stops when the duration is reached.
    /// </summary>
    public class Tween
    {
        private float _start, _end, _duration, _elapsed;
        private ScaleFunc _scaleFunc;

        public float Output { get; private set; }

        public TweenState State { get; private set; } = TweenState.Stopped;

        public void Start(float start, float end, float duration, ScaleFunc scaleFunc)
        {
            _start = start;
            _end = end;
            _duration = duration;
            _scaleFunc = scaleFunc;
            _elapsed = 0;
            Output = start;
            State = TweenState.Running;
        }

        public void Update(float elapsedSeconds)
        {
            if (State != TweenState.Running)
            {
                return;
            }

            _elapsed += elapsedSeconds;
            if (_elapsed >= _duration)
            {
                _elapsed = _duration;
                State = TweenState.Stopped;
            }

            float progress = _duration > 0 ? _elapsed / _duration : 1;
            Output = _start + (_end - _start) * _scaleFunc(progress);
        }
    }

    /// <summary>
    /// The same tween, read through CurrentValue.
    /// </summary>
    public class FloatTween : Tween
    {
        public float CurrentValue
        {
            get { return Output; }
        }
    }
}
