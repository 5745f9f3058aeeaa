namespace DortaRa.WGApp;

public unsafe partial class NativeWindow
{
    /// <summary>
    /// Zero once the window is disposed.
    /// </summary>
    public nint Handle => _handle;
}
