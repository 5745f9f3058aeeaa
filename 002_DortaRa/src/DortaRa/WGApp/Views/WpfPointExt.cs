using DortaRa.CGMath;
using System.Windows;

namespace DortaRa.WGApp.Views;

public static class WpfPointExt
{
    public static Vec2 ToVec2(this Point p) => new(p.X, p.Y);
}
