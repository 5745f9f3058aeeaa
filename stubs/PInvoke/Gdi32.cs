// Replacement for the PInvoke package's declarations used by this program: Gdi32 is only imported (`using static`), no member is called.
namespace PInvoke
{
    public static partial class Gdi32
    {
    }
}
