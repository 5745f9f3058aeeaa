using System.Windows;
using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Panel whose own arrange pass leaves its children where their owner arranged them; it takes
    /// no room in the layout.
    /// </summary>
    public class PanelNoArrange : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
                child.Measure(availableSize);
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }
    }
}
