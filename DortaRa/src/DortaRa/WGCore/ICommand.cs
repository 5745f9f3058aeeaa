using System;
using System.Threading.Tasks;
using Recognition;
using DortaRa.CGMath;

namespace DortaRa.WGCore
{
    interface ICommand
    {
        ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode);
        ICommand Clone();

        //
        // Summary:
        //     Generates a System.String representation that is suitable for displaying to a user.
        //
        // Parameters:
        //   tr:
        //     The localization function.
        //
        // Returns:
        //     A non-null System.String that provides human-readable information in the local language.
        public IObservable<string> Description(Func<string, string> tr)
        {
            // Ignores tr and emits only the type name, as a single value.
            return System.Reactive.Linq.Observable.Return(GetType().Name);
        }
        
        public ShellRegion OnKeyDown(TypedId key)
        {
            // Primary makes AppHost treat the key as not consumed.
            return ShellRegion.Primary;
        }

        /// <summary>
        /// AppHost calls this without awaiting the returned task.
        /// </summary>
        public virtual ValueTask OnEnd() => new();
    }
}
