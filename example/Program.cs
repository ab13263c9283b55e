// The host's part, what BepInEx and the game do around the mod: loads the plug-ins, builds a world (single
// player, a dedicated server or a client), runs the engine's frames and reads one command a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            // An unknown or missing mode prints the usage and exits with code 2.
            if (mode != "single" && mode != "server" && mode != "client")
            {
                Console.WriteLine("usage: single [--language L] | server --port P [--vanilla] | client --port P --id ID --name NAME [--vanilla] [--language L]");
                return 2;
            }
            // --vanilla leaves BossGate out, as for a player without the mod.
            Host.LoadPlugins(Array.IndexOf(args, "--vanilla") < 0);
            var host = new Host(mode, int.Parse(Option(args, "--port", "0")), Option(args, "--id", ""),
                                Option(args, "--name", "Viking"), Option(args, "--language", "English"));

            // Input is read on its own thread, so frames keep running while no line has arrived.
            // The end of input completes the collection and ends the loop.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!lines.IsCompleted)
            {
                // Waits at most 20 ms for a line, so idle frames come about 50 times a second.
                if (lines.TryTake(out string command, 20))
                {
                    if (command.Trim() == "quit") break;
                    host.Command(command);
                }
                double now = clock.Elapsed.TotalSeconds;
                host.Frame((float)(now - last));
                last = now;
            }
            return 0;
        }

        private static string Option(string[] args, string name, string fallback)
        {
            int i = Array.IndexOf(args, name);
            // A flag with no value after it falls back, the same as a missing flag.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
    }
}
