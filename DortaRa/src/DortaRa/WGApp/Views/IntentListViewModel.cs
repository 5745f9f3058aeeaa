/*
 * Lists one gesture group's intents as tree rows, and handles filtering, removing, reordering and
 * recording new or edited gestures. While the filter is empty, the rows follow the group's intent
 * list change by change. Otherwise every change reruns doFilter, which rebuilds the rows in ranked
 * order, so row indexes and list indexes can differ and each user action maps one to the other.
 * beginRecord and endRecord share the RecordingIntent pair with AppHost's CurrentIntent, and
 * UserConfirmAddOrEdit commits whatever was recorded in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using App;
using Recognition;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace DortaRa.WGApp.Views;

internal class IntentListViewModel : TreeViewModel
{
    /// <summary>
    /// Set only while UserRemove removes from the group's list, so OnUserSelect ignores the
    /// selection callbacks that this removal raises.
    /// </summary>
    private bool isRemoving;

    public GestureGroup Target { get; }

    public IObservable<bool>? CanRemoveSelected { get; }

    /// <summary>
    /// The pair holds the intent being edited (null when adding) and the fresh intent that receives
    /// the new gesture; both are null when nothing is being recorded.
    /// </summary>
    public IObservable<(GestureIntent? beforeChange, GestureIntent? atChange)>? RecordingIntent { get; }

    public IObservable<GestureIntent?>? SelectedItem { get; }

    public IObservable<GesturePath?>? RecordingGesture { get; }

    public IObservable<int> DidAddIntent { get; } = new Subject<int>();

    public RxProp<string?> IntentFilter { get; }

    public RxProp<bool> Selected
    {
        get
        {
            return SelectionTracker.Instance().IsValid;
        }
    }

    public IObservable<string?> Title { get; }

    public IntentListViewModel(BaseTargetItemViewModel target, RxProp<string?> filter)
    {
        this.Title = target.Title;
        this.Target = target.Target;
        this.IntentFilter = filter;
        var recording = new RxProp<(GestureIntent? beforeChange, GestureIntent? atChange)>();
        this.RecordingIntent = recording;
        this.RecordingGesture = recording
            .Where(i => i.atChange != null)
            .SelectMany(gi => ((IObservable<ListChange<GestureStroke>>)gi.atChange!.Gesture)
                .Select(_ => (GesturePath?)gi.atChange.Gesture));
        ((IObservable<ListChange<GestureIntent>>)target.Target.Intents).TakeUntil(this.Rc).Subscribe(change =>
        {
            // Any change to the group's list drops an unfinished recording. This includes the
            // insert made by UserConfirmAddOrEdit, by which point the recording has already been
            // cleared.
            endRecord();
            if (!String.IsNullOrEmpty(this.IntentFilter.Value))
            {
                this.doFilter();
                return;
            }
            this.Children.Perform(change, (GestureIntent gi) => (object)gi);
        }, () =>
        {
        });
        this.CanRemoveSelected = ((IObservable<ListChange<SmallStack<int>>>)base.Selections).Select(ch => ch.List.Count > 0);
        // Yields the intent only when exactly one row is selected; no selection or several
        // selected rows give null.
        this.SelectedItem = base.Selections.O.Select(change => (change.List.Count == 1) ? base.LocateSelection<GestureIntent>(0) : null);
        // The first value the filter emits is skipped, so only later edits of the filter rerun it.
        filter.Skip(1).TakeUntil(this.Rc).Subscribe(s =>
        {
            this.doFilter();
        });
    }

    private void doFilter()
    {
        var s = this.IntentFilter.Value?.Trim();
        // Selections are cleared because row positions change when the rows are rebuilt.
        base.Selections.Clear();
        this.Children.Reset(ls =>
        {
            ls.Clear();
            if (String.IsNullOrEmpty(s))
            {
                ls.AddRange(Target.Intents);
                return;
            }

            // Each match is collected with a rank, and lower ranks come first. The gesture text
            // containing the filter ranks 0, and a match after swapping a direction symbol for an
            // arrow ranks 1. A name match ranks by its position, and a command match by twice its
            // position. For example, filter "ab" in name "xab" ranks 1, and in command "zzab"
            // ranks 4.
            using (PooledList<(int, GestureIntent)> filteredIntents = ListPool<(int, GestureIntent)>.Shared.Rent())
            {
                foreach (GestureIntent intent in Target.Intents)
                {
                    var name = intent.Name.Value;
                    var cmd = intent.CurrentCommandDescription();
                    var gest = intent.Gesture.ToString()!;

                    AddIfDescriptionMatches(0, intent, gest, s, filteredIntents.List);
                    if (s.Contains(DirectionSymbols.Horizontal) || s.Contains(DirectionSymbols.Vertical))
                    {
                        AddIfDescriptionMatches(1, intent, gest, s.Replace(DirectionSymbols.Horizontal, "\u25c0"), filteredIntents.List);
                        AddIfDescriptionMatches(1, intent, gest, s.Replace(DirectionSymbols.Horizontal, "\u25ba"), filteredIntents.List);
                        AddIfDescriptionMatches(1, intent, gest, s.Replace(DirectionSymbols.Vertical, "\u25b2"), filteredIntents.List);
                        AddIfDescriptionMatches(1, intent, gest, s.Replace(DirectionSymbols.Vertical, "\u25bc"), filteredIntents.List);
                    }

                    AddIfNameOrCommandMatches(intent, s, name, cmd, filteredIntents.List);
                    // The same test runs against the pinyin initials of the name and command, so
                    // Chinese text can be found by typing its initials.
                    AddIfNameOrCommandMatches(intent, s, NPinyin.Pinyin.GetInitials(name), NPinyin.Pinyin.GetInitials(cmd), filteredIntents.List);
                }
                filteredIntents.List.Sort((a, b) => a.Item1 - b.Item1);
                // An intent can match in several ways; since the list is sorted, its best rank
                // places it and its later entries are skipped.
                foreach ((int, GestureIntent) match in filteredIntents.List)
                {
                    var gi = match.Item2;
                    if (!ls.Contains(gi))
                    {
                        ls.Add(gi);
                    }
                }
            }
        });
    }

    public void UserRemove(int index)
    {
        endRecord();
        // index is a row in Children, which may be filtered, so the intent is looked up in the
        // group's list.
        var toRemove = this.Children[index];
        var idx = Target.Intents.IndexOf(toRemove);
        isRemoving = true;
        Target.Intents.RemoveAt(idx);
        isRemoving = false;
        UpdateSelectionsForRemoval(idx);
    }

    public override void OnUserSelect(List<SmallStack<int>> paths)
    {
        if (this.isRemoving) 
            return;
        base.OnUserSelect(paths);
    }

    public void UserCancelAdd()
    {
        endRecord();
    }

    public void UserConfirmAddOrEdit(bool replaceAllSimilarGestures)
    {
        (var beforeChange, var atChange) = endRecord();
        
        if (atChange is null)
            return;

        // When editing, the new gesture is copied into the existing intent rather than added as a
        // new one. With replaceAllSimilarGestures, AppHost first gets the old and new gestures.
        if (beforeChange is not null)
        {
            if (replaceAllSimilarGestures)
                AppHost.Instance.AppendNearbyGestures(beforeChange.Gesture, atChange.Gesture);
            atChange.Gesture.CopyTo(beforeChange.Gesture);

            return;
        }
        
        if (replaceAllSimilarGestures)
            AppHost.Instance.AppendNearbyGestures(atChange.Gesture, atChange.Gesture);

        // A new intent goes right after the first selected row's intent in the group's list, or at
        // the end when nothing is selected.
        int addIndex = this.Selections.Count > 0 ?
            this.Target.Intents.IndexOf((GestureIntent)this.Children[this.Selections[0][0]]) + 1 :
            this.Target.Intents.Count;

        this.Selections.Clear();

        // For each target from AllTargets, the intent whose gesture is nearest the new one is
        // found. If that intent is within ProximityTolerance, its name is copied, so a later
        // group's match overwrites an earlier one.
        foreach (GestureGroup g in AppHost.Instance.platform.CurrentItem.Value.AllTargets())
        {
            //find minimum distance.
            double minDist = Double.PositiveInfinity;
            int matchIndex = -1;

            for (int i = 0; i < g.Intents.Count; i++)
            {
                var dist = g.Intents[i].Gesture.DistanceTo(atChange.Gesture);
                if (dist < minDist)
                {
                    minDist = dist;
                    matchIndex = i;
                }
            }

            if (minDist <= AppHost.Instance.ProximityTolerance)
            {
                atChange.Name.Value = g.Intents[matchIndex].Name.Value;
            }
        }

        Target.Intents.Insert(addIndex, atChange);

        //select the newly added intent
        addIndex = this.Children.IndexOf(atChange);
        // If the filter hides the new intent, IndexOf gives -1 and the intent is neither selected
        // nor announced.
        if (addIndex >= 0)
        {
            this.Selections.Add(addIndex);
            ((Subject<int>)this.DidAddIntent).OnNext(addIndex);
        }
    }

    private (GestureIntent?, GestureIntent?) endRecord()
    {
        // Clears the app-wide current intent and the recording pair and returns the pair it held;
        // a second call returns two nulls.
        AppHost.Instance.CurrentIntent.Value = null;
        var recording = (RxProp<(GestureIntent? beforeChange, GestureIntent? atChange)>)RecordingIntent!;
        (GestureIntent? beforeChange, GestureIntent? atChange) = recording.Value;
        recording.Value = default;
        
        return (beforeChange, atChange);
    }

    private void beginRecord(GestureIntent? toEdit)
    {
        var atChange = GestureIntent.Create();
        AppHost.Instance.CurrentIntent.Value = atChange;
        ((RxProp<(GestureIntent? beforeChange, GestureIntent? atChange)>)RecordingIntent!).Value = (toEdit, atChange);
    }

    public void OnUserAdd()
    {
        beginRecord(null);
    }

    public void OnUserEditGesture(GestureIntent intent)
    {
        if (!this.Target.Intents.Contains(intent))
        {
            throw new System.ArgumentException($"provided intent [{intent}] does not belong to current target.");
        }

        beginRecord(intent);

    }

    public void UserReorder(int from, int to)
    {
        if (from == to)
            return;

        SmallStack<int> selection = Selections.E.FirstOrDefault();
        var selected = selection.Count > 0 ? this.Children[selection[0]] : null;

        var fromIdx = this.Target.Intents.IndexOf((GestureIntent)this.Children[from]);
        var toIdx = this.Target.Intents.IndexOf((GestureIntent)this.Children[to]);
        this.Target.Intents.Move(fromIdx, toIdx);

        // The selected row index follows the move. With the selection at 3, moving 1 to 4 drops it
        // to 2, moving 3 takes it to 4, and moving 5 to 2 raises it to 4.
        if (selection.Count > 0)
        {
            int idx = selection[0];
            if (fromIdx < idx && toIdx >= idx)
            {
                idx--;
            }
            else if (fromIdx == idx)
            {
                idx = toIdx;
            }
            else if (fromIdx > idx && toIdx <= idx)
            {
                idx++;
            }

            // While filtering, the move reran the filter, which cleared the selections and ranks
            // the rows anew, so the selected gesture is selected again at its new row.
            if (this.Selections.Count == 0)
                this.Selections.Add(this.Children.IndexOf(selected));
            else
                this.Selections[0] = idx;
        }

    }

    protected override void RcDidClear()
    {
        base.RcDidClear();
    }

    internal static void AddIfDescriptionMatches(int order, GestureIntent intent, string desc, string s, List<(int order, GestureIntent intent)> output) { if (desc.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0) { output.Add((order, intent)); } }

    /// <summary>
    /// Name hits rank by their position and command hits by twice theirs, so at the same position a
    /// name hit comes first; a null command never matches.
    /// </summary>
    internal static void AddIfNameOrCommandMatches(GestureIntent intent, string s, string name, string? cmd, List<(int order, GestureIntent intent)> output) { int nameIdx = name.IndexOf(s, StringComparison.OrdinalIgnoreCase), cmdIdx = cmd?.IndexOf(s, StringComparison.OrdinalIgnoreCase) ?? -1; if (nameIdx >= 0) { output.Add((nameIdx, intent)); } else if (cmdIdx >= 0) { output.Add((cmdIdx * 2, intent)); } }
}
