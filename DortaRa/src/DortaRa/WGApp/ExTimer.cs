using System;
using System.Diagnostics;

namespace DortaRa.WGApp
{
	public class ExTimer : Timer
	{
		public event EventHandler<long> ElapsedTick;
		public override bool Enabled
		{
			get => base.Enabled;
			set
			{
				if(value == base.Enabled) return;
				// Restarting on enable makes the first ElapsedTick count from enabling, not from some
				// earlier run.
				_sw.Restart();
				base.Enabled = value;
			}
		}

		protected override void OnTick(EventArgs e)
		{
			base.OnTick(e);
			// This is the real time since the previous tick. A 100 ms timer under load may report
			// 103.
			var elapsed = _sw.ElapsedMilliseconds;
			_sw.Restart();
			OnElapsedTick(elapsed);
		}
		protected virtual void OnElapsedTick(long elapsed) => ElapsedTick?.Invoke(this, elapsed);
		Stopwatch _sw = new Stopwatch();
	}
}
