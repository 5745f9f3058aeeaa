/*
 * Converts an Rgba into a WPF Color, moving alpha to the first argument.
 */
#region

using System.Windows.Media;
using DortaRa.CGMath;

#endregion

namespace DortaRa.WGApp.Views
{
    public static class RgbaExt
    {
        public static Color ToColor(this Rgba c) => Color.FromArgb(c.A, c.R, c.G, c.B);
    }
}
