/*
 * Records pointer positions as a polyline, turns it into a smoothed GraphicsPath and strokes it
 * with three nested pens. Points closer than MinMove to the last kept point are dropped. Each
 * accepted point or batch rebuilds the whole path, then raises SetNeedsDisplayInRect with a padded
 * box around only the newest points. Draw strokes shadow, then border, then line, widest first, so
 * each narrower pen lands on top. Clear and colour changes report the whole path's bounds instead,
 * so that every drawn pixel gets repainted.
 */
using PInvoke;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Numerics;
using DortaRa.CGMath;
using DortaRa.StdEx;
using static PInvoke.User32;

namespace DortaRa.WGApp
{
	class PathRenderer
	{
		/// <summary>
		/// Raw accepted points, before smoothing; the path field is always rebuilt from this list
		/// and never edited in place.
		/// </summary>
		List<Vec2> history;

		Pen _pathPen, _borderPen, _shadowPen;

		Stopwatch _sw;
		/// <summary>
		/// Created lazily because it is only used to time path rebuilds when Debug is set.
		/// </summary>
		Stopwatch sw => _sw ?? (_sw = new Stopwatch());

		public bool Debug { get; set; }

		public event Action<RectangleF> SetNeedsDisplayInRect;

		float _progress = 1f;
		int smoothing = 1;
		float _lineWidth = 3.0f;
		float _borderWidth = 1.0f;
		float _shadowWidth = 1.0f;

		float minMove = 20.0f;
		public float MinMove {
			get => minMove;
			set => minMove = value;
		}

		/// <summary>
		/// The scaled widths nest: for width 3, border 1, shadow 1 and dpiScale 1.5 the pens become
		/// 4.5, 7.5 and 10.5 wide. No repaint is requested here.
		/// </summary>
		public void SetLineWidth(float width, float borderWidth, float shadowWidth, float dpiScale)
		{
			_lineWidth = width * dpiScale;
			_borderWidth = borderWidth * dpiScale;
			_shadowWidth = shadowWidth * dpiScale;

			_pathPen.Width = _lineWidth;
			_borderPen.Width = _pathPen.Width + _borderWidth * 2;
			_shadowPen.Width = _borderPen.Width + _shadowWidth * 2;
		}

		Rgba _pathColor = (0.4f, 0.8f, 1.0f);
		public Rgba PathColor
		{
			get => _pathColor;
			set
			{
				if (_pathColor == value)
					return;
				_pathColor = value;
				_pathPen.Color = Color.FromArgb((int)_pathColor.A, (int)_pathColor.R, (int)_pathColor.G, (int)_pathColor.B);
				var borderColor = _borderPen.Color;
				// Border and shadow keep their own RGB and take 75% and 7.5% of the new alpha:
				// alpha 255 gives 191 and 19.
				_borderPen.Color = Color.FromArgb((int)(value.A * 0.75), borderColor.R, borderColor.G, borderColor.B);
				var shadowColor = _shadowPen.Color;
				_shadowPen.Color = Color.FromArgb((int)(value.A * 0.075), shadowColor.R, shadowColor.G, shadowColor.B);

				SetNeedsDisplayInRect?.Invoke(GetPathBoundingBox());
			}
		}

		public int Count => history.Count;

		public double SmoothingTangent { get; set; } = 1.0;

		public PathRenderer()
		{
			history = new List<Vec2>(1024);

			_pathPen = new Pen(Color.FromArgb((int)_pathColor.A, (int)_pathColor.R, (int)_pathColor.G, (int)_pathColor.B), 1.0f)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round,
				LineJoin = LineJoin.Round,
			};
			_borderPen = new Pen(Color.FromArgb(255, 255, 255, 255), 1.0f)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round,
				LineJoin = LineJoin.Round,
			};
			_shadowPen = new Pen(Color.FromArgb(17, 0, 0, 0), 1.0f)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round,
				LineJoin = LineJoin.Round,
			};
		}

		/// <summary>
		/// Half of the shadow pen's width would reach its outer edge; 1.5 times gives extra margin
		/// for round caps and joins. A 10.5 shadow pen gives 16.
		/// </summary>
		float DirtyPadding => (float)Math.Ceiling((_shadowPen.Width * 1.5f));

		public int SmoothingFactor
		{
			get => smoothing;
			set
			{
				if (value == smoothing)
					return;
				smoothing = value;
				// Passing the full count makes markDirtyRects cover the whole polyline, since
				// every smoothed segment changes.
				markDirtyRects(history.Count);
			}
		}

		public RectangleF GetPathBoundingBox()
		{
			// With fewer than two points nothing has been drawn, so an empty rectangle is
			// returned.
			if (history.Count <= 1)
				return default;

			var (tl, br) = PolylineUtil.BoundingBox(history, 0, history.Count);
			var rect = new RectangleF((float)tl.X, (float)tl.Y, (float)(br.X - tl.X), (float)(br.Y - tl.Y));
			rect.Inflate(DirtyPadding, DirtyPadding);
			return rect;
		}

		public void Clear()
		{
			// The bounds must be taken before clearing, because once the list is empty this
			// returns an empty rectangle and the old stroke would not be erased.
			var rect = GetPathBoundingBox();
			SetNeedsDisplayInRect?.Invoke(rect);

			history.Clear();
			path.Reset();
		}

		public void Append(Vec2 pt)
		{
			if (_append(pt))
				markDirtyRects(1);
		}
		/// <summary>
		/// Rebuilds the path only once per batch, and only if at least one point was kept.
		/// </summary>
		public void AppendRange(List<Vec2> points)
		{
			int dirtyCount = 0;
			foreach (var p in points)
			{
				if (_append(p))
					++dirtyCount;
			}
			if (dirtyCount > 0)
				markDirtyRects(dirtyCount);
		}

		bool _append(Vec2 pt)
		{
			// Compares squared distances to avoid a square root. Each point is measured against
			// the last kept point, not the last one offered. With MinMove 20, a point 15 away is
			// dropped. The first point is always kept.
			if (history.Count > 0 && history[^1].DistanceSquared(pt) < minMove * minMove)
				return false;
			history.Add(pt);
			return true;
		}

		public float Progress
		{
			get => _progress;
			set
			{
				value = Math.Clamp(value, 0f, 1f);
				// Values that clamp to the current one are ignored.
				if (Math.Abs(value - _progress) > float.Epsilon)
				{
					_progress = value;
				}
			}
		}

		GraphicsPath path = new GraphicsPath();

		void buildPath()
		{
			// Smooths with ratio 0.5 and SmoothingFactor passes. Each consecutive pair of smoothed
			// points becomes one line segment. The smoothed list is disposed once the segments are
			// copied.
			using (var smoothed = PolylineUtil.ChaikinSmoothing(history, 0.5, smoothing))
			{
				path.Reset();
				for (int i = 1; i < smoothed.Count; i++)
				{
					path.AddLine(smoothed[i - 1].CastToPointF(), smoothed[i].CastToPointF());
				}
			}
		}

		private void markDirtyRects(int dirtyCount)
		{
			if (history.Count <= 1)
				return;

			if (Debug)
				sw.Restart();

			buildPath();

			// Two extra older points are included because the smoothed curve near the previous
			// tail changes when new points arrive. Capped at the list length so the start index
			// never goes negative.
			dirtyCount = Math.Min(history.Count, 2 + dirtyCount);
			var (tl, br) = PolylineUtil.BoundingBox(history, history.Count - dirtyCount, dirtyCount);
			var padding = Math.Ceiling(0.5f * _lineWidth + _borderWidth + _shadowWidth);

			var selfDirty = new RectangleF((float)(tl.X - padding), (float)(tl.Y - padding), (float)(br.X - tl.X + padding * 2), (float)(br.Y - tl.Y + padding * 2));

			SetNeedsDisplayInRect?.Invoke(selfDirty);

			if (Debug)
			{
				sw.Stop();
				// Prints only when the rebuild took at least one millisecond.
				if (sw.ElapsedMilliseconds > 0)
					Console.WriteLine($"Build Path: {sw.ElapsedMilliseconds}ms. nHistory:{history.Count}, nPoints:{path.PointCount}");
			}
		}

		public void Draw(Graphics graphics)
		{
			// Order matters: each pen paints over the wider one before it, leaving visible rims of
			// border and shadow.
			graphics.DrawPath(_shadowPen, path);
			graphics.DrawPath(_borderPen, path);
			graphics.DrawPath(_pathPen, path);
		}

		/// <summary>
		/// Releases the path and all three pens; the renderer cannot draw afterwards.
		/// </summary>
		public void Dispose()
		{
			path.Dispose();
			_pathPen.Dispose();
			_borderPen.Dispose();
			_shadowPen.Dispose();
		}
	}
}
