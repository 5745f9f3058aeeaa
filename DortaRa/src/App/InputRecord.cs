using PInvoke;
using static PInvoke.User32;

namespace App;

/// <summary>
/// Pairs an optional input with a sequence number.
/// </summary>
internal struct InputRecord
{
    public INPUT? Input;
    public int Sequence;
    public InputRecord(INPUT? i, int tms)
    {
        Input = i;
        Sequence = tms;
    }
}
