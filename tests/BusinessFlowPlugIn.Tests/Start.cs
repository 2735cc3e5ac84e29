using System.Collections.Generic;
using System.IO;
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

        /// <summary>Registers business forms as the start's --forms does: form files in a folder of their own.</summary>
        public static void AddForms(string folder, params string[] forms)
        {
            string dir = Path.Combine(Path.GetTempPath(), folder + "-" + System.Environment.ProcessId);
            Directory.CreateDirectory(dir);
            for (int i = 0; i < forms.Length; i++) File.WriteAllText(Path.Combine(dir, "f" + i + ".json"), forms[i]);
            FormRegistry.AddFolder(dir);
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
