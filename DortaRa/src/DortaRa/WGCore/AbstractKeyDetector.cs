using DortaRa.CGMath;

namespace DortaRa.WGCore;

/// <summary>
/// As with any multicast Func, KeyDown returns only the last handler's result.
/// </summary>
public abstract class AbstractKeyDetector {
	//消耗掉就返回true
	public Func<Key/*pressed key*/, Vec2/*mouseDownPos*/, bool> KeyDown;
	public Action<Key/*released key*/> KeyUp;
	public Action<Vec2/*current mouse pos*/> Move;
}
