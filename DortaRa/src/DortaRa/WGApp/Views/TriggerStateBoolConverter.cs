/*
 * Converts TriggerDefState to a nullable bool for three-state bindings: Auto maps to null, Off to
 * false and On to true, and back the same way. Boxed results come from BoxPool.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views;

[ValueConversion(typeof(TriggerDefState), typeof(bool?))]
public class TriggerStateBoolConverter : IValueConverter
{
	public static readonly TriggerStateBoolConverter Default = new();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// value must be a boxed TriggerDefState. Any state outside the three named ones throws.
		return (TriggerDefState)value! switch
		{
			TriggerDefState.Auto => null,
			TriggerDefState.Off => BoxPool.Get(false),
			TriggerDefState.On => BoxPool.Get(true),
			_ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
		};
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		bool? b = (bool?)value;
		// null and any non-bool-free case fall to Auto; true gives On and false gives Off.
		var state = b.HasValue ? b.Value ? TriggerDefState.On : TriggerDefState.Off : TriggerDefState.Auto;
		return BoxPool.Get(state);
	}
}
