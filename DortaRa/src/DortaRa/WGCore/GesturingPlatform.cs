/*
 * Holds the repository, driver, locator and hitter that GestureSystem reads.
 */
using DortaRa.RxEx;

namespace DortaRa.WGCore {
	public class GesturingPlatform {
		public RxProp<TargetRepository> repo = null!;
		public GestureDriver driver = null!;
		public ITargetLocator locator = null!;
		public ITargetHitter hitter = null!;
	}
}
