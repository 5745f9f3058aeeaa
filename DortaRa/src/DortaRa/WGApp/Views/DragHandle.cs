using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Grip that starts dragging the row it sits in; the lists start a drag only from inside one.
    /// </summary>
    public class DragHandle : HitBorder
    {
        public DragHandle()
        {
            Width = 10;
            Cursor = Cursors.SizeAll;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Two columns of three dots, centred.
            var cx = ActualWidth / 2;
            var cy = ActualHeight / 2;
            for (int row = -1; row <= 1; row++)
            {
                dc.DrawEllipse(Brushes.Gray, null, new Point(cx - 2, cy + row * 4), 1, 1);
                dc.DrawEllipse(Brushes.Gray, null, new Point(cx + 2, cy + row * 4), 1, 1);
            }
        }
    }
}
