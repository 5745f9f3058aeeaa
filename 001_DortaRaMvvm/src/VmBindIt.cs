using System;

namespace DortaRa.Mvvm
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
	public class VmBindIt : VmBindIts
	{
        public VmBindIt(string get = null, string id = null) : base(null, get, id) { }

        /// <summary>
        /// Maps member name to itself and the source to Vm.Get, or to Vm.name when Get is null.
        /// </summary>
        protected override (string, string) OnGetProps(string it) => (it, $"Vm.{Get ?? it}");
    }
}
