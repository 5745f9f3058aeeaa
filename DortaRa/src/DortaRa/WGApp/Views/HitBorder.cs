/*
 * Makes a border count as hit anywhere inside its layout bounds, even where nothing is painted, so
 * empty or transparent areas still receive mouse input.
 */
using System.Windows.Media;
using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    public class HitBorder: Border
    {
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            var ret = base.HitTestCore(hitTestParameters);
            // The base finds nothing on unpainted spots. For example, with ActualWidth 100, a
            // point at X 50 still hits this element.
            if(ret is null)
            {
                var p = hitTestParameters.HitPoint;
                if(p.X >= 0 && p.X <= ActualWidth && p.Y >= 0 && p.Y <= ActualHeight)
                {
                    return new PointHitTestResult(this, p);
                }
            }

            return ret;
        }
    }
}
