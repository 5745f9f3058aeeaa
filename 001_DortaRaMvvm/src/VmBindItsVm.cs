using System;

namespace DortaRa.Mvvm
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
	public class VmBindItsVm : VmBindIts
	{
        public VmBindItsVm(string get = null, string id = null) : base("Vm", get, id) { }

        /// <summary>
        /// Same as VmBindIt but the target is the member's own Vm property.
        /// </summary>
        protected override (string, string) OnGetProps(string it) => ($"{it}.Vm", $"Vm.{Get ?? it}");
    }
}
