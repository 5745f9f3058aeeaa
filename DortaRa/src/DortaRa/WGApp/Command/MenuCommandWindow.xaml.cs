using System;
using System.Windows;
using System.Windows.Controls;
using PInvoke;
using Recognition;

namespace DortaRa.WGApp.Command;

/// <summary>
/// The menu of a MenuCommand: one button per sub-command in the command's columns, placed at
/// the cursor. Choosing one runs it and closes the menu; so does leaving the menu for another
/// window.
/// </summary>
partial class MenuCommandWindow
{
	static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

	readonly MenuCommand _command;
	readonly IDisposable? _title;
	bool _closing;

	public MenuCommandWindow(TypedId? key, MenuCommand command)
	{
		InitializeComponent();
		_command = command;

		grid.Columns = command.Columns.Value;
		foreach (var item in command.Commands)
		{
			var button = new Button { Content = item.Name.Value, Tag = item, Margin = new Thickness(2), Padding = new Thickness(8, 4, 8, 4) };
			button.Click += Item_Click;
			grid.Children.Add(button);
		}
		_title = command.Title?.Subscribe(t => title.Text = t);

		SourceInitialized += (sender, args) => MoveToCursorPos();
		Deactivated += (sender, args) =>
		{
			if (!_closing)
				Close();
		};
		Closing += (sender, args) => _closing = true;
		Closed += (sender, args) => _title?.Dispose();
	}

	/// <summary>
	/// Puts the menu's top-left corner at the cursor.
	/// </summary>
	public void MoveToCursorPos()
	{
		var pos = User32.GetCursorPos();
		var point = new Point(pos.x, pos.y);
		var source = PresentationSource.FromVisual(this);
		if (source?.CompositionTarget != null)
			point = source.CompositionTarget.TransformFromDevice.Transform(point);
		Left = point.X;
		Top = point.Y;
	}

	async void Item_Click(object sender, RoutedEventArgs e)
	{
		var item = (MenuCommandItem)((Button)sender).Tag;
		// Execute reads the menu's position before it first awaits, so the menu can close at once.
		var run = _command.Execute(item);
		Close();
		try
		{
			await run;
		}
		catch (Exception ex)
		{
			log.Error(ex);
		}
	}
}
