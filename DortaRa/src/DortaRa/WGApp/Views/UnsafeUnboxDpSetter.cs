/*
 * Sets a value-type dependency property without boxing each new value. It keeps two boxes and
 * writes each new value, through Unsafe.Unbox, into the box that the property is not holding at
 * that moment, then stores that box. For example, while the property holds box1, Set writes into
 * box2, and the next Set writes into box1. Equal values are skipped. The property's current value
 * must already be a boxed T, and a default instance has no Target, so Set and Get throw on it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DortaRa.WGApp.Views;

public readonly struct UnsafeUnboxDpSetter<T> where T : struct
{
	static EqualityComparer<T> eq = EqualityComparer<T>.Default;

	readonly object box1;
	readonly object box2;

	public readonly DependencyObject Target;
	readonly DependencyProperty prop;

	public UnsafeUnboxDpSetter(DependencyObject o, DependencyProperty p)
	{
		this.Target = o ?? throw new ArgumentNullException(nameof(o));
		this.prop = p ?? throw new ArgumentNullException(nameof(p));
		box1 = default(T);
		box2 = default(T);
	}

	public void Set(T value)
	{
		if (this.Target is null)
			throw new Exception($"Cannot call {nameof(Set)} on an empty setter");

		var actual = this.Target.GetValue(this.prop);
		if (eq.Equals((T)actual, value))
			return;

		var boxToUse = actual == box1 ? box2 : box1;
		Unsafe.Unbox<T>(boxToUse) = value;
		this.Target.SetValue(this.prop, boxToUse);
	}

	public T Get()
	{
		if (this.Target is null)
			throw new Exception($"Cannot call {nameof(Get)} on an empty setter");

		return (T)this.Target.GetValue(this.prop);
	}

}
