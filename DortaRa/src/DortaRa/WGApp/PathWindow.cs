/*
 * Hosts a PathRenderer in a topmost layered window that never takes focus and lets mouse input
 * pass through. Points, clearing and colour are forwarded to the renderer. Its repaint requests go
 * to the window's SetNeedsDisplayInRect, and each repaint clears and redraws the full path. Line
 * widths are kept unscaled here and reapplied with the current DPI scale whenever a width or the
 * DPI changes.
 */
using PInvoke;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using DortaRa.CGMath;
using static PInvoke.User32;

namespace DortaRa.WGApp
{
	class PathWindow : LayeredWindow
	{
		float _dpiScale = 1.0f;
		float _lineWidth = 1.0f;
		float _borderWidth = 1.0f;

		const int WM_DPICHANGED = 0x02E0;

		public bool Debug { get; set; }
		PathRenderer Path { get; }

		public int PointCount => Path.Count;

		public float LineWidth
		{
			get => _lineWidth;
			// The shadow width is fixed at 1.0 before DPI scaling.
			set => Path.SetLineWidth(_lineWidth = value, _borderWidth, 1.0f, _dpiScale);
		}

		public float BorderWidth
		{
			set => Path.SetLineWidth(_lineWidth, _borderWidth = value, 1.0f, _dpiScale);
		}

		public void Clear() => Path.Clear();

		public Rgba PathColor
		{
			get => Path.PathColor;
			set => Path.PathColor = value;
		}

		public void Append(Vec2 p) => Path.Append(p);

		public PathWindow(Rectangle frame):base(frame)
		{
			TopMost = true;
			NoActivate = true;
			IgnoreMouse = true;

			Path = new PathRenderer();
			Path.SetNeedsDisplayInRect += SetNeedsDisplayInRect;

			// 96 DPI is 100% scaling, so 144 DPI gives 1.5. Reassigning LineWidth pushes every pen
			// width through the new scale.
			_dpiScale = GetDpiForWindow(Handle)/ 96f;
			LineWidth = _lineWidth;
		}

		static Random rng = new Random();

		protected override void DrawRect(Rectangle dirtyRect, Graphics graphics)
		{
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
			// In Debug mode each repainted region is filled with a random translucent colour, so
			// the dirty rectangles can be seen.
			graphics.Clear(!Debug ? Color.Transparent : Color.FromArgb(50, (byte)rng.Next(255), (byte)rng.Next(255), (byte)rng.Next(255)));
			Path.Draw(graphics);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Path.Dispose();
			}

			base.Dispose(disposing);
		}

		protected override unsafe IntPtr WndProc(IntPtr hwnd, WindowMessage msg, void* wParam, void* lParam)
		{
			if ((int)msg == WM_DPICHANGED)
			{
				// For WM_DPICHANGED the high word of wParam carries the Y-axis DPI. The message is
				// still passed on to the base procedure.
				var dpi = ((int)wParam >> 16);
				_dpiScale = dpi / 96f;
				LineWidth = _lineWidth;
			}
			return base.WndProc(hwnd, msg, wParam, lParam);
		}
	}
}
