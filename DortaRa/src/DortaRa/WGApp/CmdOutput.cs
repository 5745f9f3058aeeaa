using System.Diagnostics;

namespace DortaRa.WGApp
{
	/// <summary>
	/// A started command's process and, when it was read, its output.
	/// </summary>
	public class CmdOutput
	{
		public Process Proc { get; set; }
		public string StdOut { get; set; }
		public string StdError { get; set; }
	}
}
