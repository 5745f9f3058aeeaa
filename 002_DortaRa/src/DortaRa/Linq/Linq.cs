namespace DortaRa.Linq
{
}
