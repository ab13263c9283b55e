using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BossGate;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The plug-in loaded in this process as BepInEx loads it (once per test run, without Ultimate SCM), with
    // two translations beside it; the world is the example's own single-player world.
    public class PluginTests
    {
        /// <summary>
        /// Loading happens in a static initializer, so the plug-in loads once, before any test here
        /// uses it. The world is built lazily, after the load.
        /// </summary>
        private static readonly string LoadLog = Load();
        private static readonly Lazy<Host> World = new Lazy<Host>(() => new Host("single", 0, "", "Viking", "English"));

        private static string Load()
        {
            string translations = Path.Combine(Path.GetDirectoryName(typeof(BossGatePlugin).Assembly.Location), "Translations");
            // The translation files must exist before the load reads them. The Chinese file holds
            // only msg_locked, so other keys fall back to English.
            File.WriteAllText(Path.Combine(translations, "Chinese.json"), "{\n  \"msg_locked\": \"目前無法召喚頭目。\"\n}\n");
            File.WriteAllText(Path.Combine(translations, "German.json"), "{ \"msg_locked\": \"Beschwörung ist gesperrt.\" }");
            // The plug-in writes BepInEx/config relative to the current directory. That directory
            // is now a fresh folder, which the first test reads back with a relative path.
            Directory.SetCurrentDirectory(GameProcess.NewFolder());
            return Printed(Host.LoadBossGate);
        }

        /// <summary>What the action prints, a frame (more than the mod's one second between messages) after the last.</summary>
        private static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // The frame runs before the action, so a message printed by an earlier test does
                // not hold back this action's message.
                EngineLoop.Frame(1.5f);
                action();
            }
            finally { Console.SetOut(console); }
            return writer.ToString();
        }

        private static ConfigEntry<int> Day(string boss) { return BossGatePlugin.Bosses.Find(b => b.Key == boss).Day; }

        [Fact]
        public void LoadingWritesTheSettingsAndAppliesThePatches()
        {
            Assert.Contains("[Info   :BossGate] BossGate 1.1.2 loaded.", LoadLog);
            string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "Cynotix.BossGate.cfg"));
            foreach (string line in new[]
            {
                "LockAllBosses = false", "KickClientsWithoutMod = true", "RequirePreviousBossDefeated = false", "PerPlayerProgress = false",
                "PortalItemsRequireBossKill = false", "1 - Eikthyr = 0", "2 - The Elder = 0", "3 - Bonemass = 0", "4 - Moder = 0",
                "5 - Yagluth = 0", "6 - The Queen = 0", "7 - Fader = 0", "8 - Kall Fimbulbringer = 0",
            })
                Assert.Contains("\n" + line + "\n", cfg);
            // Only patches owned by the mod's id count. Sorting by name keeps the comparison
            // independent of patch order.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(BossGatePlugin.ModGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[]
            {
                "Character.OnDeath", "Door.Interact", "Door.UseItem", "Game.Start", "Inventory.IsTeleportable", "InventoryGrid.UpdateGui",
                "OfferingBowl.Interact", "OfferingBowl.UseItem", "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo",
            }, patched);
        }

        [Fact]
        public void MessagesComeFromTheSelectedLanguageWithEnglishForWhatItLacks()
        {
            Host world = World.Value;
            BossGatePlugin.LockAllBosses.Value = true;
            try
            {
                // The test expects "Chinese_Trad" to pick Chinese.json.
                Localization.instance.SetLanguage("Chinese_Trad");
                Assert.Contains("[Center] 目前無法召喚頭目。", Printed(() => world.Command("offer Eikthyr")));
                Assert.Equal("Defeat the previous bosses first.", BossGatePlugin.T("msg_previous_boss"));
                Localization.instance.SetLanguage("German");
                Assert.Equal("Beschwörung ist gesperrt.", BossGatePlugin.T("msg_locked"));
            }
            finally
            {
                // The plug-in and the world are shared by every test here, so each test resets
                // what it changed.
                BossGatePlugin.LockAllBosses.Value = false;
                Localization.instance.SetLanguage("English");
            }
        }

        [Fact]
        public void ThePanelIsListedWithUltimateScmOnlyWhenThatModIsLoaded()
        {
            // Register gives false until the Ultimate_SCM assembly is loaded. A loaded assembly
            // stays loaded, so this check must come before the load.
            Assert.False(SCMPanel.Register("bossgate"));
            Assembly.Load("Ultimate_SCM");
            Assert.Contains("[Ultimate SCM] Panel listed: bossgate from BossGate.", Printed(() => Assert.True(SCMPanel.Register("bossgate"))));
            Assert.Throws<ArgumentException>(() => SCMPanel.Register(" "));
        }

        [Fact]
        public void AnUnknownAltarAndAnItemThatIsNotTheBossItemPass()
        {
            World.Value.Command("day 1");
            // On day 1, with every boss at day 100, any recognized altar refuses its boss item.
            foreach (BossGatePlugin.BossInfo boss in BossGatePlugin.Bosses) boss.Day.Value = 100;
            try
            {
                var strange = new GameObject("strange_altar").AddComponent<OfferingBowl>();
                strange.m_bossPrefab = new GameObject("Troll");
                strange.m_bossItem = new GameObject("Stone").AddComponent<ItemDrop>();
                strange.m_bossItem.m_itemData.m_shared.m_name = "$item_stone";
                string printed = Printed(() => strange.UseItem(Player.m_localPlayer, strange.m_bossItem.m_itemData));
                // An altar matching no boss is let through, and its prefab name is logged in lower
                // case.
                Assert.Contains("Altar not recognized as any boss (day lock NOT applied). bossPrefab='troll'", printed);
                Assert.Contains("[Game] Troll is summoned.", printed);

                var eikthyr = new GameObject("eikthyr_altar").AddComponent<OfferingBowl>();
                eikthyr.m_bossPrefab = new GameObject("Eikthyr");
                eikthyr.m_bossItem = ObjectDB.instance.GetItemPrefab("TrophyDeer").GetComponent<ItemDrop>();
                ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
                // Wood is not the boss item, so the game's own refusal is all that prints.
                Assert.Equal("[Game] The altar does not take $item_wood.\n", Printed(() => eikthyr.UseItem(Player.m_localPlayer, wood)));
                Assert.Contains("[Center] Eikthyr unlocks on day 100", Printed(() => eikthyr.UseItem(Player.m_localPlayer, eikthyr.m_bossItem.m_itemData)));
            }
            finally
            {
                foreach (BossGatePlugin.BossInfo boss in BossGatePlugin.Bosses) boss.Day.Value = 0;
            }
        }

        [Fact]
        public void ADoorThatIsNotTheCitadelsIsUntouched()
        {
            World.Value.Command("day 1");
            // Day 50 for The Queen would stop the citadel's door. A door with any other name still
            // opens with no message.
            Day("TheQueen").Value = 50;
            try
            {
                var door = new GameObject("wood_door").AddComponent<Door>();
                door.m_name = "Wooden door";
                string printed = Printed(() => door.Interact(Player.m_localPlayer, false, false));
                Assert.Contains("[Game] Wooden door opens.", printed);
                Assert.DoesNotContain("[Center]", printed);
            }
            finally { Day("TheQueen").Value = 0; }
        }

        [Fact]
        public void AnItemAtToolTierThousandNeverTravels()
        {
            World.Value.Command("kill TheElder");
            BossGatePlugin.PortalItemsRequireBossKill.Value = true;
            try
            {
                GameObject copper = ObjectDB.instance.GetItemPrefab("Copper");
                foreach (int tier in new[] { 999, 1000 })
                {
                    var inventory = new Inventory(8);
                    inventory.AddItem(new ItemDrop.ItemData { m_dropPrefab = copper, m_shared = { m_teleportable = false, m_toolTier = tier } });
                    // Tier 999 still travels once The Elder is killed. Tier 1000 is refused even
                    // then.
                    Assert.Equal(tier < 1000, inventory.IsTeleportable());
                }
            }
            finally { BossGatePlugin.PortalItemsRequireBossKill.Value = false; }
        }

        [Fact]
        public void AServerSettingThatChangesReachesEveryClientAtOnce()
        {
            int port = GameProcess.FreePort();
            new Host("server", port, "", "", "English");
            // The server runs in this process, so waits pass this frame step to keep it handling
            // clients.
            Action frame = () => EngineLoop.Frame(0.02f);
            using var alice = GameProcess.Start("client", "--port", port.ToString(), "--id", "alice", "--name", "Alice");
            using var bob = GameProcess.Start("client", "--port", port.ToString(), "--id", "bob", "--name", "Bob");
            alice.WaitFor("Received BossGate config from the server.", tick: frame);
            bob.WaitFor("Received BossGate config from the server.", tick: frame);
            try
            {
                // A change made straight to the entry is sent to clients without a save. Each
                // client waits for a second "Received" past its first.
                BossGatePlugin.LockAllBosses.Value = true; // as a config manager sets it
                foreach (GameProcess client in new[] { alice, bob })
                {
                    client.WaitFor("Received BossGate config from the server.", tick: frame);
                    Assert.Contains("Boss summoning is not possible right now.", client.Run("offer Eikthyr"));
                }
            }
            finally { BossGatePlugin.LockAllBosses.Value = false; }
        }
    }
}
