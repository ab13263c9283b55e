/*
 * Tests start a dedicated server and its clients as separate processes that find each other by
 * port number, drive them with console commands and check what they print. The Server and Client
 * helpers give each process its own folder with the given config and pass the mode, port and other
 * options on the command line. The server is created first because its port, returned through out,
 * is what each client connects to. Most tests wait for the config-received line before sending any
 * command, because the server's rules only take effect once they arrive.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // Jobs 9, 10 and 12: a dedicated server of the example and its clients, each its own process on loopback.
    public class ServerTests
    {
        /// <summary>
        /// FreePort picks the port, which is returned through out for the clients. Any extra
        /// options are appended after the port arguments.
        /// </summary>
        private static GameProcess Server(string cfg, out int port, params string[] options)
        {
            port = GameProcess.FreePort();
            return new GameProcess(GameProcess.FolderWithConfig(cfg), new[] { "server", "--port", port.ToString() }.Concat(options));
        }

        /// <summary>
        /// The id is passed as both --id and --name. The optional cfg is handed to FolderWithConfig
        /// as given.
        /// </summary>
        private static GameProcess Client(int port, string id, string cfg = "", params string[] options)
        {
            return new GameProcess(GameProcess.FolderWithConfig(cfg), new[] { "client", "--port", port.ToString(), "--id", id, "--name", id }.Concat(options));
        }

        [Fact]
        public void AJoiningClientAppliesTheServersRules()
        {
            // The client's own config turns the master lock off, so a refusal proves that the
            // server's setting wins over it.
            using var server = Server("[1 - General]\nLockAllBosses = true\n[2 - Boss Unlock Day]\n1 - Eikthyr = 5\n", out int port);
            using var client = Client(port, "Alice", "[1 - General]\nLockAllBosses = false\n");
            // Offering before this line would race the arrival of the server's rules.
            client.WaitFor("Received BossGate config from the server.");
            Assert.Contains("[Center] Boss summoning is not possible right now.", client.Run("offer Eikthyr"));
        }

        [Fact]
        public void AKillCreditsItsAttackersAndThePlayersNearby()
        {
            using var server = Server("[3 - Progression]\nPerPlayerProgress = true\nRequirePreviousBossDefeated = true\n", out int port);
            using var alice = Client(port, "Alice");
            using var bob = Client(port, "Bob");
            using var carol = Client(port, "Carol");
            foreach (GameProcess client in new[] { alice, bob, carol }) client.WaitFor("Received BossGate config from the server.");
            // The server's player list must arrive before the kill; otherwise the clients may not
            // know each other yet.
            Thread.Sleep(500); // the server sends the player list on its next frames
            // Bob is passed to the kill command; the test expects Bob to be credited as well as
            // Alice.
            alice.Send("kill Eikthyr Bob");
            alice.WaitFor("Personal progress: credited with 'defeated_eikthyr' in this world.");
            bob.WaitFor("Personal progress: credited with 'defeated_eikthyr' in this world.");
            Assert.Contains("gd_king is summoned.", alice.Run("offer TheElder"));
            Assert.Contains("gd_king is summoned.", bob.Run("offer TheElder"));
            // Carol is connected to the same server but gets no credit, so the progression rule
            // still refuses her TheElder's altar.
            Assert.Contains("[Center] Defeat the previous bosses first.", carol.Run("offer TheElder"));
            Assert.DoesNotContain("credited", carol.Output);
        }

        [Fact]
        public void AClientWithoutBossGateIsDisconnectedAfterAboutTwentySeconds()
        {
            // This server runs with an empty config, so it kicks; the second server turns kicking
            // off.
            using var kicking = Server("", out int port);
            using var keeping = Server("[1 - General]\nKickClientsWithoutMod = false\n", out int keepingPort);
            using var vanilla = Client(port, "Vera", "", "--vanilla");
            using var modded = Client(port, "Mona");
            using var kept = Client(keepingPort, "Kim", "", "--vanilla");
            modded.WaitFor("Received BossGate config from the server.");
            // Timing starts only after the modded client has its config, so process startup is
            // mostly left out of the measurement.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            kicking.WaitFor("Disconnecting a player who does not run BossGate", 30);
            vanilla.WaitFor("Disconnected from the server.");
            // A range of 17 to 26 seconds leaves slack around the twenty-second limit.
            Assert.InRange(clock.Elapsed.TotalSeconds, 17, 26);
            // The sleep gives a late, wrong disconnect of the modded or kept client time to show
            // up in their output.
            Thread.Sleep(3000);
            Assert.DoesNotContain("Disconnected", modded.Output);
            Assert.DoesNotContain("Disconnected", kept.Output);
        }

        [Fact]
        public void AClientIgnoresAnotherProtocolAndAShorterPackageKeepsItsDefaults()
        {
            // Port 0 lets the system choose a free port; the test itself plays the server over
            // this listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using var client = Client(port, "Cleo", "[1 - General]\nLockAllBosses = true\n[3 - Progression]\nRequirePreviousBossDefeated = true\n");
            // AcceptTcpClient blocks until the client process connects. Only one connection is
            // needed, so the listener is stopped.
            using var server = new BareConnection(listener.AcceptTcpClient());
            listener.Stop();
            // The client's PeerInfo is answered with two longs and a bool so that the handshake
            // can finish.
            server.Rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
            {
                var answer = new ZPackage();
                answer.Write(99L);
                answer.Write(42L);
                answer.Write(false);
                rpc.Invoke("PeerInfo", answer);
            });
            bool acked = false;
            server.Rpc.Register<ZPackage>("BossGate_Ack", (rpc, pkg) => acked = true);
            server.Until(() => client.Output.Contains("Connected to the server."));

            // The leading int here is 2, while the package the client accepts later starts with 1.
            // The client rejects this one and applies none of its fields.
            var other = new ZPackage();
            other.Write(2);
            other.Write(true);
            server.Rpc.Invoke("BossGate_Config", other);
            client.WaitFor("BossGate protocol mismatch with the server.");
            // No rules from the server: its own .cfg's lock is not applied either.
            Assert.Contains("Eikthyr is summoned.", client.Run("offer Eikthyr"));

            // This package carries fewer fields than the client's own config sets. Fields it does
            // not include stay at their defaults, so Bonemass is summoned even though the local
            // cfg asks for earlier bosses first.
            var shorter = new ZPackage();
            shorter.Write(1);
            shorter.Write(false);
            shorter.Write(0);
            server.Rpc.Invoke("BossGate_Config", shorter);
            // The output is checked only once the client has acknowledged this config.
            server.Until(() => acked);
            Assert.Contains("Received BossGate config from the server.", client.Output);
            Assert.Contains("Bonemass is summoned.", client.Run("offer Bonemass"));
        }
    }
}
