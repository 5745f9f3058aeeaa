/*
 * Builds a pop-up menu of named commands. A MenuCommandItem pairs a reactive name with an inner
 * command. MenuCommand keeps the item list and a column count, and its gesture Execute opens one
 * MenuCommandWindow, or moves an open one to the cursor. Execute(item) runs a chosen item's
 * command with a synthetic gesture drawn from the menu origin to the cursor, then awaits its
 * OnEnd.
 */
using App;
using Recognition;
using DortaRa.StdEx;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.WGApp.Views;
using DortaRa.WGCore;
using static DortaRa.I18N.Lang;
using static PInvoke.User32;
using System.Runtime.CompilerServices;

namespace DortaRa.WGApp.Command;


class MenuCommandItem
{
	public RxProp<string> Name => _name;
	public RxProp<ICommand> Command => _command;
	
	/// <summary>
	/// Follows whichever command is current and switches to the new one's description when Command
	/// is replaced.
	/// </summary>
	public IObservable<string> Desc( Func<string, string> tr ) => Command.SelectManyNullSafe(cmd => cmd.Description(tr));

	readonly RxProp<string> _name = new();
	readonly RxProp<ICommand> _command = new();

	public MenuCommandItem( string name, ICommand command )
	{
		Name.Value = name;
		Command.Value = command;
	}

	public MenuCommandItem Clone()
	{
		return new(Name.Value, Command.Value?.Clone());
	}
}


[SerializationTypeId("Menu")]
class MenuCommand : ICommand
{

	public RxList<MenuCommandItem> Commands => _commands;
	
	public RxProp<int> Columns => _columns;
	
	[NonSerialized] public IObservable<string> Title;

	readonly RxList<MenuCommandItem> _commands = new();
	readonly RxProp<int> _columns = new(1);

	MenuCommandWindow? _curWin;

	MenuCommand()
	{
	}

	public MenuCommand( IEnumerable<MenuCommandItem> commands, int columns )
	{
		Commands.AddRange(commands);
		// Columns are clamped to 1–8, so 12 becomes 8 and 0 becomes 1.
		Columns.Value = Math.Clamp(columns, 1, 8);
	}
	
	
	public IObservable<string> Description( Func<string, string> tr )
	{
		// Shows the item count with the localized menu title and refreshes on every list change.
		return Commands.O.Select(change => $"{change.List.Count} {tr(l("WG_NAME_CMD_MENU_TITLE"))}");
	}

	public ICommand Clone()
	{
		return new MenuCommand(Commands.E.Select(item => item.Clone()), Columns.Value);
	}


	/// <summary>
	/// These statics are shared by every MenuCommand, and the PointsSegment at index 1 is rewritten
	/// on each item run.
	/// </summary>
	static GesturePath _fakeGesture = new()
	{
		new ModifierTrigger(TypedId.FirstOne), 
		new PointsSegment(64)
	};
	
	static GestureIntent _fakeIntent = new(l(""), true, _fakeGesture, null, false);
	static TargetLocator _locator = new Automation.ActionRunner();
	
	public async Task Execute( MenuCommandItem item )
	{
		var cmd = item.Command.Value;
		var mode = AppHost.Instance.FallbackMode;

		// The origin is the window's (-2, -2) point in screen coordinates; it stands in for the
		// mouse when the cursor position can't be read.
		var menuOrigin = _curWin.PointToScreen(new(-2, -2)).ToVec2();
		var mouse = PInvoke.User32Ex.TryGetCursorPos()?.XY() is { } cursor
				? (Vec2) ((double) cursor.Item1, (double) cursor.Item2)
				: menuOrigin;
		// The target is located at the menu origin, not at the cursor.
		var query = _locator.Locate(menuOrigin, mode);

		var fakeSegment = (PointsSegment) _fakeGesture[1];
		fakeSegment.Clear();
		fakeSegment.Append(menuOrigin);
		fakeSegment.Append(mouse);

		await cmd.Execute(_fakeIntent, _fakeGesture, query, _locator, mode);
		await cmd.OnEnd();
	}
	

	public async ValueTask Execute( GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode )
	{
		Title = intent.Name;
		
		// Only one window per menu: closing it clears _curWin so the next run builds a new one.
		// Show is called after yielding, and only if the window wasn't closed in the meantime.
		if(_curWin == null)
		{
			_curWin = new (( gesture.First() as ModifierTrigger )?.Key, this);
			
			_curWin.Closed += ( sender, args ) => _curWin = null;
			await Task.Yield();
			_curWin?.Show();
		}
		else
			_curWin.MoveToCursorPos();
	}
}
