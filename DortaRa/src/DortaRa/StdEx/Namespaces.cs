namespace DortaRa.StdEx.JObjects
{
}

namespace DortaRa.StdEx.Disposables
{
}
