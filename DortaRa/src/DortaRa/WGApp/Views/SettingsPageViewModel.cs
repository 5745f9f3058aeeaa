using NLog;
using System;
using System.Reactive.Subjects;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views;

class SettingsPageViewModel : TreeViewModel
{
	static Logger log = LogManager.GetCurrentClassLogger();
	public RxProp<int> SelectedIndex { get; }

	public RxProp<bool> Topmost => global::App.AppSettings.Instance().PrefWindowTopmost;
	public SettingsPageViewModel()
	{
		SelectedIndex = Get<int>(true, nameof(SelectedIndex));

		// Tab order matches SelectedIndex: 0 is gestures, 1 is options and 2 is about. The pages that
		// are view models are owned here, so the window's release on close releases them.
		this.Children.Add(new GestureListPageViewModel());
		this.Children.Add(new OptionsPageViewModel());
		this.Children.Add(new AboutPageViewModel());
		foreach (var page in Children.OfType<RcObject>())
			AddComp(page);


		// Starts with the first tab selected.
		Selections.Add(0);

		// The selection and the tab index are kept in sync both ways, and the top-level selection
		// index is the tab index.
		Selections.Subscribe(_ =>SelectedIndex.Value = Selections[0][0]);
		SelectedIndex.Subscribe(i =>
		{
			log.Trace("set SelectedTab: {}", i);
			Selections[0] = i;
		});
	}
}
