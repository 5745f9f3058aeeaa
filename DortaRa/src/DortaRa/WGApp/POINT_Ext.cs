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

		/// <summary>
		/// The coordinates as a tuple, which converts to a Vec2.
		/// </summary>
		public static (int x, int y) XY(this POINT p) => (p.x, p.y);
	}
}
