using App;
using DortaRa.WGCore;

namespace Recognition
{
    /// <summary>
    /// Finds which of the given targets the window of a query belongs to; null when none does.
    /// </summary>
    interface IHitTester
    {
        SpecialTarget? HitSpecial(in TargetQuery query, IReadOnlyList<SpecialTarget> targets);
        AppTarget? HitApp(in TargetQuery query, IReadOnlyList<AppTarget> targets);
    }
}
