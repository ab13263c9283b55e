using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The example run as its own process in a fresh game folder, driven a command a line.</summary>
    internal sealed class GameProcess : IDisposable
    {
        private static readonly string Root = FindRoot();
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private int _cursor;

        public readonly string Folder;

        public GameProcess(string folder, params string[] args) : this(folder, (IEnumerable<string>)args) { }

        public GameProcess(string folder, IEnumerable<string> args)
        {
            Folder = folder;
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // The example built beside these tests, in the same configuration.
            string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            // BaseDirectory ends in bin/<config>/<framework>/, so the name of the trimmed folder's
            // parent is the configuration. For example, .../bin/Debug/net10.0/ gives Debug.
            start.ArgumentList.Add(Path.Combine(Root, "example", "bin", config, "net10.0", "example.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            _process = new Process { StartInfo = start };
            // The output handler runs on another thread, so the buffer is locked. A null Data
            // marks the end of the stream. Each line is ended with '\n', so tests can match whole
            // lines such as "\nLockAllBosses = true\n".
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.Append(e.Data).Append('\n'); };
            _process.Start();
            _process.BeginOutputReadLine();
            // The constructor blocks until the world is loaded. If the process exits first, or
            // takes more than 15 seconds, the test fails.
            WaitFor("The world is loaded.");
        }

        public static GameProcess Start(params string[] args) { return new GameProcess(NewFolder(), args); }

        public static string NewFolder()
        {
            // Each process gets its own empty folder, so config files and admin lists never mix
            // between tests.
            string folder = Path.Combine(Path.GetTempPath(), "bossgate-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A game folder whose .cfg already holds these lines.</summary>
        public static string FolderWithConfig(string cfg)
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(ConfigPath(folder), cfg);
            return folder;
        }

        public static string ConfigPath(string folder) { return Path.Combine(folder, "BepInEx", "config", "Cynotix.BossGate.cfg"); }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped so that the game
            // process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Send(string line) { _process.StandardInput.WriteLine(line); }

        /// <summary>Waits for the text after what earlier waits passed, and moves past it.</summary>
        public string WaitFor(string text, double seconds = 15, Action tick = null)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                string output = Output;
                // The search starts at the cursor, so text that an earlier wait already passed is
                // not matched again.
                int at = output.IndexOf(text, _cursor, StringComparison.Ordinal);
                if (at >= 0)
                {
                    // This returns everything printed from the cursor up to the end of the match.
                    string passed = output.Substring(_cursor, at + text.Length - _cursor);
                    _cursor = at + text.Length;
                    return passed;
                }
                // The check comes after the search, so text printed just before the process exits
                // is still found. An exited process fails at once instead of waiting out the time.
                if (clock.Elapsed.TotalSeconds > seconds || _process.HasExited)
                    Assert.Fail("'" + text + "' did not show. Output:\n" + output);
                // This lets a caller run frames of an in-process host while waiting.
                tick?.Invoke();
                Thread.Sleep(20);
            }
        }

        /// <summary>Sends the command and returns all it printed (an unknown command after it marks the end).</summary>
        public string Run(string command)
        {
            Send(command);
            // Lines are handled in order, and "sync" is not a command. Its refusal therefore shows
            // only after the command before it has printed everything. The returned text includes
            // that refusal.
            Send("sync");
            return WaitFor("Unknown command: sync");
        }

        /// <summary>Repeats the command (a screen, say) until what it prints holds the text.</summary>
        public string Until(string command, string text, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            string printed;
            while (!(printed = Run(command)).Contains(text))
            {
                if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail("'" + text + "' did not show. Output:\n" + Output);
                Thread.Sleep(200);
            }
            return printed;
        }

        /// <summary>Lets the given seconds of frames pass (the mod repeats a refusal's message at most once a second).</summary>
        public void Pause(double seconds = 1.1) { Thread.Sleep(TimeSpan.FromSeconds(seconds)); }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "example", "example.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // Sending "quit" can throw once the process has exited. Any such failure is ignored,
            // so disposing never fails a test.
            try
            {
                Send("quit");
                // If the process has not left within 3 seconds, it is killed.
                if (!_process.WaitForExit(3000)) _process.Kill();
            }
            catch (Exception) { }
        }
    }

    /// <summary>A bare connection of the game's stand-in, without the mod: it speaks the messages itself.</summary>
    internal sealed class BareConnection : IDisposable
    {
        public readonly ZRpc Rpc;
        private readonly ZSocket _socket;

        public BareConnection(TcpClient client)
        {
            _socket = new ZSocket(client);
            Rpc = new ZRpc(_socket);
        }

        /// <summary>Joins a server as a client with that platform id.</summary>
        public static BareConnection Join(int port, string id, string name)
        {
            var bare = new BareConnection(new TcpClient("localhost", port));
            var info = new ZPackage();
            // The fields go in the order the server reads them: a long, the name, then the
            // platform id.
            info.Write(7L);
            info.Write(name);
            info.Write(id);
            bare.Rpc.Invoke("PeerInfo", info);
            return bare;
        }

        /// <summary>Handles what arrives until the condition holds.</summary>
        public void Until(Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // This fails as soon as Update returns false or the time runs out.
                Assert.True(Rpc.Update() && clock.Elapsed.TotalSeconds < seconds, "the condition did not come true");
                Thread.Sleep(10);
            }
        }

        public void Dispose() { _socket.Close(); }
    }
}
