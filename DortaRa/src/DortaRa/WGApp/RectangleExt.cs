/*
 * Converts between System.Drawing rectangles, which store a size, and Win32 RECT, which stores
 * right and bottom edges. Also provides size, location, equality and point-clamping helpers.
 */
using PInvoke;
using System;
using System.Drawing;

namespace DortaRa.WGApp
{
	public static class RectangleExt
	{
		/// <summary>
		/// Each edge is truncated toward zero, so a Right of 10.7 becomes 10 and fractional edges
		/// can shrink the area.
		/// </summary>
		public static RECT CastToRECT(this RectangleF rect)
		{
			return new RECT
			{
				left = (int)rect.Left,
				right = (int)rect.Right,
				top = (int)rect.Top,
				bottom = (int)rect.Bottom
			};
		}

		/// <summary>
		/// For non-negative coordinates this grows the rectangle to whole pixels: left 0.5 and
		/// right 10.2 become 0 and 11.
		/// </summary>
		public static RECT RoundToRECT(this RectangleF rect)
		{
			return new RECT
			{
				left = (int)rect.Left,
				right = (int)MathF.Ceiling(rect.Right),
				top = (int)rect.Top,
				bottom = (int)MathF.Ceiling(rect.Bottom)
			};
		}

		public static int Height(this RECT rect)
		{
			return rect.bottom - rect.top;
		}
		public static int Width(this RECT rect)
		{
			return rect.right - rect.left;
		}

		public static RECT ToRECT(this Rectangle rect)
		{
			return new RECT
			{
				left = rect.Left,
				top = rect.Top,
				bottom = rect.Bottom,
				right = rect.Right
			};
		}

		public static Size GetSize(this RECT rect)
		{
			return new Size(rect.right - rect.left, rect.bottom - rect.top);
		}

		public static Point GetLocation(this RECT rect)
		{
			return new Point(rect.left, rect.top);
		}

		public static bool EqualsRECT(this RECT a, RECT b)
		{
			return a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom;
		}

		public static Rectangle ToRectangle(this RECT rect)
		{
			return Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
		}

		/// <summary>
		/// The bounds are inclusive, so a point may land on Right or Bottom, one past the last
		/// pixel inside the Rectangle.
		/// </summary>
		public static Point Clamp(this Rectangle rect, Point pt)
		{
			return new Point(Math.Clamp(pt.X, rect.Left, rect.Right), Math.Clamp(pt.Y, rect.Top, rect.Bottom));
		}
	}
}
