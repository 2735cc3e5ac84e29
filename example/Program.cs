// The start: plays a script of user actions against the project's forms and prints what the host shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Host;

namespace BusinessFlowExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            List<string> rest = new List<string>();
            List<string> folders = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // Each "--db" or "--forms" flag takes the next argument as its path. A flag given
                // last has no value, so it lands in rest and counts as an extra script path.
                if (args[i] == "--db" && i + 1 < args.Length) Environment.SetEnvironmentVariable(HostDatabase.EnvironmentVariable, Path.GetFullPath(args[++i]));
                else if (args[i] == "--forms" && i + 1 < args.Length) folders.Add(Path.GetFullPath(args[++i]));
                else rest.Add(args[i]);
            }
            folders.ForEach(FormRegistry.AddFolder);
            // Exactly one script path must remain; otherwise usage is printed and 2 is returned.
            if (rest.Count != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- [--db FILE] [--forms DIR] SCRIPT");
                return 2;
            }
            // Subscribed before the player is built, so everything the host writes while the
            // script plays reaches the console.
            HostOutput.Written += Console.WriteLine;
            ScriptPlayer player = new ScriptPlayer();
            int failures = 0;
            // Every line is played, even after a failure; the exit code is 1 if any line failed.
            foreach (string line in File.ReadAllLines(rest[0]))
            {
                if (!player.Play(line)) failures++;
            }
            return failures == 0 ? 0 : 1;
        }
    }
}
