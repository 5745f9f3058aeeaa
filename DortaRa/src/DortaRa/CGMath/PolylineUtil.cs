/*
 * Geometry helpers for polylines held as lists of Vec2, covering in-place transforms, bounding
 * boxes, interpolation, smoothing, resampling and an elastic distance between strokes. A method
 * either changes the given list in place, appends to a caller's output list, or returns a list
 * rented from ListPool, which the caller then holds. StrokeDistance fills a dynamic-programming
 * table through matchSpans, and matchSpans prices each matched pair of spans with spanCost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DortaRa.StdEx;
using static System.Math;

namespace DortaRa.CGMath {
	public static class PolylineUtil {
		/// <summary>
		/// Fits the curve into the unit square in place. Each point is shifted by the box minimum
		/// and divided by the larger box side, so proportions are kept; e.g. a 4×2 box maps to
		/// [0,1]×[0,0.5].
		/// </summary>
		public static void Normalize(List<Vec2> curve, bool invertY = false, bool moveToCenter = false) {
			int count = curve.Count;
			if (count == 0) {
				return;
			}
			(Vec2 vmin, Vec2 vmax) = BoundingBox(curve);
			Vec2 vdist = vmax - vmin;

			double max = Math.Max(vdist.X, vdist.Y);
			// When both box sides are under 0.0001 (for example a single point), the points are
			// only shifted and not divided, so a near-zero divisor cannot blow them up.
			if (max < 0.0001) {
				max = 1;
			}
			// This is half the unused room on each axis. For the 4×2 box it is (0, 0.25), which
			// centres the short axis to [0.25, 0.75] when moveToCenter is set.
			Vec2 aRemained = (new Vec2(1, 1) - vdist / max) / 2;
			for (int i = 0; i < count; i++) {
				var point = (curve[i] - vmin) / max;
				if (moveToCenter) {
					point += aRemained;
				}
				if (invertY) {
					point = new Vec2(point.X, 1- point.Y);
				}
				curve[i] = point;
			}
		}

		/// <summary>
		/// Appends shifted copies to output without clearing it, and leaves curve unchanged.
		/// </summary>
		public static void Move(List<Vec2> curve, List<Vec2> output, Vec2 vec) {
			foreach (var pt in curve) {
				output.Add(pt + vec);
			}
		}
		
		public static void Move(List<Vec2> curve, Vec2 vec) {
			for (var i = 0; i < curve.Count; i++) {
				curve[i] += vec;
			}
		}
		public static void Scale(List<Vec2> curve, Vec2 scale) {
			for (var i = 0; i < curve.Count; i++) {
				curve[i] = new Vec2(curve[i].X * scale.X, curve[i].Y * scale.Y);
			}
		}

		public static void Scale(List<Vec2> curve, double scale) {
			Scale(curve, (scale, scale));
		}


		public static (Vec2, Vec2) BoundingBox(List<Vec2> curve) => BoundingBox(curve, 0, curve.Count);


		/// <summary>
		/// Returns (min corner, max corner) of count points starting at from. Both corners start
		/// from curve[from], so at least one point is needed, and count 1 gives a zero-size box.
		/// </summary>
		public static (Vec2, Vec2) BoundingBox(List<Vec2> curve, int from, int count) {
			var (xmin, ymin) = curve[from];
			var (xmax, ymax) = curve[from];

			var to = from + count;
			for (var i = from + 1; i < to; i++) {
				var (x, y) = curve[i];
				xmin = Min(xmin, x);
				ymin = Min(ymin, y);
				xmax = Max(xmax, x);
				ymax = Max(ymax, y);
			}

			return (new Vec2(xmin, ymin), new Vec2(xmax, ymax));
		}

		/// <summary>
		/// Reduces the curve to the ClosestAxis4 directions of its segments and drops consecutive
		/// repeats. Output is not cleared, so a first direction equal to output's existing last
		/// entry is merged into it. Fewer than two points add nothing.
		/// </summary>
		public static void SimplifyToAxisDirections(List<Vec2> curve, List<AxisDir> output) {
			if (curve.Count < 2) {
				return;
			}
			for (var i = 1; i < curve.Count; i++) {
				AxisDir curDir = (curve[i] - curve[i-1]).ClosestAxis4();
				if (output.Count == 0 || output[^1] != curDir) {
					output.Add(curDir);
				}
			}
		}

		/// <summary>
		/// Evaluates a cubic Hermite spline where integer t lands on curve[t]. Tangents are central
		/// differences scaled by tangentFactor, and indices outside the list clamp to the ends.
		/// Example: t = 2.25 blends points 2 and 3 with local t 0.25.
		/// </summary>
		public static Vec2 CubicInterpolation(List<Vec2> curve, double t, double tangentFactor = 1) {
			Vec2 clipInput(int k, List<Vec2> arr) {
				if (k < 0) {
					k = 0;
				}
				if (k > arr.Count - 1) {
					k = arr.Count - 1;
				}

				return arr[k];
			}

			Vec2 getTangent(int k, double factor, List<Vec2> array)
			{
				return factor*(clipInput(k+1, array) - clipInput(k-1, array))/2;
			}

			// At t = Count-1 both p0 and p1 clamp to the last point and local t is 0, so the last
			// point is returned.
			t = Clamp(t, 0, curve.Count - 1);
			int i = (int)Floor(t);
			var m0 = getTangent(i, tangentFactor, curve);
			var m1 = getTangent(i+1, tangentFactor, curve);
			var p0 = clipInput(i, curve);
			var p1 = clipInput(i+1, curve);
			t -= i;
			var t2 = t*t;
			var t3 = t2*t;

			var x =	
				(2*t3 - 3*t2 + 1) * p0.X +
				(t3 - 2*t2 + t) * m0.X +
				(-2*t3 + 3 * t2) * p1.X +
				(t3 - t2) * m1.X;
			var y =
				(2 * t3 - 3 * t2 + 1) * p0.Y +
				(t3 - 2 * t2 + t) * m0.Y +
				(-2*t3 + 3*t2) * p1.Y +
				(t3 - t2) * m1.Y;
			return new Vec2(x, y);
		}


		/// <summary>
		/// Applies Chaikin corner cutting. Each pass replaces every segment with two points cut at
		/// the cutting ratio from each end, keeps the first and last points, and so turns n points
		/// into 2n. Fewer than 3 points, or iterations below 1, return an unchanged rented copy.
		/// </summary>
		public static PooledList<Vec2> ChaikinSmoothing(List<Vec2> points, double tension = 0.5, int iterations = 2)
		{
			if (points.Count < 3 || iterations < 1) {
				return DortaRa.StdEx.ListPool<Vec2>.Shared.RentCopy(points);
			}
		        
			iterations = Math.Clamp(iterations, 1, 10);
			tension = Math.Clamp(tension, 0, 1);

			// Maps tension 0..1 linearly onto a cut ratio of 0.05..0.45; tension 0.5 gives 0.25,
			// the classic quarter cut.
			double cutting = 0.05 + tension * (0.45 - 0.05);

			int max = (points.Count - 2) * (2 << (iterations - 1)) + 4;
			var resultList = ListPool<Vec2>.Shared.Rent(max);
			resultList.AddRange(points);
			var tempList = ListPool<Vec2>.Shared.Rent(max);
			// The two rented lists ping-pong: each pass reads resultList, writes tempList, then
			// swaps them. resultList therefore always holds the newest pass, and the spare list is
			// disposed after the loop.
			for (var i = 0; i < iterations; i++) {
				tempList.Clear();
				getSmootherChaikin(resultList.List, cutting, tempList.List);
				var t = tempList;
				tempList = resultList;
				resultList = t;
			}

			tempList.Dispose();
			return resultList;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static void getSmootherChaikin(List<Vec2> points, double cuttingDist, List<Vec2> output) {
			output.Add(points[0]);
			for (int i = 0, max = points.Count - 1; i < max; i++) {
				Vec2 p0 = points[i];
				Vec2 p1 = points[i + 1];

				Vec2 q = (1 - cuttingDist)*p0 + cuttingDist*p1;
				Vec2 r = cuttingDist*p0 + (1 - cuttingDist)*p1;

				output.Add(q);
				output.Add(r);
			}

			output.Add(points[^1]);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static void min(ref double a, double b) {
			a = Math.Min(a, b);
		}
		
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double angleDiff(double alpha, double beta) {
			var diff = alpha - beta;
			if (diff < -1) return diff + 2;
			if (diff > 1) return diff - 2;
			return diff;
		}

		//输出一个点集的长度, length = sum(p(i+1) - pi)
		public static double curveLength(List<Vec2> points) {
			if (points.Count <= 1) {
				return 0;
			}

			var last = points[0];
			double length = 0;
			for (int i = 1; i < points.Count; i++) {
				var p = points[i];
				length += (p - last).Length();
				last = p;
			}

			return length;
		}

		/// <summary>
		/// Resamples to numPoints points spaced evenly by arc length and keeps the first and last
		/// originals. A queue holds the original vertices not yet passed: whole segments are
		/// consumed while shorter than the distance left to cover, and the new point is placed
		/// inside the first longer one.
		/// </summary>
		public static List<Vec2> rebalanceCurve(List<Vec2> curve, int numPoints = 50) {
			double segmentLength = curveLength(curve)/(numPoints-1);
			List<Vec2> newCurve = new List<Vec2>() { curve[0]};
			var last = curve[^1];
			var remAB = new Queue<Vec2>(curve.Skip(1));
			for (int i = 0; i < numPoints-2; i++) {
				var a = newCurve[^1];
				double remSegLen = segmentLength;
				bool done = false;
				while (!done) {
					double distTto = (a - remAB.Peek()).Length();
					if (distTto < remSegLen) {
						remSegLen -= distTto;
						a = remAB.Dequeue();
						continue;
					}
					// Here remSegLen - distTto is zero or negative, so extendPointOnLine backs off
					// from the next vertex toward a and lands remSegLen from a. For example,
					// remSegLen 0.3 on a segment of length 1.0 backs off 0.7.
					Vec2 newPoint = extendPointOnLine(a,remAB.Peek(),remSegLen-distTto);
					newCurve.Add(newPoint);
					done = true;
				}
			}
			newCurve.Add(last);
			return newCurve;
		}

		/// <summary>
		/// Returns the point dist beyond p2 along the direction from p1 to p2. A negative dist
		/// moves back toward p1, and dist = -|p2 - p1| returns p1.
		/// </summary>
		public static Vec2 extendPointOnLine(Vec2 p1, Vec2 p2, double dist) {
			Vec2 delta = p2 - p1;
			var to = dist/magnitude(delta);
			return (p2.X + to*delta.X, p2.Y + to*delta.Y);
		}

		public static double magnitude(Vec2 pt) {
			return Sqrt(pt.X*pt.X + pt.Y*pt.Y);
		}

		/// <summary>
		/// Inserts evenly spaced points so no gap exceeds maxLen, starting from curve[0]. Example:
		/// a 0.12 gap with maxLen 0.05 splits into ceil(2.4) = 3 steps of 0.04.
		/// </summary>
		public static PooledList<Vec2> subdivideCurve(List<Vec2> curve, double maxLen = 0.05)
		{
			var newCurve = ListPool<Vec2>.Shared.RentCopy(curve[0], curve.Count);
			for (int i = 1; i < curve.Count; i++) {
				Vec2 pt = curve[i];
				var last = newCurve[^1];
				var dist = (pt - last).Length();
				if (dist > maxLen) {
					double numOfCurvePoints = Math.Ceiling(dist/maxLen);
					double step = dist/numOfCurvePoints;
					for (int j = 0; j < numOfCurvePoints; j++) {
						// A negative distance walks from last toward pt by step*(j+1), so the
						// final step lands on pt itself.
						newCurve.Add(extendPointOnLine(pt, last, -1*step*(j+1)));
					}
				} else {
					newCurve.Add(pt);
				}
			}

			return newCurve;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static double getAngle(Vec2 v) {
			// Gives the direction in half turns within [-1, 1]; e.g. (0,-1) gives -0.5.
			return Math.Atan2(v.Y, v.X) / Math.PI;
		}
		
		/// <summary>
		/// Keeps an interior point only if the outgoing segment turns by more than angleDiff half
		/// turns from the direction at the last kept point, not the previous segment. A slow bend
		/// therefore still keeps a point once its drift adds up. Endpoints are always kept.
		/// </summary>
		public static PooledList<Vec2> RemoveRedundants(List<Vec2> curve, double angleDiff = 0.01) {
			if (curve.Count < 3) {
				return DortaRa.StdEx.ListPool<Vec2>.Shared.RentCopy(curve);
			}
			var newCurve = DortaRa.StdEx.ListPool<Vec2>.Shared.Rent(curve.Count);
			newCurve.Add(curve[0]);
			var prevAngle = getAngle(curve[1] - curve[0]);
			for (int i = 1; i < curve.Count - 1; i++) {
				var curAngle = getAngle(curve[i+1] - curve[i]);
				if (Math.Abs(PolylineUtil.angleDiff(prevAngle, curAngle)) > angleDiff) {
					newCurve.Add(curve[i]);
					prevAngle = curAngle;
				}
			}
			newCurve.Add(curve[^1]);
			return newCurve;
		}

		/// <summary>
		/// Elastic distance of two polar strokes: X is the position along the stroke (0 to 1), Y
		/// the direction of the segment leaving that corner in half turns; the last entry only
		/// ends the stroke. Spans of corners of one stroke are matched to spans of the other
		/// (each at most twice as long as its partner), and the cheapest chain of matches from
		/// the first corners to the last ones is summed with spanCost. Equal strokes give 0; a right
		/// stroke against a down one gives 0.5. Infinity when no chain fits.
		/// </summary>
		public static unsafe double StrokeDistance(Vec2[] a, Vec2[] b, int na, int nb) {
			if (na < 2 || nb < 2) {
				return double.PositiveInfinity;
			}
			// m and n are the indices of the last corners, whose entries only mark the end of each
			// stroke.
			int m = na - 1, n = nb - 1;
			// dist[i*nb + j] is the cheapest chain ending with corner i of a matched to corner j of b.
			using var buf = SimpleArrayPool<double>.Shared.UsingRent(na * nb);
			var dist = buf.Array;
			// Only the first na*nb entries form the table, and infinity marks a cell that is not
			// reached yet.
			Array.Fill(dist, double.PositiveInfinity, 0, na * nb);
			// The chain starts with the first corners of both strokes matched at no cost.
			dist[0] = 0;
			fixed (Vec2* pa = a, pb = b) {
				for (int i = 0; i < m; i++) {
					for (int j = 0; j < n; j++) {
						if (double.IsPositiveInfinity(dist[i * nb + j])) {
							continue;
						}
						// Looks at a growing square of later corners, ring by ring, until at
						// least 4 matches were compared or both strokes run out.
						int k = 0;
						// Ring r covers (i+r, j+1..j+r) and (i+1..i+r-1, j+r), the border of the
						// r×r square, with each cell visited once. k grows only for spans that
						// pass matchSpans' length test: if ring 1 gives one match and ring 2 gives
						// three, the search stops after ring 2.
						for (int r = 1; k < 4 && (i + r <= m || j + r <= n); r++) {
							if (i + r <= m) {
								for (int j2 = j + 1; j2 <= Min(j + r, n); j2++) {
									matchSpans(pa, pb, dist, nb, i, j, i + r, j2, ref k);
								}
							}
							if (j + r <= n) {
								for (int i2 = i + 1; i2 <= Min(i + r - 1, m); i2++) {
									matchSpans(pa, pb, dist, nb, i, j, i2, j + r, ref k);
								}
							}
						}
					}
				}
			}
			return dist[m * nb + n];
		}

		/// <summary>
		/// Extends the chain at (i, j) by matching a[i..i2] to b[j..j2]. Spans of no length (or
		/// no number, as a stroke of zero length has), or one more than twice as long as the
		/// other, are not matched.
		/// </summary>
		static unsafe void matchSpans(Vec2* a, Vec2* b, double[] dist, int nb, int i, int j, int i2, int j2, ref int k) {
			var dx1 = a[i2].X - a[i].X;
			var dx2 = b[j2].X - b[j].X;
			// The test is a negated conjunction, so NaN spans fail as well. For example, spans of
			// 0.2 and 0.5 are rejected because 0.5 > 2*0.2.
			if (!(dx1 >= 0.000001 && dx2 >= 0.000001 && dx1 <= 2 * dx2 && dx2 <= 2 * dx1)) {
				return;
			}
			var d = dist[i * nb + j] + spanCost(a, b, i, j, ref k, i2, j2);
			if (d < dist[i2 * nb + j2]) {
				dist[i2 * nb + j2] = d;
			}
		}

		/// <summary>
		/// Rescales both spans to 0..1 and merges their segment breakpoints. Each resulting piece
		/// adds its length times the squared angle difference of the segments covering it, and the
		/// sum is scaled by dx1+dx2. Example: one segment at 0 against two equal halves at 0 and
		/// 0.5 costs 0.5*0.5² = 0.125 times dx1+dx2.
		/// </summary>
		internal static unsafe double spanCost(Vec2* strokeA, Vec2* strokeB, int i, int j, ref int k, int i2, int j2) {
			var x1 = strokeA[i].X;
			var x2 = strokeB[j].X;
			var dx1 = strokeA[i2].X - x1;
			var dx2 = strokeB[j2].X - x2;
			++k; // # segments compared
			// x1p and x2p are the normalised ends of the current segment on each stroke.
			var x1p = (strokeA[i+1].X - x1)/dx1;
			var x2p = (strokeB[j+1].X - x2)/dx2;
			var xp = 0.000000001;
			var cost = 0.0;
			while (true) {
				var adiff = angleDiff(strokeA[i].Y, strokeB[j].Y);
				var xpp = Min(x1p, x2p);
				// Snaps breakpoints near 1 to 1, so rounding cannot leave a sliver that would
				// advance past i2 or j2.
				if (xpp >= 0.999999) {
					xpp = 1;
				}
				cost += (xpp - xp)*adiff*adiff;
				if (xpp >= 1) {
					break;
				}
				// Advance to next stepes.
				xp = xpp;
				// Advances whichever segment ends first. On a tie B advances, and the next piece
				// then has zero length.
				if (x1p < x2p) {
					x1p = (strokeA[++i + 1].X - x1)/dx1;
				} else {
					x2p = (strokeB[++j+1].X - x2)/dx2;
				}
			}
			return cost*(dx1 + dx2);
		}
	}
}
