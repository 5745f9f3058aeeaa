using DortaRa.CGMath;
using PInvoke;

namespace DortaRa.WGApp
{
	public static class POINT_Ext
	{
		public static int DistanceSquared(this POINT a, POINT b)
		{
			var dx = a.x - b.x;
			var dy = a.y - b.y;
			return dx * dx + dy * dy;
		}

		public static Vec2 XY(this POINT p) => new Vec2(p.x, p.y);
	}
}
