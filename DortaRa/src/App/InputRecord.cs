using PInvoke;
using static PInvoke.User32;

namespace App;

/// <summary>
/// Pairs an optional input with the delay, in milliseconds, to wait before it is sent.
/// </summary>
internal struct InputRecord
{
    public INPUT? Input;
    public int Delay;
    public InputRecord(INPUT? input, int delay)
    {
        Input = input;
        Delay = delay;
    }
}
