using System;

namespace DortaRa.Mvvm
{
    /// <summary>
    /// Base of the binding attributes: Set names the element property, Get the view model property.
    /// </summary>
    public abstract class BindIts : Attribute
    {
        public string Set { get; }
        public string Get { get; }

        protected BindIts(string set, string get = null, string id = null)
        {
            (Set, Get) = (set, get);
        }

        /// <summary>
        /// The element and view model property paths bound for the member named it.
        /// </summary>
        protected abstract (string elProp, string vmProp) OnGetProps(string it);
    }
}
