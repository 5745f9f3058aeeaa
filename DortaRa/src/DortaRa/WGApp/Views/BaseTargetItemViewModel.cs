/*
 * Tree-node view models for gesture targets. Each node wraps a GestureGroup, picks the title it
 * shows, and sets rename, remove and drag permissions from the kind of target. The group node
 * turns its group's list of child ids into child nodes by looking each id up in a GestureSet.
 * Renaming trims the text and does not accept an empty name.
 */
using System;
using System.Reactive.Linq;
using App;
using Recognition;
using DortaRa.I18N;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    abstract class BaseTargetItemViewModel : TreeNodeViewModel
    {
        public Guid Id { get; }
        public IObservable<string> Title { get; set; }
        public bool IsLink { get; set; } = false;
        public bool CanRemove { get; set; }
        public bool CanRename { get; set; }
        public bool CanDrag { get; set; }
        public GestureGroup Target { get; }
        public override object GetVm(string col) => this;

        /// <summary>
        /// The base receives whether the target is a TargetGroup.
        /// </summary>
        protected BaseTargetItemViewModel(GestureGroup target): base(target is TargetGroup)
        {
            (Target, Id) = (target, target.Id);
            // General config, and any type whose name ends in DesktopTarget, get a fixed
            // translated title. Every other target shows its own Name stream, so a rename reaches
            // the title.
            if(Target is GeneralConfig)
                Title = Observable.Return(LangDict.Shared.Get(nameof(TranslationKey.GeneralTarget)));
            else if(Target.GetType().Name.EndsWith("DesktopTarget"))
                Title = Observable.Return(LangDict.Shared.Get(nameof(TranslationKey.Desktop)));
            else
                Title = target.Name;

            // Built-in targets can be neither renamed nor removed. Only the general config cannot
            // be dragged.
            CanRename = CanRemove = !target.IsBuiltInTarget();
            CanDrag = !(target is GeneralConfig);

        }

        [LangDict.Keys] enum TranslationKey {GeneralTarget, Desktop}
        public override string ToString()
        {
            return $"{GetType()}[{Target}]";
        }

        public void UserRename(string value)
        {
            value = value.Trim();
            // Swap writes the trimmed text and returns the previous name. For an input of only
            // spaces, the empty text is written first and the old name is then put back.
            var old = Target?.Name.Swap(value);
            if(String.IsNullOrEmpty(value))
            {
                Target?.Name.Swap(old);
            }
        }


    }

    class TargetItemGroupViewModel : BaseTargetItemViewModel<TargetGroup>
    {
        public TargetItemGroupViewModel(TargetGroup group, GestureSet repo): base(group)
        {
            // Each change to the child id list is applied to Children. An id that resolves to
            // neither an app target nor a special target throws. Children are link nodes: they can
            // be removed but not renamed or dragged.
            group.Children.TakeUntil(Rc).Subscribe(change=> Children.Perform(change, id=> repo.Find(id) is AppTarget app ? new AppTargetItemViewModel(app){CanRemove=true, CanRename=false, CanDrag=false, IsLink=true} :
                    repo.Find(id) is SpecialTarget special ? new SpecialTargetItemViewModel(special){CanRemove=true, CanRename=false, CanDrag=false, IsLink=true} :
                    throw new ArgumentOutOfRangeException()));
        }
    }

    class GeneralTargetItemViewModel : BaseTargetItemViewModel<GeneralConfig>
    {
        public GeneralTargetItemViewModel(GeneralConfig target) : base(target)
        {
        }
    }

    class AppTargetItemViewModel : BaseTargetItemViewModel<AppTarget>
    {
        public AppTargetItemViewModel(AppTarget target) : base(target)
        {
        }

    }

    class SpecialTargetItemViewModel : BaseTargetItemViewModel<SpecialTarget>
    {
        public SpecialTargetItemViewModel(SpecialTarget target) : base(target)
        {
        }
    }
}
