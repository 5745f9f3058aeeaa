/*
 * Window that shows the process identity in linkTxt. Its OK button ends the whole process with
 * exit code -100.
 */
using System;
using System.Windows;
using App;

namespace DortaRa.WGApp.Views;

/// <summary>
/// Warn360Window.xaml 的交互逻辑
/// </summary>
public partial class Warn360Window : Window
{
	public Warn360Window()
	{
		this.InitializeComponent();
		linkTxt.Text = AppEnvironment.GetProcessIdentity();
	}

	private void btnOk_Click(object sender, RoutedEventArgs e)
	{
		Environment.Exit(-100);
	}
}
