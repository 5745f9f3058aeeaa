/*
 * Code-behind for the trigger list: it shows the view model's title, shortened by Ellipsised(20),
 * inside the localized TriggerList text, and forwards the three bulk buttons to the view model.
 */
using System;
using System.Windows;
using DortaRa.I18N;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views;

partial class DefsListView : VmUserControl<TriggerDefListViewModel>
{
	public DefsListView () => this.InitializeComponent();


	protected override void OnRefresh(Action<IDisposable> d) {
		d(Vm.Title.Subscribe(t => title.Text = LangDict.Shared.Get("TriggerList", t.Ellipsised(20))));
	}


	void EnableAll_Click (object sender, RoutedEventArgs e) => Vm.UserEnableAll();
	void DisableAll_Click (object sender, RoutedEventArgs e) => Vm.UserDisableAll();
	void InheritAll_Click (object sender, RoutedEventArgs e) => Vm.UserInheritAll();
}
