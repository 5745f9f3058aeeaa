/*
 * A tree view model that adds nothing to TreeViewModel.
 */
using DortaRa.StdEx;
using DortaRa.RxEx;
using DortaRa.Mvvm;

namespace DortaRa.WGApp.Views;

class StackViewModel : TreeViewModel
{
	public StackViewModel()
	{
	}
}
