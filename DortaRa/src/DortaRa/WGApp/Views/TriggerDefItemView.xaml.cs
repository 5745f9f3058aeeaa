/*
 * Code-behind for one trigger definition row. OnRefresh subscribes to the view model's state,
 * description and gesture name, and hands each subscription to d. Each update sets the row's
 * texts, brushes and indicator colour. Clicks toggle the state through the view model, and the
 * copy-id element copies the definition's text to the clipboard.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DortaRa.I18N;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views;


partial class TriggerDefItemView : VmUserControl<TriggerDefViewModel>
{
	public TriggerDefItemView() => this.InitializeComponent();


	protected override void OnRefresh(Action<IDisposable> d)
	{
		d(Vm.State.Subscribe(s =>
		{
			state.Text = s switch
			{
				TriggerDefState.Auto => LangDict.Shared.Get("TRIGGER_Auto"),
				TriggerDefState.Off => LangDict.Shared.Get("TRIGGER_Off"),
				TriggerDefState.On => LangDict.Shared.Get("TRIGGER_On"),
				_ => throw new ArgumentOutOfRangeException(nameof(s), s, null)
			};
			// One brush is shared by the state label and the description, so an Off trigger shows
			// both in red.
			state.Foreground = desc.Foreground = s switch
			{
				TriggerDefState.Auto => Brushes.Gray,
				TriggerDefState.Off => Brushes.Red,
				TriggerDefState.On => Brushes.Black,
				_ => throw new ArgumentOutOfRangeException(nameof(s), s, null)
			};
			indicator.Fill = s switch
			{
				TriggerDefState.Auto => Brushes.LightGray,
				TriggerDefState.Off => Brushes.Red,
				TriggerDefState.On => Brushes.LimeGreen,
				_ => throw new ArgumentOutOfRangeException(nameof(s), s, null)
			};
		}));

		d(Vm.Desc.Subscribe(s => desc.Text = s));

		d(Vm.GestureName.Subscribe(name =>
		{
			// name must be non-empty. For a one-character name, step1 stays '\0', and step1's
			// foreground keeps whatever brush it had before.
			var step0 = name[0];
			var step1 = name.Length > 1 ? name[1] : default;
			this.step0.Text = step0.ToString();
			this.step1.Text = step1.ToString();
			this.step0.Foreground = TriggerStringUtil.GetColor(step0);
			if (step1 != default)
				this.step1.Foreground = TriggerStringUtil.GetColor(step1);
		}));
	}

	void ToggleTriggerDef(object sender, RoutedEventArgs e)
	{
		Vm.OnUserToggleState();
	}

	void TriggerDefItemView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		// Toggles on a double click anywhere, and also on events from the indicator or the state
		// text whatever their ClickCount.
		if ( e.ClickCount == 2 || e.OriginalSource == this.indicator || e.OriginalSource == this.state )
		{
			Vm.OnUserToggleState();
		}
	}

	async void copyId_OnClick(object sender, MouseButtonEventArgs e)
	{
		ClipboardEx.SetText(Vm.Base.Def.ToString());

		_copyId.Opacity = .5;
		// Set before the await, because the handler returns to the event system at that point and
		// routing goes on.
		e.Handled = true;
		await Task.Delay(150);

		// ClearValue hands opacity back to style or default values instead of forcing it to 1.
		_copyId.ClearValue(UIElement.OpacityProperty);
	}
}
