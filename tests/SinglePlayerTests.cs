/*
 * Tests run the example as a single-player world, one process per test, with its config written
 * into a fresh folder before it starts. Each test issues console commands such as day, offer,
 * kill, door and portal, and asserts on the text they print. The tests cover boss unlock days, the
 * master lock, the order of bosses, the Citadel door, items that may not go through portals, and
 * the moving of settings from older sections.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // Jobs 2 and 4-8: a single-player world of the example, its .cfg written before the start.
    public class SinglePlayerTests
    {
        private static GameProcess Single(string cfg)
        {
            return new GameProcess(GameProcess.FolderWithConfig(cfg), "single");
        }

        [Fact]
        public void OlderSettingsMoveToTheirNewSectionsWithTheirValues()
        {
            // This config uses the older layout: RequirePreviousBossDefeated sits under General
            // and the portal settings sit in section 3.
            string folder = GameProcess.FolderWithConfig("[1 - General]\nRequirePreviousBossDefeated = true\n\n[3 - Portals]\nPortalItemsRequireBossKill = true\n");
            // The process is disposed before the file is read, so the test checks the cfg as the
            // game left it.
            using (var game = new GameProcess(folder, "single"))
            {
                // The refusal shows that the moved setting still takes effect.
                Assert.Contains("Defeat the previous bosses first.", game.Run("offer Bonemass"));
            }
            string cfg = File.ReadAllText(GameProcess.ConfigPath(folder));
            // [^\[]* stops the match at the next section header, so the key must be inside [3 -
            // Progression].
            Assert.Matches(@"\[3 - Progression\][^\[]*\nRequirePreviousBossDefeated = true", cfg);
            Assert.Matches(@"\[4 - Portals\][^\[]*\nPortalItemsRequireBossKill = true", cfg);
            Assert.DoesNotContain("[3 - Portals]", cfg);
            // Exactly one match means the old entry was moved and not copied.
            Assert.Single(Regex.Matches(cfg, "RequirePreviousBossDefeated ="));
        }

        [Fact]
        public void AnAltarRefusesBeforeItsUnlockDayAndSummonsFromIt()
        {
            using var game = Single("[2 - Boss Unlock Day]\n2 - The Elder = 10\n7 - Fader = 10\n");
            // This is the answer to a day argument that is not a number.
            Assert.Contains("No day soon.", game.Run("day soon"));
            game.Run("day 3");
            string refused = game.Run("offer TheElder");
            Assert.Contains("[Center] The Elder unlocks on day 10 / Current day: 3", refused);
            Assert.DoesNotContain("summoned", refused);
            game.Pause();
            Assert.Contains("[Center] Fader unlocks on day 10 / Current day: 3", game.Run("offer Fader"));
            // Day 10 is enough to summon, so the unlock day itself counts as unlocked.
            game.Run("day 10");
            Assert.Contains("gd_king is summoned.", game.Run("offer TheElder"));
            Assert.Contains("Fader is summoned.", game.Run("offer Fader"));
        }

        [Fact]
        public void TheMasterLockRefusesEveryAltar()
        {
            using var game = Single("[1 - General]\nLockAllBosses = true\n");
            string refused = game.Run("offer Eikthyr");
            Assert.Contains("[Center] Boss summoning is not possible right now.", refused);
            Assert.DoesNotContain("summoned", refused);
        }

        [Fact]
        public void ABossWaitsForEveryEarlierBossButEikthyrNeverWaits()
        {
            using var game = Single("[3 - Progression]\nRequirePreviousBossDefeated = true\n");
            Assert.Contains("Eikthyr is summoned.", game.Run("offer Eikthyr"));
            string refused = game.Run("offer Bonemass");
            Assert.Contains("[Center] Defeat the previous bosses first.", refused);
            Assert.DoesNotContain("summoned", refused);
            // Killing Eikthyr alone is not enough, because Bonemass also needs TheElder defeated.
            game.Run("kill Eikthyr");
            game.Pause();
            Assert.Contains("Defeat the previous bosses first.", game.Run("offer Bonemass"));
            game.Run("kill TheElder");
            Assert.Contains("Bonemass is summoned.", game.Run("offer Bonemass"));
        }

        [Fact]
        public void TheCitadelDoorFollowsTheQueensRules()
        {
            // The door is set only through the Queen's unlock day.
            using var game = Single("[2 - Boss Unlock Day]\n6 - The Queen = 50\n");
            game.Run("day 3");
            string refused = game.Run("door");
            Assert.Contains("[Center] The Queen unlocks on day 50 / Current day: 3", refused);
            Assert.DoesNotContain("opens", refused);
            game.Run("day 50");
            Assert.Contains("Infested Citadel door opens.", game.Run("door"));
        }

        [Fact]
        public void BossLockedItemsTravelOnceTheirBossesAreDefeated()
        {
            using var game = Single("[4 - Portals]\nPortalItemsRequireBossKill = true\n");
            // Wood is unmarked, but Copper and Iron make the whole set "no".
            string before = game.Run("portal Copper Iron Wood");
            Assert.Contains("May teleport: no", before);
            Assert.Contains("No-teleport marker on: Copper, Iron\n", before);
            // TheElder frees Copper; Iron stays marked until Bonemass is killed.
            game.Run("kill TheElder");
            Assert.Contains("No-teleport marker on: Iron\n", game.Run("portal Copper Iron"));
            game.Run("kill Bonemass");
            string after = game.Run("portal Copper Iron Wood");
            Assert.Contains("May teleport: yes", after);
            Assert.Contains("No-teleport marker on: none", after);
            // Hildir's chest: its miniboss and the boss of its biome.
            Assert.Contains("May teleport: no", game.Run("portal chest_hildir1"));
            game.Run("kill bosshildir1");
            Assert.Contains("May teleport: yes", game.Run("portal chest_hildir1"));
        }

        [Fact]
        public void WithThePortalRuleOffOresStayBlockedAfterTheirBoss()
        {
            // With an empty config the portal rule is off, so killing a boss frees no ore.
            using var game = Single("");
            game.Run("kill TheElder");
            string printed = game.Run("portal Copper");
            Assert.Contains("May teleport: no", printed);
            Assert.Contains("No-teleport marker on: Copper", printed);
        }
    }
}
