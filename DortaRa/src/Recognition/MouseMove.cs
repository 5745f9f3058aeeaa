/*
 * Event data of a key and position; Reset refills and returns the same instance.
 */
using DortaRa.CGMath;

namespace Recognition
{
	class MouseMove : EventArgs {
		public TypedId? Key { get; protected set; }
		public Vec2 Pos { get; protected set; }

		public MouseMove Reset(TypedId? key, Vec2 pos) {
			Key = key;
			Pos = pos;
			return this;
		}
	}
}
