/*
 * Returns itself from every input hit test, so its inline elements never become the hit target.
 */
using System.Windows;
using System.Windows.Controls;

namespace DortaRa.WGApp.Views
{
    public class SimpleHitTextBlock : TextBlock
    {
        protected override IInputElement InputHitTestCore(Point point)
        {
            return this;
        }
    }
}
