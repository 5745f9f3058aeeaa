namespace DortaRa.WGApp
{
	/// <summary>
	/// The program's one input hook, made on first use. Its InputTag marks the input the program
	/// sends itself.
	/// </summary>
	public static class HostContext
	{
		static InputHook s_current;

		public static InputHook GetCurrent() => s_current ??= new InputHook();
	}
}
