using System;
using System.Reactive.Linq;
using App;
using Recognition;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// Licence and version data for the about page; licence values come from SelectionTracker.Instance().
    /// </summary>
    class AboutPageViewModel
    {
        /// <summary>
        /// Each getter calls Instance() again on every access, so nothing is cached here.
        /// </summary>
        public RxProp<string> User => SelectionTracker.Instance().User;
        public RxProp<string> Serial => SelectionTracker.Instance().Serial;
        public RxProp<object> Data => SelectionTracker.Instance().Data;
        public IObservable<bool> IsValid => SelectionTracker.Instance().IsValid;

        /// <summary>
        /// Each emitted validity value picks one key, so true yields the "VALID_LICENSE"
        /// translation.
        /// </summary>
        public IObservable<string> ResultMsg => IsValid.Select(v=>LangDict.Shared.Get(v ? "VALID_LICENSE" : "INVALID_LICENSE"));
        public string Version => AppEnvironment.GetVersionString();
        /// <summary>
        /// The current year is read at every access, not once.
        /// </summary>
        public string Copyright => LangDict.Shared.Get("COPYRIGHT{0}{1}",2014, DateTime.Now.Year);
        public override string ToString()
        {
            return LangDict.Shared.Get("About");
        }
    }
}
