/*
 * Sets each item's height from its view model: 22 for link items and 30 for all others. Heights
 * are refreshed whenever the view model changes.
 */
using System.Windows.Controls;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
#nullable enable
    class TargetItemFactory : VmViewportAwareFactory
    {
        /// <summary>
        /// Kept boxed, so SetValue reuses one object each time.
        /// </summary>
        private static object NormalHeight = 30.0;
        private static object LinkHeight = 22.0;

        protected override void OnVmChanged()
        {
            base.OnVmChanged();
            if(Vm != null)
                SetValue(HeightProperty, Vm is BaseTargetItemViewModel { IsLink: true } ? LinkHeight: NormalHeight);
        }
    }
}
