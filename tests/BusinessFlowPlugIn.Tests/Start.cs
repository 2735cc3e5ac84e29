using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Host;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
	/// <summary>The start's own path for tests: a fresh host, then script lines played as a user would.</summary>
	public static class Start
	{
		public static void Reset()
		{
			HostDatabase.Reset();
			FormRuntime.Reset();
			HostOutput.Clear();
		}

		/// <summary>Plays the lines (each must succeed) and returns what the host printed for them.</summary>
		public static List<string> Play(params string[] lines)
		{
			int from = HostOutput.Lines.Count;
			ScriptPlayer player = new ScriptPlayer();
			foreach (string line in lines)
			{
				Assert.True(player.Play(line), line + " -> " + HostOutput.Lines.LastOrDefault());
			}
			return HostOutput.Lines.Skip(from).ToList();
		}
	}
}
