using System.Windows;

namespace DortaRa.WGApp
{
	/// <summary>
	/// The clipboard, read and written on the UI thread; text reads give null when it holds none.
	/// </summary>
	public static class ClipboardEx
	{
		public static string? GetText()
		{
			return Clipboard.ContainsText() ? Clipboard.GetText() : null;
		}

		public static void SetText(string text)
		{
			Clipboard.SetText(text);
		}

		public static object? GetData(string format)
		{
			return Clipboard.ContainsData(format) ? Clipboard.GetData(format) : null;
		}

		public static void SetData(string format, object? data)
		{
			Clipboard.SetData(format, data);
		}

		public static void Clear()
		{
			Clipboard.Clear();
		}
	}
}
