/*
 * Pairs an optional INPUT to post with a Delay value.
 */
using static PInvoke.User32;

namespace DortaRa.WGApp
{
	public struct PostInputArgs
	{
		public INPUT? Input;
		public int Delay;
		public PostInputArgs(INPUT? input, int delay)
		{
			Input = input;
			Delay = delay;
		}
	}
}
