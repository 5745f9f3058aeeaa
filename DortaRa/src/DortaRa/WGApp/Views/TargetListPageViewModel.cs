/*
 * Mirrors a GestureSet as a tree: a general item, then headers for groups, apps and special
 * targets, whose children follow the repo lists through change subscriptions. User actions such as
 * adding, reordering, removing, adding to a group and cloning intents write to the repo lists or
 * group members, and the tree follows those lists. Tree positions are SmallStack<int> paths of
 * child indexes. After a change, selection paths are fixed up and DidAddTarget or ScrollToTarget
 * emits the affected path. All headers share one RequestAdd subject, handled by a single
 * subscription in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.I18N;
using DortaRa.WGCore;
using NLog;
using System.Reactive;
using System.Reactive.Subjects;

using static DortaRa.RxEx.ListChange<DortaRa.StdEx.SmallStack<int>>;
using static App.AppSettings;
using System.Reactive.Linq;
using App;
using Recognition;

namespace DortaRa.WGApp.Views;

class TargetItemHeaderViewModel : HeaderTreeNodeViewModel
{
	public IList Source { get; }
	public string Title { get; set; }
	public Subject<(TargetItemHeaderViewModel header, object newTarget)> RequestAdd { get; set; }
	/// <summary>
	/// Adding from a header is offered for groups and apps but not for special targets.
	/// </summary>
	public bool CanRequestAdd => Source is not RxList<SpecialTarget>;
	public Type ChildType { get; }
	/// <summary>
	/// The getter always reports expanded, while the setter still forwards to the base.
	/// </summary>
	public override bool IsExpanded { get => true; set => base.IsExpanded = value; }

	public TargetItemHeaderViewModel(string title, IList source, Type childType)
	{
		Title = title;
		Source = source;
		ChildType = childType;
	}
}

class TargetListViewModel : TreeViewModel
{
	static Logger log = LogManager.GetCurrentClassLogger();

	GestureSet _repo;
	TargetItemHeaderViewModel _groups, _apps, _specials;
	/// <summary>
	/// Its order is groups, apps, specials. OnUserSelect searches these in this order for a
	/// target's own row.
	/// </summary>
	TargetItemHeaderViewModel[] _headers;

	public Subject<(TargetItemHeaderViewModel header, object newTarget)> RequestAdd { get; }

	/// <summary>
	/// These are declared as observables but created as Subjects, and the code casts them back to
	/// emit.
	/// </summary>
	public IObservable<SmallStack<int>> DidAddTarget { get; }
	public IObservable<SmallStack<int>> ScrollToTarget { get; }
	
	[LangDict.Keys]
	class LangKeys
	{
		public static string Groups = nameof(Groups);
		public static string Apps = nameof(Apps);
		public static string SpecialTargets = "Special Targets";
	}

	public TargetListViewModel(GestureSet repo)
	{
		RequestAdd = new();
		DidAddTarget = new Subject<SmallStack<int>>();
		ScrollToTarget = new Subject<SmallStack<int>>();
		log.Trace("new");
		_repo = repo;

		this.Children.Add(new GeneralTargetItemViewModel(repo.General));
		// Root child order is 0 general, 1 groups, 2 apps and 3 specials, so the path (2, 5) is
		// the sixth app.
		this._groups = (TargetItemHeaderViewModel)this.Children.Added(new TargetItemHeaderViewModel(LangDict.Shared.Get(LangKeys.Groups), repo.Groups, typeof(TargetItemGroupViewModel)));
		this._apps = (TargetItemHeaderViewModel)this.Children.Added(new TargetItemHeaderViewModel(LangDict.Shared.Get(LangKeys.Apps), repo.Apps, typeof(AppTargetItemViewModel)) { Context = this });
		this._specials = (TargetItemHeaderViewModel)this.Children.Added(new TargetItemHeaderViewModel(LangDict.Shared.Get(LangKeys.SpecialTargets), repo.Specials, typeof(SpecialTargetItemViewModel)));

		// Each list change is applied to the header's children, building a view model for new
		// elements. Paths such as (header, repo index) below rely on child index matching repo
		// index.
		repo.Groups.TakeUntil(Rc).Subscribe(change => _groups.Children.Perform(change, g => new TargetItemGroupViewModel(g, repo)));
		repo.Apps.TakeUntil(Rc).Subscribe(change => _apps.Children.Perform(change, a => new AppTargetItemViewModel(a) { Context = _apps }));
		repo.Specials.TakeUntil(Rc).Subscribe(change => _specials.Children.Perform(change, w => new SpecialTargetItemViewModel(w)));

		_headers = new[] { _groups, _apps, _specials };
		foreach (var h in _headers)
		{
			h.RequestAdd = RequestAdd;
		}
		RequestAdd.TakeUntil(Rc).Subscribe(tuple =>
		{
			(var header, var newTarget) = tuple;

			// This branch handles only app headers. It expects newTarget to be a (path, startArg)
			// string tuple, and the cast throws otherwise; a null path is ignored.
			if (header.ChildType.IsAssignableFrom(typeof(AppTargetItemViewModel)))
			{
				var (path, startArg) = ((string, string))newTarget;
				if (path != null)
				{
					var newVal = AppTarget.Create(path, startArg);
					// If an equal app already exists, nothing is inserted. Its row becomes the
					// selection only when exactly one row is selected, and the view is asked to
					// scroll to it.
					var existingIndex = repo.Apps.IndexOf(newVal);
					if(existingIndex >= 0)
					{
						SmallStack<int> existingIndexInTreeNodes = (Children.IndexOf(header), existingIndex);
						if (Selections.Count == 1 && Selections[0] != existingIndexInTreeNodes)
						{
							Selections[0] = existingIndexInTreeNodes;
						}
						((Subject<SmallStack<int>>)ScrollToTarget).OnNext(existingIndexInTreeNodes);
						
						return;
					}

					// New apps go first, so the new row's path is (header index, 0). That path
					// replaces the whole selection and is emitted on DidAddTarget.
					repo.Apps.Insert(0, newVal);

					this.Selections.Clear();

					SmallStack<int> insertedIndexInTreeNodes = this.Selections.Added((SmallStack<int>)(Children.IndexOf(header), 0));
					((Subject<SmallStack<int>>)DidAddTarget).OnNext(insertedIndexInTreeNodes);
				}
			}
			else if(header.Source is RxList<TargetGroup>)
			{
				OnUserAddGroup();
			}
		});
	}

	public void UserRelocateAppTarget(AppTargetItemViewModel item, AppTarget newProps)
	{
		log.Info("item={}, newProps={}", item, newProps);

		var existingIndex = _repo.Apps.IndexOf(newProps);
		if (existingIndex >= 0)
		{
			SmallStack<int> existingIndexInTreeNodes = (Children.IndexOf(_apps), existingIndex);
			if (Selections.Count == 1 && Selections[0] != existingIndexInTreeNodes)
			{
				Selections[0] = existingIndexInTreeNodes;
			}
			((Subject<SmallStack<int>>)ScrollToTarget).OnNext(existingIndexInTreeNodes);
		}
		else
		{
			item.Target.Attach(newProps);
		}
	}

	public void OnUserAddGroup()
	{
		var newItem = TargetGroup.Create();
		// The count is read before Add, so the first group is named "group 0".
		newItem.Name.Value = "group " + _repo.Groups.Count.ToString();
		log.Info<TargetGroup>("group={}", newItem);
		_repo.Groups.Add(newItem);

		// This relies on the Groups subscription having already appended the child, so the last
		// child is the new group.
		var insertedIndex = (Children.IndexOf(_groups), _groups.Children.Count - 1);
		Selections.Clear();
		Selections.Add(insertedIndex);

		((Subject<SmallStack<int>>)DidAddTarget).OnNext(insertedIndex);
	}
	public bool UserReorder(SmallStack<int> oldIndex, int newIndex)
	{
		log.Info<SmallStack<int>, int>("from {} to {}", oldIndex, newIndex);

		// Dropping onto the same index changes nothing and returns false.
		if (oldIndex[^1] == newIndex)
			return false;

		// The selection is read before the move. An empty stack means nothing was selected.
		var savedSelection = Selections.E.FirstOrDefault();
		var header = (TargetItemHeaderViewModel)Locate(oldIndex[0]);
		if (header.Source == _repo.Apps)
		{
			_repo.Apps.Move(oldIndex[^1], newIndex);
		}
		else if (header.Source == _repo.Groups)
		{
			_repo.Groups.Move(oldIndex[^1], newIndex);
		}
		else if (header.Source == _repo.Specials)
		{
			_repo.Specials.Move(oldIndex[^1], newIndex);
		}
		else
		{
			throw new Exception("wtf");
		}

		// The selection is adjusted only when it shares the moved item's parent. With the
		// selection at 3, moving 1 to 4 gives 2 and moving 5 to 2 gives 4; moving the selected row
		// itself gives its new index.
		if(savedSelection.Count >0 && savedSelection.Pop() == oldIndex.Pop())
		{
			var moved = oldIndex[^1];
			var to = newIndex;
			var current = savedSelection[^1];
			if (moved < current && to >= current)
			{
				current--;
			}
			else if (moved == current)
			{
				current = to;
			}
			else if(moved > current && to <= current)
			{
				current++;
			}


			Selections[0] =  savedSelection.Pop().Push(current);
		}
		return true;
	}
	public void UserAddTargetToGroup(SmallStack<int> group, SmallStack<int> target)
	{
		log.Info<SmallStack<int>, SmallStack<int>>("targetIndex={}, groupIndex={}", target, group);
		var targetItem = Locate<BaseTargetItemViewModel>(target);
		var groupItem = Locate<TargetItemGroupViewModel>(group);
		log.Info<BaseTargetItemViewModel, TargetItemGroupViewModel>("from {} to {}", targetItem, groupItem);
		// Membership stores the target's Id, so the target stays in its own list as well.
		groupItem.Target.Children.Add(targetItem.Id);
	}

	public override void OnUserSelect(List<SmallStack<int>> paths)
	{
		// Selections reported while UserRemove deletes from a header list are skipped, because
		// UserRemove fixes the selection itself afterwards.
		if (isRemoving)
			return;
		
		// Selecting a group member, as in (1, g, m), moves the selection to that target's own row,
		// for example (2, 5) for the sixth app, and scrolls there. If no header list holds the
		// target, the path stays as given.
		if(paths.Count == 1 && paths[0] is { Count: 3 } path && Locate(path) is BaseTargetItemViewModel { } item && Locate(path.Pop()) is TargetItemGroupViewModel)
		{
			if(item.Target == null) return;

			foreach (var h in _headers)
			{
				var index = h.Source.IndexOf(item.Target);
				if(index >= 0)
				{
					paths[0] = (Children.IndexOf(h), index);
					((Subject<SmallStack<int>>)ScrollToTarget).OnNext(paths[0]);
					break;
				}
			}
		}
		
		base.OnUserSelect(paths);
	}

	bool isRemoving;
	public bool UserRemove(SmallStack<int> path)
	{
		log.Info<SmallStack<int>>("{path}", path);

		var item = Locate(path) as BaseTargetItemViewModel;
		// The call returns false for a missing path or a target that cannot be removed.
		if (item is not { CanRemove: true }) return false;

		var parent = Locate(path.Pop());

		// Under a header this deletes the target from the repo, while under a group it deletes
		// only the membership entry.
		if(parent is TargetItemHeaderViewModel header)
		{
			isRemoving = true;
			header.Source.RemoveAt(path[^1]);
			isRemoving = false;
		}
		else if (parent is TargetItemGroupViewModel group)
		{
			group.Target.Children.RemoveAt(path[^1]);
		}
		else
		{
			throw new InvalidOperationException();
		}

		this.UpdateSelectionsForRemoval(path);

		return true;
	}

	public void UserCloneIntent(SmallStack<int> targetIndex, SmallStack<int> srcTargetIndex, int intentIndex)
	{
		log.Info<SmallStack<int>, SmallStack<int>, int>("targetIndex={}, srcTargetIndex={}, intentIndex={}", targetIndex, srcTargetIndex, intentIndex);

		var target = Locate<BaseTargetItemViewModel>(targetIndex);
		// The intent is cloned, so the source and destination targets do not share one instance.
		var item = Locate<BaseTargetItemViewModel>(srcTargetIndex).Target.Intents[intentIndex];
		target.Target.Intents.Add(item.Clone());
	}
	public void UserCloneIntent(SmallStack<int> targetIndex, GestureIntent intent)
	{
		log.Info<SmallStack<int>, GestureIntent>("targetIndex={}, intent={}", targetIndex, intent);
		var target = Locate<BaseTargetItemViewModel>(targetIndex);
		target.Target.Intents.Add(intent.Clone());
	}
}
