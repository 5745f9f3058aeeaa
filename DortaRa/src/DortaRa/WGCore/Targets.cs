/*
 * Models the targets that gestures attach to: a general fallback, groups, application targets and
 * special targets, each carrying intents and triggers. TargetRepository stores them and resolves
 * which intents and trigger apply to a gesture. An ITargetHitter picks the app and special target
 * for a query, group membership adds inherited intents, and General is consulted last. The
 * repository also prunes group membership when apps or specials change. AppTarget.FromPath is
 * resolved at run time to a subclass found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DortaRa.RxEx;
using DortaRa.StdEx;


namespace DortaRa.WGCore
{
    /**
     * Name;
     * Gestures:
     *     Mouse Gestures -> Trigger, if these gestures should work;
     *     Inherited Gestures/Intents -> From a Parent Group. Not writable.
     */
    public abstract class BaseTarget
    {
        public Guid Id { get; }

        public RxProp<string> Name { get; }

        public RxList<GestureIntent> Intents { get; }
        public RxList<TriggerDef> Triggers { get; }
        /// <summary>
        /// Fixed rank for each kind of target: 10 general, 100 group, 1000 app, 10000 special.
        /// </summary>
        public abstract int Level();

        public virtual bool IsBuiltInTarget() => false;

        /// <summary>
        /// The parameterless path gives a fresh Guid and an empty name, intent list and trigger
        /// list.
        /// </summary>
        protected BaseTarget(): this(Guid.NewGuid(), new RxProp<string>(""), new RxList<GestureIntent>(),
                                     new RxList<TriggerDef>())
        {
        }

        protected BaseTarget(Guid id, RxProp<string> name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers)
        {
            Id = id;
            Name = name;
            Intents = intents;
            Triggers = triggers;
        }

        public override string ToString() => GetType().GetFriendlyName() + "(" + Name + ")";
    }

    /*
     * the `General` Target that manages gestures that are active whenever there's no specific target that overrides it
     */
    public sealed class GeneralTarget: BaseTarget
    {
        public override int Level() => 10;

        public override bool IsBuiltInTarget() => true;

        private GeneralTarget() {}

        public GeneralTarget(Guid id, RxProp<string> name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers) : base(id,name,intents,triggers) {}
        
        /// <summary>
        /// The object initializer sets Value on the RxProp that the base constructor created, since
        /// Name has no setter.
        /// </summary>
        public static GeneralTarget Create() => new GeneralTarget{ Name = { Value = "General" } };
    }

    public sealed class TargetGroup: BaseTarget
    {
        /// <summary>
        /// Ids of member targets. The repository removes ids that no longer match any app or
        /// special target.
        /// </summary>
        public RxSet<Guid> Children { get; } = new RxSet<Guid>();

        public override int Level() => 100;

        private TargetGroup() {}

        public TargetGroup(Guid id, RxProp<string> name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers) : base(id,name,intents,triggers) {}

        public static TargetGroup Create() => new TargetGroup();
    }

    public abstract class AppTarget: BaseTarget
    {
        private static Func<string, string, AppTarget> impl;

        public abstract void CopyProps(AppTarget from);

        public override int Level() => 1000;
        
        public static AppTarget FromPath(string path, string? name = null)
        {
            // The implementation is found once and cached in a static field: the first exported
            // subclass in the calling assembly, bound through its public FromPath method. Later
            // calls reuse it whichever assembly calls. With no subclass, an exception is thrown.
            if (impl is null)
            {
                var type = Assembly.GetCallingAssembly().GetExportedTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(AppTarget)));
                if (type == null )
                    throw new Exception("No implementation of AppTarget found.");

                impl = type.GetMethod("FromPath")!.CreateDelegate<Func<string, string?, AppTarget>>();   
            }
            return impl(path, name);
        }

        protected AppTarget() {}

        protected AppTarget(Guid id, RxProp<string> name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers) : base(id,name,intents,triggers) {}
    }

    public abstract class SpecialTarget: BaseTarget
    {
        public override int Level() => 10000;

        protected SpecialTarget() {}

        protected SpecialTarget(Guid id, RxProp<string> name, RxList<GestureIntent> intents, RxList<TriggerDef> triggers) : base(id,name,intents,triggers) {}
    }

    public sealed class TargetRepository
    {
        public GeneralTarget General { get; }

        public RxList<TargetGroup> Groups { get; }

        public RxList<AppTarget> Apps { get; }

        public RxList<SpecialTarget> Specials { get; }

        private TargetRepository(): this(GeneralTarget.Create(), new RxList<TargetGroup>(), new RxList<AppTarget>(), new RxList<SpecialTarget>()) {}

        public TargetRepository(GeneralTarget general, RxList<TargetGroup> groups, RxList<AppTarget> apps, RxList<SpecialTarget> specials)
        {
            General = general;
            Groups = groups;
            Apps = apps;
            Specials = specials;

            // Only changes to Apps and Specials trigger pruning. Group children are matched only
            // against those two lists.
            Apps.Subscribe(_ => onTargetsChanged());
            Specials.Subscribe(_ => onTargetsChanged());
        }

        /// <summary>
        /// The order is General, groups, apps, specials.
        /// </summary>
        public IEnumerable<BaseTarget> AsBaseTargets() => new BaseTarget[] {General}.Concat(Groups).Concat(Apps).Concat(Specials);

        private void onTargetsChanged()
        {
            using var childMissing = ListPool<Guid>.Shared.Rent();
            foreach (var group in Groups)
            {
                childMissing.Clear();
                foreach (var child in group.Children)
                {
                    // A child survives only if its id belongs to an app or a special target.
                    // Groups and General don't count.
                    if ((Apps.FindBy<BaseTarget, Guid>(child, FIND_BY_ID) ?? Specials.FindBy<BaseTarget, Guid>(child, FIND_BY_ID)) is null)
                    {
                        childMissing.Add(child);
                    }
                }

                // Ids are collected first and removed after the loop, because removing from
                // Children while enumerating it would invalidate the enumeration.
                foreach (var m in childMissing)
                {
                    group.Children.Remove(m);
                }
            }
        }

        public static TargetRepository Create() => new TargetRepository();
        
        private static Func<Guid, BaseTarget, bool> FIND_BY_ID = (id, target) => target.Id == id;

        public BaseTarget? FindTarget(Guid id)
        {
            if (General.Id == id) return General;
            // The first match wins, in the order General, groups, apps, specials.
            return (Groups.FindBy<BaseTarget, Guid>(id, FIND_BY_ID) ?? Apps.FindBy<BaseTarget, Guid>(id, FIND_BY_ID)) ?? Specials.FindBy<BaseTarget, Guid>(id, FIND_BY_ID);
        }

        /**
         * Whether a trigger is disabled by all targets
         */
        public bool IsTriggerFullyDisabled(Gesture trigger)
        {
            // Returns false on the first enabled trigger in any target whose HitTest gives 0. A
            // repository with no enabled triggers reports true.
            foreach (var s in Specials)
            {
                foreach (var t in s.Triggers)
                {
                    if (t.Enabled.Value && t.Def.HitTest(trigger) == 0)
                        return false;
                }
            }
            foreach (var s in Apps)
            {
                foreach (var t in s.Triggers)
                {
                    if (t.Enabled.Value && t.Def.HitTest(trigger) == 0)
                        return false;
                }
            }
            foreach (var s in Groups)
            {
                foreach (var t in s.Triggers)
                {
                    if (t.Enabled.Value && t.Def.HitTest(trigger) == 0)
                        return false;
                }
            }
            foreach (var t in General.Triggers)
            {
                if (t.Enabled.Value && t.Def.HitTest(trigger) == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Scans every group that lists targetId. All their intents whose gesture starts with
        /// trigger are appended to output along with the group, while only the first matching
        /// trigger, in Groups order, is returned.
        /// </summary>
        public TriggerDef? GetInheritedGesturesFromGroups(Gesture trigger, Guid targetId, List<(GestureIntent, BaseTarget)> output)
        {
            TriggerDef? matchedTrigger = null;
            
            foreach (var g in Groups)
            {
                if (g.Children.Contains(targetId)) {
                    foreach (var intn in g.Intents)
                    {
                        // gesture == foo; intent == foo2bar
                        if (intn.Gesture.StartsWith(trigger)) 
                            output.Add((intn, g));
                    }
            
                    // ??= keeps an earlier group's trigger even when a later group also matches.
                    matchedTrigger ??= g.Triggers.FindBy(trigger, TriggerDef.HIT_TEST);
                }
            }

            return matchedTrigger;
        }

        /// <summary>
        /// Appends to outputIntents without clearing it, and with no hitter only General is
        /// consulted. Intents are appended in the order special, its groups, app, its groups,
        /// General. The matched trigger follows the same precedence, so the first non-null one
        /// wins.
        /// </summary>
        public bool GetPossibleIntents(ITargetHitter? hitter, Gesture trigger, in TargetQuery query, List<(GestureIntent Intent, BaseTarget Target)> outputIntents, out TriggerDef? matchedTrigger)
        {
            var app = hitter?.HitApp(query, Apps);
            var special = hitter?.HitSpecial(query, Specials);
            matchedTrigger = null;
            
            if (special != null)
            {
                foreach (var intn in special.Intents)
                {
                    // gesture == foo; intent == foo2bar
                    if (intn.Gesture.StartsWith(trigger))
                        outputIntents.Add((intn, special));
                }

                matchedTrigger ??= special.Triggers.FindBy(trigger, TriggerDef.HIT_TEST);
                // This is called even when a trigger is already matched, because it still appends
                // the inherited intents.
                var inheritedTrigger = GetInheritedGesturesFromGroups(trigger, special.Id, outputIntents);
                matchedTrigger ??= inheritedTrigger;
            }

            if (app != null)
            {
                foreach (var intn in app.Intents)
                {
                    // gesture == foo; intent == foo2bar
                    if (intn.Gesture.StartsWith(trigger))
                        outputIntents.Add((intn, app));
                }

                matchedTrigger ??= app.Triggers.FindBy(trigger, TriggerDef.HIT_TEST);
                var inheritedTrigger = GetInheritedGesturesFromGroups(trigger, app.Id, outputIntents);
                matchedTrigger ??= inheritedTrigger;
            }

            foreach (var intn in General.Intents)
            {
                // gesture == foo; intent == foo2bar
                if (intn.Gesture.StartsWith(trigger))
                    outputIntents.Add((intn, General));
            }

            // General is the fallback: its trigger is used only when no special, app or group
            // trigger matched.
            matchedTrigger ??= General.Triggers.FindBy(trigger, TriggerDef.HIT_TEST);

            // True only if some target supplied a matching trigger. Intents may be appended even
            // when this is false.
            return matchedTrigger != null;
        }
    }
}
