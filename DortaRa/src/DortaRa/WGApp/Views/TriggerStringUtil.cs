/*
 * Chooses the brush for a gesture step glyph in a trigger row. Any character not listed, '\0'
 * included, falls back to black.
 */
using System.Windows.Media;

namespace DortaRa.WGApp.Views;

public static class TriggerStringUtil
{
	public static SolidColorBrush GetColor(char ch)
	{
		return ch switch
		{
			'◑' => Brushes.Black,
			'◐' => Brushes.BlueViolet,
			'◉' => Brushes.DodgerBlue,
			'⬍' => Brushes.DodgerBlue,
			'▲' => Brushes.DodgerBlue,
			'▼' => Brushes.DodgerBlue,
			'Ⅺ' => Brushes.Crimson,
			'Ⅻ' => Brushes.ForestGreen,
			'⬓' => Brushes.DarkSlateGray,
			'⬒' => Brushes.DarkSlateGray,
			'◨' => Brushes.DarkSlateGray,
			'◧' => Brushes.DarkSlateGray,
			_ => Brushes.Black
		};
	}
}
