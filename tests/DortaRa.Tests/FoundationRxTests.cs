/*
 * Checks the reactive property and list types and their JSON converter. An RxProp hands its
 * current value to each new subscriber and calls its change handler only for a value that differs.
 * An RxList reports each change both to subscribers and through CollectionChanged. Perform replays
 * a source list's changes into a mapped list, and RxPropConverter writes props as bare values and
 * reads them back into the existing prop objects.
 */
using System.Collections.Specialized;
using DortaRa.RxEx;
using DortaRa.RxEx.JsonNet;
using Newtonsoft.Json;

namespace DortaRa.Tests;

public class FoundationRxTests
{
    [Fact]
    public void RxPropDeliversItsValueOnSubscribeAndNotifiesOnlyRealChanges()
    {
        var handled = new List<(string, string, PropChange)>();
        var prop = new RxProp<string>("a", (_, old, @new, change) =>
        {
            handled.Add((old, @new, change));
            return default;
        });
        var seen = new List<string>();
        var completed = false;
        prop.Subscribe(seen.Add, () => completed = true);

        // Subscribing delivers the current value at once.
        Assert.Equal(new[] { "a" }, seen);

        // Setting an equal value notifies no one.
        prop.Value = "a";
        Assert.Equal(new[] { "a" }, seen);
        Assert.Empty(handled);

        prop.Value = "b";
        Assert.Equal(new[] { "a", "b" }, seen);
        // One real change calls the handler twice, first with SubscriberChanged and then with
        // ValueChanged.
        Assert.Equal(new[] { ("a", "b", PropChange.SubscriberChanged), ("a", "b", PropChange.ValueChanged) }, handled);

        ((IComplete)prop).OnCompleted();
        Assert.True(completed);
    }

    [Fact]
    public void RxListReportsEachChangeToSubscribersAndCollectionChanged()
    {
        var list = new RxList<string> { "x" };
        var changes = new List<ListChange<string>>();
        var events = new List<NotifyCollectionChangedAction>();
        list.Subscribe(changes.Add);
        list.CollectionChanged += (_, e) => events.Add(e.Action);

        // A new subscriber first gets a single Reset that carries the list itself.
        var first = Assert.Single(changes);
        Assert.Equal(NotifyCollectionChangedAction.Reset, first.Action);
        Assert.Same(list, first.List);

        list.Add("y");
        list.RemoveAt(0);
        list.Clear();
        list.Reset(_ => { });

        // Add reports index 1 with the new item, and Remove reports index 0 with the removed item
        // as OldItem; Clear and Reset both report as Reset.
        Assert.Equal(
            new[] { (NotifyCollectionChangedAction.Add, 1, "y", (string)null), (NotifyCollectionChangedAction.Remove, 0, null, "x") },
            changes.Skip(1).Take(2).Select(c => (c.Action, c.Index, c.Item, c.OldItem)));
        Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset },
            changes.Skip(3).Select(c => c.Action));
        Assert.All(changes, c => Assert.Same(list, c.List));
        Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove,
            NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, events);
    }

    [Fact]
    public void PerformMirrorsEveryChangeOfTheSource()
    {
        var source = new RxList<string> { "a", "bb" };
        var mirror = new RxList<int>();
        // The subscription's initial Reset fills the mirror, so it holds the lengths 1 and 2
        // before any edit.
        source.Subscribe(change => mirror.Perform(change, s => s.Length));
        Assert.Equal(new[] { 1, 2 }, mirror);

        source.Insert(0, "ccc");
        source.Move(0, 2);
        ((System.Collections.IList)source)[0] = "dddd";
        source.Remove("bb");
        source.AddRange(new[] { "eeeee", "f" });

        Assert.Equal(source.E.Select(s => s.Length), mirror);
    }

    public class Holder
    {
        /// <summary>
        /// The props are get-only, so deserializing must fill the existing objects rather than
        /// assign new ones.
        /// </summary>
        public RxProp<string> Name => _name;
        readonly RxProp<string> _name = new("none");

        public RxProp<int> Level => _level;
        readonly RxProp<int> _level = new(0);
    }

    [Fact]
    public void JsonWritesBareValuesAndReadsIntoTheExistingRxProp()
    {
        var settings = new JsonSerializerSettings { Converters = { new RxPropConverter() } };
        var saved = new Holder();
        saved.Name.Value = "gestures";
        saved.Level.Value = 3;

        var json = JsonConvert.SerializeObject(saved, settings);
        // Each prop is written as its bare value, not as an object.
        Assert.Equal("{\"Name\":\"gestures\",\"Level\":3}", json);

        var loaded = new Holder();
        var name = loaded.Name;
        var seen = new List<string>();
        name.Subscribe(seen.Add);
        JsonConvert.PopulateObject(json, loaded, settings);

        // PopulateObject wrote into the same prop, so its subscriber saw the loaded value after
        // the initial one.
        Assert.Same(name, loaded.Name);
        Assert.Equal(new[] { "none", "gestures" }, seen);
        Assert.Equal(3, loaded.Level.Value);
    }
}
