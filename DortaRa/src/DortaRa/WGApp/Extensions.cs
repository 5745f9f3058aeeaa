/*
 * Converts between the Vec2 vector type and Win32 POINT or System.Drawing points. The cast to
 * POINT truncates toward zero, so (2.9, -1.5) becomes (2, -1).
 */
using DortaRa.CGMath;
using PInvoke;

namespace DortaRa.WGApp;

public static class Vec2Ext
{
	public static POINT ToPOINT( this Vec2 vec2 )
	{
		return new POINT { x = (int)vec2.X, y = (int)vec2.Y };
	}

	public static System.Drawing.PointF CastToPointF( this Vec2 vec2 )
	{
		return new System.Drawing.PointF( (float)vec2.X, (float)vec2.Y );
	}
}

public static class PointExt
{
	public static Vec2 ToVec2( this System.Drawing.Point p )
	{
		return new Vec2( p.X, p.Y );
	}
}
