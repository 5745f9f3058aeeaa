using System.Windows;
using DortaRa.WGApp.Views;

namespace DortaRa.WGApp;

/// <summary>
///     AboutPageView.xaml 的交互逻辑
/// </summary>
internal partial class AboutPageView : VmUserControl<AboutPageViewModel>
{
	public AboutPageView()
	{
		InitializeComponent();
	}

	protected override void OnRefresh( Action<IDisposable> d )
	{
		base.OnRefresh( d );

		// Copies a view model value into the password box, which cannot be data-bound; only one that
		// differs, since setting the password puts the caret at the start.
		d( Vm.Serial.Subscribe( s => { if( txtKey.Password != s ) txtKey.Password = s; } ) );
		d( Vm.ResultMsg.Subscribe( m => { txtResult.Text = m; } ) );
	}

	private void TxtKey_OnChanged( object sender, RoutedEventArgs e )
	{
		var password = txtKey.Password;
		Vm.Serial.Value = password;
		// The placeholder sits under the transparent password box and shows only while the box is
		// empty.
		txtKeyPh.Visibility = string.IsNullOrEmpty( password ) ? Visibility.Visible : Visibility.Collapsed;
	}
}
