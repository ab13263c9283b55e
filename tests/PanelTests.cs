using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    // Jobs 13-15: the settings panel opened by the console command, driven through the example's screen.
    public class PanelTests
    {
        [Fact]
        public void TheCommandOpensThePanelOnlyInAWorldWhoseServerRunsBossGate()
        {
            using (var single = GameProcess.Start("single"))
            {
                // The panel is listed with Ultimate SCM while the world loads.
                Assert.Contains("[Ultimate SCM] Panel listed: bossgate from BossGate.", single.Output);
                Assert.Contains("Opening the BossGate settings.", single.Run("bossgate"));
                string screen = single.Run("screen");
                // Without devcommands the panel only shows the status: there is no Save button.
                Assert.Contains("Eikthyr | 0 | no | can be summoned", screen);
                Assert.Contains("Kall Fimbulbringer | 0 | no | can be summoned", screen);
                Assert.Contains("devcommands is off.", screen);
                Assert.DoesNotContain("Save and apply", screen);
            }
            int port = GameProcess.FreePort();
            // "--vanilla" starts a server without the mod. The client's command is then refused
            // with a reason.
            using var server = new GameProcess(GameProcess.NewFolder(), "server", "--port", port.ToString(), "--vanilla");
            using var client = GameProcess.Start("client", "--port", port.ToString(), "--id", "vic", "--name", "Vic");
            client.WaitFor("Connected to the server.");
            Assert.Contains("This server does not run BossGate, so there are no settings to change.", client.Run("bossgate"));
            using var dedicated = GameProcess.Start("server", "--port", GameProcess.FreePort().ToString());
            // A dedicated server has no world of its own open, so the command is refused there.
            Assert.Contains("Enter a world first.", dedicated.Run("bossgate"));
        }

        [Fact]
        public void TheHostEditsDraftsAndSavesThemToTheCfg()
        {
            using var game = GameProcess.Start("single");
            game.Run("devcommands");
            game.Run("bossgate");
            game.Run("click Unlock days");
            game.Run("click Every 10 days");
            // "Every 10 days" changes seven of the eight boss days; the test then expects The
            // Elder on day 10.
            Assert.Contains("7 unsaved change(s)", game.Run("screen"));
            game.Run("click Progression");
            game.Run("click OFF"); // Previous bosses first
            // The previous-bosses switch makes eight changes. Eikthyr's box will make nine, the
            // count the save reports.
            Assert.Contains("8 unsaved change(s)", game.Run("screen"));
            game.Run("click Unlock days");
            game.Run("click 0"); // Eikthyr's box
            game.Run("type 10000");
            Assert.Contains("Error: Type a whole number from 0 to 9999.", game.Run("screen"));
            game.Run("click Save and apply");
            Assert.Contains("Fix the 1 error(s) marked in red before saving.", game.Run("screen"));
            // Four Backspaces turn "10000" into "1", which is inside 0 to 9999. The saved cfg then
            // holds "1 - Eikthyr = 1".
            for (int i = 0; i < 4; i++) game.Run("key Backspace");
            game.Run("click Save and apply");
            Assert.Contains("Save these changes?", game.Run("screen"));
            Assert.Contains("Settings changed from the in-game panel by the host 'Viking' (9 setting(s))", game.Run("click Save"));
            string cfg = File.ReadAllText(GameProcess.ConfigPath(game.Folder));
            Assert.Contains("\n1 - Eikthyr = 1\n", cfg);
            Assert.Contains("\n2 - The Elder = 10\n", cfg);
            Assert.Contains("\nRequirePreviousBossDefeated = true\n", cfg);
            // The Elder is now set to day 10, and the world is on day 1.
            Assert.Contains("The Elder unlocks on day 10 / Current day: 1", game.Run("offer TheElder"));

            // The file is edited on disk. Only Reload brings the change into the game.
            File.WriteAllText(GameProcess.ConfigPath(game.Folder), cfg.Replace("LockAllBosses = false", "LockAllBosses = true"));
            game.Run("click Reload .cfg");
            Assert.Contains("The .cfg file was read again from the in-game panel by the host 'Viking' and applied.", game.Run("click Reload"));
            // This waits out the one-message-a-second limit, so that the refusal after the earlier
            // one still prints.
            game.Pause();
            Assert.Contains("Boss summoning is not possible right now.", game.Run("offer Eikthyr"));

            game.Run("click Overview");
            game.Run("click ON"); // the master lock, as a draft
            Assert.Contains("changed   [1 - General] LockAllBosses", game.Run("screen"));
            // A key name the example does not know is reported back.
            Assert.Contains("No key Escap.", game.Run("key Escap"));
            game.Run("key Escape");
            Assert.Contains("Close without saving?", game.Run("screen"));
            // "Keep editing" returns to the panel with the draft kept. Only "Discard changes"
            // drops it.
            game.Run("click Keep editing");
            game.Run("click Discard changes");
            Assert.DoesNotContain("changed   [1 - General] LockAllBosses", game.Run("screen"));

            game.Run("click Unlock days");
            game.Run("click Page defaults");
            // The defaults are 0, so The Elder's saved 10 and Eikthyr's saved 1 both become
            // drafts.
            Assert.Contains("changed   [2 - Boss Unlock Day] 2 - The Elder", game.Run("screen"));
            game.Run("click Undo"); // the first card's, Eikthyr
            string undone = game.Run("screen");
            // Undo reverts only that card's draft, so The Elder's stays.
            Assert.DoesNotContain("changed   [2 - Boss Unlock Day] 1 - Eikthyr", undone);
            Assert.Contains("changed   [2 - Boss Unlock Day] 2 - The Elder", undone);
        }

        // A dedicated server whose adminlist.txt holds that platform id.
        private static GameProcess ServerWithAdmin(string id, out int port)
        {
            port = GameProcess.FreePort();
            string folder = GameProcess.NewFolder();
            // The admin list holds one platform id per line.
            File.WriteAllText(Path.Combine(folder, "adminlist.txt"), id + "\n");
            return new GameProcess(folder, "server", "--port", port.ToString());
        }

        [Fact]
        public void AnAdminSavesTheServersSettingsAndOtherPlayersOnlySeeThem()
        {
            using var server = ServerWithAdmin("alice", out int port);
            using var alice = GameProcess.Start("client", "--port", port.ToString(), "--id", "alice", "--name", "Alice");
            using var bob = GameProcess.Start("client", "--port", port.ToString(), "--id", "bob", "--name", "Bob");
            // The panel is opened only after the client holds the server's config.
            bob.WaitFor("Received BossGate config from the server.");
            bob.Run("devcommands");
            bob.Run("bossgate");
            // The status comes from the server after the panel opens, so the screen is asked for
            // again until it shows.
            string view = bob.Until("screen", "You: player, you can see the bosses' status");
            Assert.DoesNotContain("Save and apply", view);
            Assert.DoesNotContain("Master lock", view);

            alice.Run("devcommands");
            alice.Run("bossgate");
            alice.Until("screen", "You: admin, you can change the settings");
            // The master lock shows OFF, and clicking it drafts the change to true that the server
            // logs below.
            alice.Run("click OFF"); // Master lock
            alice.Run("click Save and apply");
            alice.Pause(); // the server answers one request a quarter second: this one came with the panel
            alice.Run("click Save");
            server.WaitFor("Settings changed from the in-game panel by 'Alice' (alice) (1 setting(s)):\n  [1 - General] LockAllBosses: false -> true");
            Assert.Contains("\nLockAllBosses = true\n", File.ReadAllText(GameProcess.ConfigPath(server.Folder)));
            alice.Until("screen", "Saved: the new settings are in effect for every player.");
            // After the save, every client is sent the config again, including players who did not
            // change it.
            bob.WaitFor("Received BossGate config from the server.");
            Assert.Contains("Boss summoning is not possible right now.", bob.Run("offer Eikthyr"));
        }

        // Sends one panel request (protocol 1) from a bare connection and returns the server's status and message.
        private static (int Status, string Message) Request(BareConnection bare, int op, params string[][] changes)
        {
            var pkg = new ZPackage();
            // The first int is the protocol. The change count comes before the flattened section,
            // key and value of each change.
            pkg.Write(1);
            pkg.Write(5);
            pkg.Write(op);
            pkg.Write(changes.Length);
            foreach (string[] change in changes) foreach (string part in change) pkg.Write(part);
            (int, string)? answer = null;
            bare.Rpc.Register<ZPackage>("BossGate_PanelResult", (rpc, result) =>
            {
                // The reply's first three ints are skipped. Only the status and the message are
                // returned.
                result.ReadInt();
                result.ReadInt();
                result.ReadInt();
                answer = (result.ReadInt(), result.ReadString());
            });
            // 300 ms is just over the quarter second between answers, so this request is not
            // dropped.
            Thread.Sleep(300); // the server answers one request a quarter second
            bare.Rpc.Invoke("BossGate_PanelRequest", pkg);
            bare.Until(() => answer != null);
            return answer.Value;
        }

        [Fact]
        public void TheServerRefusesChangesItCannotApplyWithTheirReason()
        {
            using var server = ServerWithAdmin("admin", out int port);
            using var player = BareConnection.Join(port, "player", "Pat");
            string[] lockOn = { "1 - General", "LockAllBosses", "true" };
            // Status 1 means the sender is not an admin. Status 2 means a change was rejected.
            Assert.Equal((1, "not an admin"), Request(player, 1, lockOn));
            server.WaitFor("Settings panel: 'Pat' (player) tried to change the settings but is not in the server's admin list; refused.");

            using var admin = BareConnection.Join(port, "admin", "Ada");
            Assert.Equal((2, "'1 - General/Lock' is not a BossGate setting"), Request(admin, 1, new[] { "1 - General", "Lock", "true" }));
            Assert.Equal((2, "[2 - Boss Unlock Day] 1 - Eikthyr: not a valid Int32"), Request(admin, 1, new[] { "2 - Boss Unlock Day", "1 - Eikthyr", "soon" }));
            Assert.Equal((2, "[2 - Boss Unlock Day] 1 - Eikthyr: outside the allowed range"), Request(admin, 1, new[] { "2 - Boss Unlock Day", "1 - Eikthyr", "10000" }));
            // 65 changes are refused as a whole, even though every one of them is valid.
            Assert.Equal((2, "bad number of changes"), Request(admin, 1, Enumerable.Repeat(lockOn, 65).ToArray()));
            // Every refused request left the settings and the cfg untouched.
            Assert.DoesNotContain("Settings changed", server.Output);

            // A second request right after the first is not answered.
            var answers = new List<int>();
            admin.Rpc.Register<ZPackage>("BossGate_PanelResult", (rpc, result) => answers.Add(1));
            var read = new ZPackage();
            read.Write(1);
            read.Write(6);
            read.Write(3);
            Thread.Sleep(300);
            admin.Rpc.Invoke("BossGate_PanelRequest", read);
            admin.Rpc.Invoke("BossGate_PanelRequest", read);
            admin.Until(() => answers.Count > 0);
            // The wait gives a late second answer time to arrive. The extra Update handles it
            // before the count is checked.
            Thread.Sleep(500);
            admin.Rpc.Update();
            Assert.Single(answers);
        }
    }
}
