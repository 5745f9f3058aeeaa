/*
 * A layered window that ignores the mouse. It draws a red filled circle with a 2-pixel white
 * outline on a transparent background, inset 4 pixels from each edge of its frame.
 */
using System;
using System.Windows.Media;
using System.Windows.Shapes;
using PInvoke;
using System.Windows;
using static PInvoke.User32;
using System.Windows.Interop;
using NLog;
using System.Windows.Controls;
using static System.Math;
using System.Windows.Threading;

namespace DortaRa.WGApp
{
	class TimeoutIndicatorWindow : LayeredWindow
	{
		public TimeoutIndicatorWindow(System.Drawing.Rectangle frame) : base(frame)
		{
			IgnoreMouse = true;
		}
		protected override void DrawRect(System.Drawing.Rectangle dirtyRect, System.Drawing.Graphics g)
		{
			// Uses local coordinates from the frame size: a 40×40 frame gives a 32×32 circle at
			// (4,4).
			var bounds = new System.Drawing.Rectangle(System.Drawing.Point.Empty, Frame.Size);
			bounds.Inflate(-4, -4);
			g.Clear(System.Drawing.Color.Transparent);
			g.FillEllipse(System.Drawing.Brushes.Red, bounds);
			g.DrawEllipse(pen, bounds);
		}
		System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.White, 2);
	}
}
