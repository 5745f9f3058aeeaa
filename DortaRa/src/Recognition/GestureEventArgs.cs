using DortaRa.CGMath;

namespace Recognition
{
	class GestureEventArgs : MouseMove
	{
		public bool ShouldStart { get; set; }
		public bool Swallowed { get; set; }
		public void SetShouldStart(bool value = true) {
			ShouldStart = value;
		}

		/// <summary>
		/// Hides the base Reset. Calling through a MouseMove reference leaves ShouldStart
		/// and Swallowed unchanged.
		/// </summary>
		public new GestureEventArgs Reset(TypedId? key, Vec2 pos) {
			Key = key;
			Pos = pos;
			ShouldStart = false;
			Swallowed = false;
			return this;
		}
	}
}
