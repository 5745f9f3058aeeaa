using DortaRa.CGMath;
using DortaRa.WGCore;

namespace Recognition
{
    /// <summary>
    /// Finds the window a gesture acts on.
    /// </summary>
    abstract class TargetLocator
    {
        /// <summary>
        /// The window under pos, or the focused one, as mode says.
        /// </summary>
        public abstract TargetQuery Locate(Vec2 pos, TargetMode mode);

        /// <summary>
        /// True when the window at pos fills its screen.
        /// </summary>
        public abstract bool IsFullScreen(Vec2 pos);
    }
}
