/*
 * Converts a point in a visual's coordinates to screen pixels. It maps the point into root-visual
 * space, applies the root's transform and offset, and scales to device pixels. It then rounds half
 * away from zero, so 2.5 gives 3 and -2.5 gives -3, and finally calls ClientToScreen on the window
 * handle. It returns null when the visual is not in an HwndSource, and (0,0) when ClientToScreen
 * fails.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using PInvoke;

namespace DortaRa.WGApp.Views;

public static class VisualExt
{
	public static Point? LocalToScreen(this Visual relativeTo, Point point)
	{
		if (PresentationSource.FromVisual(relativeTo) is not HwndSource src)
			return null;

		var rootVisual = src.RootVisual;
		var relativeToParent = relativeTo.TransformToAncestor(rootVisual).Transform(point);

		var matrix = Matrix.Identity;
		Transform? transform = VisualTreeHelper.GetTransform(rootVisual);
		if (transform != null)
		{
			matrix = Matrix.Multiply(matrix, transform.Value);
		}
		Vector offset = VisualTreeHelper.GetOffset(rootVisual);

		matrix.Translate(offset.X, offset.Y);

		Point transformToDescendant = matrix.Transform(relativeToParent);

		transformToDescendant = src.CompositionTarget.TransformToDevice.Transform(transformToDescendant);

		var screenPoint = new PInvoke.POINT
		{
			x = transformToDescendant.X > 0f ? (int) (transformToDescendant.X + 0.5f) : (int)(transformToDescendant.X - 0.5f),
			y = transformToDescendant.Y > 0f ? (int) (transformToDescendant.Y + 0.5f) : (int) (transformToDescendant.Y - 0.5f),
		};

		return PInvoke.User32.ClientToScreen(src.Handle, ref screenPoint) ? new Point(screenPoint.x, screenPoint.y) : new Point();
	}

	public static Point? LocalToScreen(this Visual relativeTo, double x, double y)
	{
		return LocalToScreen(relativeTo, new Point(x, y));
	}
}
