/*
 * Stroke-end event data: key, position, whether the drag is valid and whether it timed out; Reset
 * refills all four and returns the same instance.
 */
using DortaRa.CGMath;

namespace Recognition
{
	class StrokeEndEventArgs : MouseMove
	{
		public bool IsValidDrag { get; set; }
		public bool IsTimeout { get; set; }

		public void SetValid(bool value = true) {
			IsValidDrag = value;
		}

		public StrokeEndEventArgs Reset(TypedId? key, Vec2 pos, bool isValidDrag, bool isTimeout) {
			Key = key;
			Pos = pos;
			IsValidDrag = isValidDrag;
			IsTimeout = isTimeout;
			return this;
		}
	}
}
