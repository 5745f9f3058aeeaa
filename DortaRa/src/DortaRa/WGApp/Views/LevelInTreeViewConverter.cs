/*
 * Turns an element's depth in a tree view into a value chosen by the binding's target type: a bool
 * or Visibility telling whether the element is nested, otherwise an indent as a Thickness or a
 * double.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    [ValueConversion(typeof(DependencyObject), typeof(Thickness))]
    [ValueConversion(typeof(DependencyObject), typeof(double))]
    [ValueConversion(typeof(DependencyObject), typeof(bool))]
    [ValueConversion(typeof(DependencyObject), typeof(Visibility))]
    public class LevelInTreeViewConverter : IValueConverter
    {
        public double BaseIndention { get; set; }
        public double Indention { get; set; } = 8.0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var level = TreeViewHelper.FindLevelInTreeView((DependencyObject)value);

            if (targetType == typeof(bool))
            {
                return level != 0;
            }

            if (targetType == typeof(Visibility))
            {
                return level == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            // Example: level 2 with Indention 8 and BaseIndention 4 gives 2 * 8 + 4 = 20, while
            // level 0 gives just BaseIndention.
            var val = level * Indention + BaseIndention;

            if (targetType == typeof(Thickness))
            {
                return new Thickness(val, 0.0, 0, 0);
            }

            // Any target type other than the four listed falls through to the raw double.
            return val;
        }

        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The exception is returned rather than thrown, so WPF gets it as a value.
            return new NotSupportedException();
        }
    }
}
