using System;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Interval and on/off switch of a timer.
    /// </summary>
    interface ITimerControl
    {
        int Interval { get; set; }
        bool Enabled { get; set; }
    }

    /// <summary>
    /// Timer that drives a thumbnail replay: Tick gets the milliseconds since the previous tick
    /// and can be cleared by its owner, Context says whom the timer currently serves.
    /// </summary>
    class ReplayTimer : ExTimer, ITimerControl
    {
        public new EventHandler<long>? Tick;

        public object? Context
        {
            get => Tag;
            set => Tag = value;
        }

        protected override void OnElapsedTick(long elapsed)
        {
            base.OnElapsedTick(elapsed);
            Tick?.Invoke(this, elapsed);
        }
    }
}
