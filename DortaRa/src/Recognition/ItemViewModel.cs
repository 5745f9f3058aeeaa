/*
 * Holds a wrapped GestureSet alongside recognizer, locator and hit-tester references, with no
 * behavior.
 */
namespace Recognition
{
	class ItemViewModel
	{
		public DortaRa.RxEx.RxProp<GestureSet> CurrentItem;
		public GestureRecognizer Recognizer;
		public TargetLocator Locator;
		public IHitTester HitTester;
	}
}
