/*
 * Extension methods turn WPF and System.Drawing sizes and points into Vec2 values or tuples, with
 * width or X first and height or Y second.
 */
using DortaRa.CGMath;
using System.Windows;

namespace DortaRa.WGApp.Views;

public static class WpfSizeExt
{
    public static (double W, double H) ToTuple(this Size s) => (s.Width, s.Height);
    public static Vec2 ToVec2(this Size s) => new(s.Width, s.Height);
    /// <summary>
    /// Width becomes X and Height becomes Y.
    /// </summary>
    public static Point ToPoint(this Size s) => new(s.Width, s.Height);
}

public static class WpfPointExt
{
    public static Vec2 ToVec2(this Point p) => new(p.X, p.Y);
}

public static class SizeExt
{
    /// <summary>
    /// This takes the System.Drawing Size, not the System.Windows Size handled above.
    /// </summary>
    public static Vec2 ToVec2(this System.Drawing.Size s) => new(s.Width, s.Height);
}
