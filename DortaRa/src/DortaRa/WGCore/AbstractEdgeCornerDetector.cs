/*
 * Base class for edge/corner detectors. Clients attach the three callbacks, while HitDistance,
 * LeaveDistance and Current read and write straight through to the owned RectEdgeCornerDetector.
 */
using DortaRa.CGMath;
using static DortaRa.IUtil;


namespace DortaRa.WGCore
{
	public abstract class AbstractEdgeCornerDetector {
		public Func<RectEdgeCorner/*opposite hit corner*/, Vec2/*position*/, bool> HitEdgeCorner;
		public Action<RectEdgeCorner, Vec2, double/*vertical distance*/> LeaveEdgeCorner;
		public Action<RectEdge, Vec2/*position*/> MoveOnEdge;

		public double CurrentDistance; //last measured distance to the nearest EdgeCorner
		
		public double HitDistance { get => _ecd.HitDistance; set => _ecd.HitDistance = value; }
		public double LeaveDistance { get => _ecd.EdgeLeaveDistance; set => _ecd.EdgeLeaveDistance = value; }
		public RectEdgeCorner Current => _ecd.Current;

		public bool Enabled { get; set; } = true;
			
		
		private bool _paused = false;
		
		protected readonly RectEdgeCornerDetector _ecd = new();
		
		protected AbstractEdgeCornerDetector() {
		}

		/// <summary>
		/// Returns the inner detector's Current to its default value.
		/// </summary>
		public void Reset() {
			_ecd.Current = default;
		}

		public bool Paused {
			get => _paused;
			set {
				// Setting the same value again does nothing; otherwise only the flag changes.
				if(value == _paused) {
					return;
				}
				_paused = value;
			}
		}

	}
}
