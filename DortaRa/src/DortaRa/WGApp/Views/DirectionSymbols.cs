using App;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// The symbols a gesture text uses for a scroll in either direction of one axis.
    /// </summary>
    static class DirectionSymbols
    {
        public const string Horizontal = NoModifiers.HSCROLL_CHAR;
        public const string Vertical = NoModifiers.VSCROLL_CHAR;
    }
}
