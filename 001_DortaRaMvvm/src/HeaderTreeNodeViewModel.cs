namespace DortaRa.Mvvm
{
    public class HeaderTreeNodeViewModel : TreeNodeViewModel
    {
        /// <summary>
        /// A header row supplies itself as the view model for every column.
        /// </summary>
        public override object GetVm(string col) => this;
    }
}
