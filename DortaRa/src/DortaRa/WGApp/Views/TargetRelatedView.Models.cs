/*
 * Builds the gestures page as a chain of reactive properties. The platform's current item becomes
 * a target list with its first row selected. A single selected target yields its trigger list and
 * its intent list, and a single selected intent yields the remove flag and a detail view.
 * CommandSelectorViewModel keeps a command property and its command type in step, and
 * IntentDetailViewModel applies this to one intent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Recognition;
using DortaRa.I18N;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace DortaRa.WGApp.Views;

class GestureListPageViewModel : RcViewModel
{
	/// <summary>
	/// The selected row stays the target tree's: it is not held as a child of the page, which
	/// would release it when the selection moves on.
	/// </summary>
	public RxProp<BaseTargetItemViewModel?>? SelectedTarget { get; } = new();
	public RxProp<TriggerDefListViewModel?>? Triggers => Get<TriggerDefListViewModel?>(true, nameof(Triggers));


	public RxProp<GestureIntent?> SelectedIntent => Get<GestureIntent?>(true, nameof(SelectedIntent));
	public RxProp<bool> CanRemoveGesture => Get<bool>(true, nameof(CanRemoveGesture));

	public RxProp<IntentDetailViewModel?> IntentDetail => Get<IntentDetailViewModel?>(true, nameof(IntentDetail));
	public RxProp<IntentListViewModel?>? Intents => Get<IntentListViewModel?>(true, nameof(Intents));

	public RxProp<bool> Selected => SelectionTracker.Instance().IsValid;



	/// <summary>
	/// The same filter property is passed to every intent list built below, so the filter text
	/// carries over when another target is selected.
	/// </summary>
	public RxProp<string?> IntentFilter { get; } = new RxProp<string?>("");


	public RxProp<TargetListViewModel?>? Targets => Get<TargetListViewModel?>(true, nameof(Targets));
	public GestureListPageViewModel()
	{
		var gs = AppHost.Instance.platform;

		var changedTargetListProp = gs.CurrentItem;
		changedTargetListProp
			.Select(r => new TargetListViewModel(r) {Selections = { 0 } })
			.TakeUntil(Rc)
			.Subscribe(Targets);

		// Only a single selected row gives a target; no selection or several selected rows give
		// null.
		Targets.SelectManyNullSafe(targetList  =>
				targetList?.Selections.Select(ch =>
				            ch.List.Count == 1 ?
					            targetList.LocateSelection(0) as BaseTargetItemViewModel 
					            : null))
			.Subscribe(SelectedTarget);


		// The trigger list is rebuilt only when the selected target changes, and uses the General
		// of the latest current item.
		SelectedTarget
			.WithLatestFrom(changedTargetListProp.Select(r => r.General), (selectedTarget, general) => (selectedTarget, general))
			.Select(v => v.selectedTarget is not null ? new TriggerDefListViewModel(v.selectedTarget, v.general) : null)
			.Subscribe(Triggers);


		SelectedTarget.Select(targetVm => targetVm is not null ? new IntentListViewModel(targetVm, IntentFilter) : null)
		              .Subscribe(Intents);

		Intents.SelectManyNullSafe(vm => vm?.SelectedItem)
		       .Subscribe(SelectedIntent);

		SelectedIntent.Select(gi => gi != null).Subscribe(CanRemoveGesture);

		SelectedIntent.Select(gi => gi != null ? new IntentDetailViewModel(gi) : null)
		              .Subscribe(IntentDetail);
	}

	public override string ToString() => LangDict.Shared.Get("Gestures");
}

class CommandSelectorViewModel : RcViewModel
{

	public IObservable<WGCore.ICommand> SelectedCommand { get; }
	public RxProp<Type?> SelectedCommandType { get; } = new RxProp<Type?>();
	/// <summary>
	/// Keeps one command per type, so switching back to a type restores the command configured for
	/// it rather than a fresh one.
	/// </summary>
	private Dictionary<Type, WGCore.ICommand> _cache = new(1);


	public CommandSelectorViewModel(RxProp<WGCore.ICommand?> source)
	{

		SelectedCommand = source;
		source.TakeUntil(Rc).Subscribe(cmd =>
		{
			// A missing command is replaced by the one the registry creates from Create(0).
			cmd ??= CommandRegistry.Instance().Create(0);

			_cache[cmd.GetType()] = cmd;
			SelectedCommandType.Value = cmd.GetType();
			
		});

		SelectedCommandType.Subscribe(t =>
		{
			// Selecting a type puts that type's cached command into the source; if none is cached,
			// a command newly created for the type goes in through Added.
			source.Value = _cache.GetValueOrDefault(t!) ?? _cache.Added(t!, CommandRegistry.Instance().Create(t!));
		});
	}

	public record CommandTypeItem(string Name, Type Type);
	
	public static CommandTypeItem[] CommandTypes { get; } = CommandRegistry.Instance().GetTypes()
		.Select(t => new CommandTypeItem(LangDict.Shared.Get(CommandRegistry.GetName(t)), t))
		.ToArray();
}

class IntentDetailViewModel : CommandSelectorViewModel
{
	public RxProp<bool> ExecuteOnRecognize { get; }
	public RxProp<bool> DontShowGestureName { get; }

	public IntentDetailViewModel(GestureIntent intent) : base(intent.Command)
	{
		// These are the intent's own properties, so edits made here change the intent directly.
		ExecuteOnRecognize = intent.ExecuteOnRecognize;
		DontShowGestureName = intent.DontShowName;
	}
}

/// <summary>
/// Shared delegates: a no-op action and one that rethrows its exception, plus, per element type, a
/// rethrowing handler and an empty-sequence factory.
/// </summary>
public static class ObserverStubs
{
	public static readonly Action Nop = () => { };
	public static readonly Action<Exception> Throw = ex => { throw ex; };

	public static class Many<T>
	{
		public static readonly Func<Exception, IObservable<T>> Throw = e => { throw e; };
		public static readonly Func<IObservable<T>> Empty = Observable.Empty<T>;
	}
}
