/*
 * Lists the general config's triggers as rows for one gesture target and lets each row be
 * inherited (Auto), forced On or forced Off. When the general trigger list changes, the rows are
 * rebuilt and the target's own trigger entries are matched to rows by Def to set their state. A
 * row's state change goes through its OnStateChanged callback to the list, which adds or removes
 * the row's override in the target's trigger list. Each row also builds a readable description
 * from the gesture symbols, using localized labels and a static cache.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Text;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.WGCore;
using NLog;
using Recognition;
using App;

namespace DortaRa.WGApp.Views
{
    using RxEx.JsonNet;
    using StdEx;
    using System.Linq;
    using System.Reactive.Disposables;


    internal class TriggerDefListViewModel : TreeViewModel
    {
        static Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True when this list edits the general config itself; rows then act on the general
        /// triggers directly and cannot be Auto.
        /// </summary>
        public bool IsGeneralTarget { get => Target is GeneralConfig; }
        public bool IsNotGeneralTarget { get => !IsGeneralTarget; }
        public IObservable<TriggerDefViewModel> SelectedItem { get; }
        public IObservable<string> Title { get ; }
        public GestureGroup Target { get; }

        public TriggerDefListViewModel(BaseTargetItemViewModel target, GeneralConfig general)
        {
            this.Target = target.Target;
            this.Title = target.Title;

            var baseTriggers = general.Triggers;
            // Skip(1) drops the current value so that the per-target subscription below ends only
            // when the general trigger list changes again, or when this list is released. A
            // rebuild then drops subscriptions bound to rows that no longer exist.
            var baseChanged = baseTriggers.O.Skip(1);
            baseTriggers.TakeUntil(Rc).Subscribe((change) =>
            {
                Selections.Clear();
                Children.Clear();
                // Rows get isGeneral only when the target is the general config, so those rows
                // start with Override equal to their base trigger.
                Children.AddRange(baseTriggers.E.Select((def) => new TriggerDefViewModel(def, target.Target == general)));

                // Each target trigger goes to the first row whose base Def equals its Def; target
                // entries with no matching row are ignored.
                target.Target.Triggers.TakeUntil(baseChanged).TakeUntil(Rc).Subscribe((change) =>
                {
                    foreach (var item in change.List)
                        foreach (TriggerDefViewModel row in Children)
                            if ( row.Base.Def.Equals(item.Def) )
                            {
                                // Override is assigned before SetState so that the state handler
                                // updates this existing entry instead of cloning Base.
                                row.Override = item;
                                row.SetState(item.Enabled.Value ? TriggerDefState.On : TriggerDefState.Off);
                                break;
                            }
                });

                // Attached to each new set of rows, after the target's own states are applied.
                foreach (TriggerDefViewModel row in Children) row.OnStateChanged += OnRowStateChanged;
            });


            // Emits the row only when exactly one item is selected; zero or two selections emit
            // null.
            SelectedItem = Selections.O.Select((change) => change.List.Count == 1 ? LocateSelection<TriggerDefViewModel>(0) : null);
        }

        /// <summary>
        /// Keeps the target's trigger list in step with a row. Auto removes the row's override if
        /// it is listed, and On or Off adds it if it is absent. Rows of the general target return
        /// early because their Override is the general trigger itself, already changed by the row.
        /// </summary>
        private void OnRowStateChanged(TriggerDefViewModel row)
        {
            log.Info("row={},state={}", row.Base, row.State.Value);
            if (row.IsGeneral) return;
            
            var overrideDef = row.Override;
            // A null Override means the row has never left Auto and has no entry to add or remove.
            if (overrideDef != null)
            {
                int index = Target.Triggers.FindIndexBy(overrideDef, TriggerDef.FIND);


                if (row.GetState() == TriggerDefState.Auto)
                {
                    if (index >= 0) Target.Triggers.RemoveAt(index);
                }
                else
                {
                    if (index < 0) Target.Triggers.Add(overrideDef);
                }
                
            }

        }

        /// <summary>
        /// Each SetState fires the row's state handler, so the target's list is updated once per
        /// row.
        /// </summary>
        public void UserDisableAll()
        {
            log.Info("");
            foreach (TriggerDefViewModel row in Children) row.SetState(TriggerDefState.Off);
        }

        public void UserEnableAll()
        {
            log.Info("");
            foreach (TriggerDefViewModel row in Children) row.SetState(TriggerDefState.On);
        }

        /// <summary>
        /// On the general target this changes nothing, because SetState ignores Auto for general
        /// rows.
        /// </summary>
        public void UserInheritAll()
        {
            log.Info("");
            foreach (TriggerDefViewModel row in Children) row.SetState(TriggerDefState.Auto);
        }
    }


    internal class TriggerDefViewModel
    {
        /// <summary>
        /// The member names serve as localization keys through ToString and nameof.
        /// </summary>
        [I18N.LangDict.Keys]
        private enum GestureLabelKey{ LeftMouse,RightMouse,MiddleMouse, Scroll, HorizontalScroll, BottomEdge,TopEdge,RightEdge, LeftEdge, ScreenLeftBottom, ScreenLeftTop, ScreenRightTop,ScreenRightBottom, X1Mouse,X2Mouse
                , MoveOnEdge, HitCorner}

        /// <summary>
        /// Shared by every row and keyed by gesture name, so each distinct name is described only
        /// once.
        /// </summary>
        static Dictionary<string, string> descCache = new Dictionary<string, string>();
        static StringBuilder sb = new StringBuilder();

        public IObservable<string> GestureName { get; }
        public IObservable<string> Desc { get; }

        public RxProp<TriggerDefState> State { get; } = new RxProp<TriggerDefState>(TriggerDefState.Auto);
        public Action<TriggerDefViewModel> OnStateChanged;

        public TriggerDef Base { get; }
        public TriggerDef Override { get; set; }

        public IObservable<bool> IsInherited { get; }

        public bool IsGeneral { get; }
        public bool IsNotGeneral { get => !IsGeneral; }

        public TriggerDefViewModel(TriggerDef @base, bool isGeneral)
        {
            IsGeneral = isGeneral;

            // Non-general rows have no override until their state leaves Auto or the list assigns
            // a matching target trigger.
            Override = isGeneral? @base : null;
            Base = @base;

            

            GestureName = @base.Def.Select(c => ((GesturePath) c.List).ToString() );

            // Set only when the Def has exactly one element and that element is an
            // EdgeCornerTarget; this adds an edge or corner suffix to the description.
            var singleEc= Base.Def.Count == 1 ? Base.Def.First() as EdgeCornerTarget : null;

            Desc = GestureName.Select((name)=>
            {
                if (descCache.TryGetValue(name, out var cached)) return cached;
                sb.Clear();
                // Example: "◐⬍" appends the LeftMouse label, " + ", the Scroll label and " + ";
                // characters outside the switch add nothing.
                foreach( var c in name)
                {
                    var trKey = c switch
                    {
                        '◐'=>GestureLabelKey.LeftMouse,
                        '◑' => GestureLabelKey.RightMouse,
                        '◉' => GestureLabelKey.MiddleMouse,
                        '⬍' => GestureLabelKey.Scroll,
                        '⬌' => GestureLabelKey.HorizontalScroll,
                        '⬓' => GestureLabelKey.BottomEdge,
                        '⬒' => GestureLabelKey.TopEdge,
                        '◨' => GestureLabelKey.RightEdge,
                        '◧' => GestureLabelKey.LeftEdge,
                        '⬋' => GestureLabelKey.ScreenLeftBottom,
                        '⬉' => GestureLabelKey.ScreenLeftTop,
                        '⬈' => GestureLabelKey.ScreenRightTop,
                        '⬊' => GestureLabelKey.ScreenRightBottom,

                        'Ⅺ' => GestureLabelKey.X1Mouse,
                        'Ⅻ' => GestureLabelKey.X2Mouse,

                        _=>(GestureLabelKey?)null
                    };
                    if (trKey != null) {
                        sb.Append(I18N.LangDict.Shared.Get(trKey.ToString()));
                        sb.Append(" + ");
                    }
                    
                    
                }
                // Strips the trailing " + " left by the last label.
                if ( sb.Length > " + ".Length) sb.Remove(sb.Length - " + ".Length, " + ".Length);
                if (singleEc != null) {

                    
                    sb.Append(" + ");
                    sb.Append(I18N.LangDict.Shared.Get(singleEc.EdgeCorner.IsEdge() ? nameof(GestureLabelKey.MoveOnEdge):nameof(GestureLabelKey.HitCorner) ));
                }
                
                
                // Stores the result under the incoming gesture name, then reuses the variable to
                // return it.
                descCache[name] = name = sb.ToString();
                return name;
            });

            State.Subscribe((o) =>
            {
                // Non-Auto states clone Base into Override on first use and set its Enabled flag.
                // Auto leaves Override in place so the list can still find and remove it.
                if (o != TriggerDefState.Auto)
                    (Override ?? (Override = Base.Clone()))
                        .Enabled.Value = o == TriggerDefState.On;

                OnStateChanged?.Invoke(this);
            });


            IsInherited = State.Select((s) => s == TriggerDefState.Auto);

        }

        public TriggerDefState GetState() => State.Value;

        public void SetState(TriggerDefState state)
        {
            
            // A general row has nothing to inherit from, so Auto is refused.
            if (IsGeneral && state == TriggerDefState.Auto) return;
            State.Value = state;
        }

        /// <summary>
        /// General rows switch between On and Off. Other rows step to the next enum value by number
        /// and wrap to the first after the last.
        /// </summary>
        public void OnUserToggleState()
        {
            var state = State;
            if (IsGeneral)
                state.Value = state.Value == TriggerDefState.On ? TriggerDefState.Off : TriggerDefState.On;
            else
                state.Value = (TriggerDefState)(((int)state.Value + 1) % EnumInfo<TriggerDefState>.Count);
        }
    }
}
