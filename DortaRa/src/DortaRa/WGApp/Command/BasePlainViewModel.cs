/*
 * Base for view models that implement INotifyPropertyChanged, where Set writes a backing field and
 * raises PropertyChanged with the calling property's name, but only when
 * EqualityComparer<T>.Default finds the new value different.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DortaRa.WGApp.Command
{
    public class BasePlainViewModel : global::System.ComponentModel.INotifyPropertyChanged
	{   
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			OnPropertyChanged(name);
		}
	}
}
