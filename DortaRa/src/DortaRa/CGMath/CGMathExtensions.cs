using System;
using System.Collections.Generic;
using DortaRa.StdEx;

namespace DortaRa.CGMath {
	public static class CGMathExtensions {
		/// <summary>
		/// The unit vector of the direction, in screen coordinates: Up is (0, -1).
		/// </summary>
		public static Vec2 ToVec2(this AxisDir dir) => dir switch {
			AxisDir.Up => (0, -1),
			AxisDir.Down => (0, 1),
			AxisDir.Left => (-1, 0),
			AxisDir.Right => (1, 0),
			_ => (0, 0),
		};

		/// <summary>
		/// The polyline's length.
		/// </summary>
		public static double Length(this List<Vec2> curve) => PolylineUtil.curveLength(curve);

		/// <summary>
		/// Fits the curve into the unit square, keeping its aspect ratio, and centres it there.
		/// </summary>
		public static void RecenterInPlace(this List<Vec2> curve) => PolylineUtil.Normalize(curve, false, true);

		public static void Scale(this List<Vec2> curve, double scale) => PolylineUtil.Scale(curve, scale);

		public static void Translate(this List<Vec2> curve, Vec2 offset) => PolylineUtil.Move(curve, offset);

		/// <summary>
		/// A smoothed copy with more points: n rounds of corner cutting. The caller disposes it.
		/// </summary>
		public static PooledList<Vec2> Expand(this List<Vec2> curve, int n) => PolylineUtil.ChaikinSmoothing(curve, 0.5, n);

		/// <summary>
		/// A copy resampled at every step along the path, starting at the first point and ending
		/// at the last. The caller disposes it.
		/// </summary>
		public static PooledList<Vec2> EvenlyDistributeAlongPerimeter(this List<Vec2> curve, double step) {
			var ret = ListPool<Vec2>.Shared.Rent(curve.Count);
			if (curve.Count == 0) {
				return ret;
			}
			ret.Add(curve[0]);
			// Distance still to go along the path before the next point is placed.
			var remaining = step;
			for (int i = 1; i < curve.Count; i++) {
				var from = curve[i - 1];
				var seg = curve[i] - from;
				var len = seg.Length();
				var at = 0.0;
				while (len - at >= remaining) {
					at += remaining;
					ret.Add(from + at / len * seg);
					remaining = step;
				}
				remaining -= len - at;
			}
			if (remaining < step) {
				ret.Add(curve[^1]);
			}
			return ret;
		}
	}
}
