// Stand-in for the XAML Behaviors library for WPF: an adorner that shows one child element over the adorned element.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Microsoft.Xaml.Behaviors.Layout
{
    /// <summary>
    /// An adorner holding a single Child, measured with the adorner's constraint and arranged over
    /// the adorner's full size unless a subclass overrides ArrangeOverride.
    /// </summary>
    public class AdornerContainer : Adorner
    {
        private UIElement _child;

        public AdornerContainer(UIElement adornedElement) : base(adornedElement)
        {
        }

        public UIElement Child
        {
            get { return _child; }
            set
            {
                if (ReferenceEquals(value, _child))
                {
                    return;
                }
                if (_child != null)
                {
                    RemoveVisualChild(_child);
                }
                _child = value;
                if (_child != null)
                {
                    AddVisualChild(_child);
                }
                InvalidateMeasure();
            }
        }

        protected override int VisualChildrenCount
        {
            get { return _child == null ? 0 : 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0 || _child == null)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return _child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _child?.Measure(constraint);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child?.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
