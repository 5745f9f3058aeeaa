/*
 * Holds every gesture target: one General config plus lists of groups, app targets and special
 * targets. Resolve visits the special target and the app target chosen by the hit tester, each
 * followed by the groups that list its id, and then General. Along the way it collects intents
 * whose gesture starts with the input and keeps the first exact trigger hit. Whenever the app or
 * special list changes, groups drop child ids that no longer match any app or special target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace Recognition
{
    internal sealed class GestureSet
    {
        public GeneralConfig General { get; }
        public RxList<TargetGroup> Groups { get; }
        public RxList<AppTarget> Apps { get; }
        public RxList<SpecialTarget> Specials { get; }

        private GestureSet() : this(GeneralConfig.Create(), new(), new(), new()) { }
        public GestureSet([System.Reflection.Obfuscation(Exclude = true)] GeneralConfig general, [System.Reflection.Obfuscation(Exclude = true)] RxList<TargetGroup> groups, [System.Reflection.Obfuscation(Exclude = true)] RxList<AppTarget> apps, [System.Reflection.Obfuscation(Exclude = true)] RxList<SpecialTarget> specials)
        {
            (General, Groups, Apps, Specials) = (general, groups, apps, specials);

            // Both handlers ignore the change details and rescan every group.
            Apps.Subscribe(OnAppsChanged);
            Specials.Subscribe(OnSpecialsChanged);
        }

        /// <summary>
        /// The order is General, groups, apps, specials, which is not the priority order Resolve
        /// uses.
        /// </summary>
        public IEnumerable<GestureGroup> AllTargets() => new GestureGroup[]{General}.Concat<GestureGroup>(Groups).Concat(Apps).Concat(Specials);

        void CleanGroupChildren()
        {
            // One rented buffer is reused for each group. Ids are collected first and removed
            // afterwards, so Children is not changed while it is being enumerated.
            using var buf = ListPool<Guid>.Shared.Rent();
            foreach (var group in Groups)
            {
                buf.Clear();
                foreach (var g in group.Children)
                {
                    // A child id survives only if an app or special target has it. Group and
                    // General ids are not checked, so a group listed as a child is removed.
                    if ((Apps.FindBy(g, FindTargetById) ?? (GestureGroup?)Specials.FindBy(g, FindTargetById)) == null)
                        buf.Add(g);
                }

                foreach (var removing in buf)
                    group.Children.Remove(removing);
            }
        }

        static readonly Func<Guid, GestureGroup, bool> FindTargetById = (id, m) => m.Id == id;

        void OnAppsChanged(ListChange<AppTarget> c) => CleanGroupChildren();
        void OnSpecialsChanged(ListChange<SpecialTarget> c) => CleanGroupChildren();

        public static GestureSet Create() => new();

        /// <summary>
        /// General is checked first, then groups, apps and specials. The first match is returned,
        /// or null if none matches.
        /// </summary>
        public GestureGroup? Find(Guid id)
        {
            if (General.Id == id)
                return General;
            return Groups.FindBy(id, FindTargetById) ?? (GestureGroup?)Apps.FindBy(id, FindTargetById) ?? Specials.FindBy(id, FindTargetById);
        }

        /// <summary>
        /// Returns false as soon as any enabled trigger in any target has distance zero to the
        /// input. For example, an input equal only to a disabled trigger's path yields true.
        /// </summary>
        public bool MatchesNoTrigger(GesturePath input)
        {
            //Each SpecialTargets
            foreach (var special in Specials)
            foreach (var t in special.Triggers)
                if (t.Enabled.Value && t.Def.DistanceTo(input) == 0)
                    return false;

            //Apps
            foreach (var app in Apps)
            foreach (var t in app.Triggers)
                if (t.Enabled.Value && t.Def.DistanceTo(input) == 0)
                    return false;

            //Groups
            foreach (var group in Groups)
            foreach (var t in group.Triggers)
                if (t.Enabled.Value && t.Def.DistanceTo(input) == 0)
                    return false;

            //GeneralTarget
            foreach (var t in General.Triggers)
                if (t.Enabled.Value && t.Def.DistanceTo(input) == 0)
                    return false;

            return true;
        }

        /// <summary>
        /// Every group that lists childId as a child adds its intents whose gesture starts
        /// with the input. The first exact trigger hit, in group order, is returned. Later groups
        /// still add intents but cannot replace that hit.
        /// </summary>
        public TriggerDef? ResolveGroup(GesturePath input, Guid childId,
                                       List<(GestureIntent intent, GestureGroup target)> output)
        {
            // Groups are visited in list order, and output is appended to, never cleared.
            TriggerDef? hit = null;
            foreach (var group in Groups)
            {
                if (group.Children.Contains(childId))
                {
                    foreach (var intent in group.Intents)
                        if (intent.Gesture.StartsWith(input))
                            output.Add((intent, group));

                    if (hit is null)
                        hit = group.Triggers.FindBy(input, TriggerDef.HIT_TEST);
                }
            }

            return hit;
        }

        /// <summary>
        /// Intents are collected from the special target, its groups, the app target, its groups
        /// and General, in that order. The first exact trigger hit wins. With a null hit tester only
        /// General is consulted. Returns true when any trigger matched.
        /// </summary>
        public bool Resolve(IHitTester? hitTester, GesturePath input, in TargetQuery query,
                                   List<(GestureIntent intent, GestureGroup target)> outputIntents,
                                   out TriggerDef? hitted)
        {
            // Both lookups run before any matching, so the choice of app does not depend on
            // whether a special target was found.
            var app     = hitTester?.HitApp(query,     Apps);
            var special = hitTester?.HitSpecial(query, Specials);

            hitted = null;
            // Example: if the special target has no exact trigger but one of its groups does, that
            // group's trigger is the hit, and an exact app trigger is not used, although the app's
            // intents are still added.
            if (special != null)
            {
                foreach (var intent in special.Intents)
                    if (intent.Gesture.StartsWith(input))
                        outputIntents.Add((intent, special));
                if (hitted is null)
                    hitted = special.Triggers.FindBy(input, TriggerDef.HIT_TEST);
                // The special target's groups always run, as the app's do, so their intents are
                // added even after a hit. Any earlier hit is kept.
                var groupHit = ResolveGroup(input, special.Id, outputIntents);
                hitted ??= groupHit;
            }

            // A group that lists both the special and the app id is resolved in both passes, so
            // its matching intents are added twice.
            if (app != null)
            {
                foreach (var intent in app.Intents)
                    if (intent.Gesture.StartsWith(input))
                        outputIntents.Add((intent, app));
                if (hitted is null)
                    hitted = app.Triggers.FindBy(input, TriggerDef.HIT_TEST);

                {
                    var groupHit = ResolveGroup(input, app.Id, outputIntents);
                    hitted ??= groupHit;
                }
            }

            // General's intents are always added, whatever was hit before.
            foreach (var intent in General.Intents)
                if (intent.Gesture.StartsWith(input))
                    outputIntents.Add((intent, General));

            if (hitted is null)
                hitted = General.Triggers.FindBy(input, TriggerDef.HIT_TEST);

            // outputIntents keeps everything added, even when this returns false.
            return hitted != null;

        }
    }
}
