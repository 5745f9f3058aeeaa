/*
 * Minimal engine collaborators: Locator answers every position with a fixed query and never
 * reports full screen, and HitTester returns whatever its public fields hold, null unless a test
 * sets them. CountingCommand counts Execute and OnEnd calls, while NoWheel and NoEdges add nothing
 * to their base types.
 */
using App;
using DortaRa.CGMath;
using DortaRa.WGCore;
using Recognition;

namespace DortaRa.Tests;

// Stand-ins for the Windows lookups and for a command, shared by the tests that run the engine.

sealed class Locator : TargetLocator
{
    public override TargetQuery Locate(Vec2 pos, TargetMode mode) => new TargetQuery(pos, 1, 1);
    public override bool IsFullScreen(Vec2 pos) => false;
}

sealed class HitTester : IHitTester
{
    public AppTarget? App;
    public SpecialTarget? Special;
    public SpecialTarget? HitSpecial(in TargetQuery query, IReadOnlyList<SpecialTarget> targets) => Special;
    public AppTarget? HitApp(in TargetQuery query, IReadOnlyList<AppTarget> targets) => App;
}

sealed class CountingCommand : ICommand
{
    public int Runs, Ends;
    public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode)
    {
        Runs++;
        return default;
    }
    public ValueTask OnEnd()
    {
        Ends++;
        return default;
    }
    /// <summary>
    /// Clone returns the same instance, so runs through any clone add to the one counter that the
    /// test reads.
    /// </summary>
    public ICommand Clone() => this;
}

sealed class NoWheel : StrokeCallbacks { }

sealed class NoEdges : EdgeSettings { }
