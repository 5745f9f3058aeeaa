/*
 * Bundles a 2-D position with a process id and a window id. ToString prints each id twice, plainly
 * and with a table-supplied format, then the position.
 */
using DortaRa.CGMath;
using Resources;

namespace DortaRa.WGCore;

public struct TargetQuery
{
    public Vec2 Pos { get; set; }
    public long Pid { get; set; }
    public long WinId { get; set; }

    public override string ToString()
    {
        return $"{StringTable.Text177()}{Pid}{StringTable.Text178()}{Pid.ToString(StringTable.Text131())}{StringTable.Text179()}{WinId}{StringTable.Text178()}{WinId.ToString(StringTable.Text131())}{StringTable.Text180()}{Pos}";
    }

    public TargetQuery(Vec2 pos, long pid, long winId)
    {
        Pos = pos;
        Pid = pid;
        WinId = winId;
    }
}
