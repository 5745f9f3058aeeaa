namespace DortaRa.WGApp.ViewModels.EditDialog
{
}
