/*
 * Blocks boss summoning at altars and at the Infested Citadel door according to server settings: a
 * global lock, a per-boss unlock day, and an optional rule that all earlier bosses must be dead
 * first. Awake binds the settings, registers the bosses in progression order, loads translations,
 * wires setting changes to ConfigSync.Broadcast and applies every Harmony patch class in the
 * assembly. The Effective* methods decide where each rule comes from: the host reads its own
 * config, while a remote client reads values pushed from the server. IsBlocked and IsBlockedDoor
 * identify the boss, then pass it to Evaluate, which shows a throttled on-screen message when it
 * refuses. Text lookups fall back from the selected language to English to built-in strings, with
 * LocHelper and FlatJson doing the reflection and JSON work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BossGate
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class BossGatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string ModGuid = "Cynotix.BossGate";
        public const string ModName = "BossGate";
        public const string ModVersion = "1.1.2";

        /// <summary>
        /// Assigned in Awake; static helpers such as Identify log through it, so they depend on
        /// Awake having run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;

        /// <summary>
        /// Filled by AddBoss, and the list order is the progression order: PreviousBossesDefeated
        /// walks it front to back, and Identify returns the first matching entry.
        /// </summary>
        internal static readonly List<BossInfo> Bosses = new List<BossInfo>();
        /// <summary>
        /// Keyed by BossInfo.Key and read by EffectiveDay only on a remote client; a key with no
        /// entry counts as day 0, meaning no restriction.
        /// </summary>
        internal static readonly Dictionary<string, int> SyncedDays = new Dictionary<string, int>();

        internal static int ServerPanelProtocol = 0;

        /// <summary>
        /// Bound in Awake; on the server or in single player the Effective* methods read these
        /// entries directly, while a remote client reads the Synced* copies below instead.
        /// </summary>
        internal static ConfigEntry<bool> LockAllBosses;
        internal static ConfigEntry<bool> RequirePreviousBossDefeated;
        internal static ConfigEntry<bool> KickClientsWithoutMod;
        internal static ConfigEntry<bool> PortalItemsRequireBossKill;
        internal static ConfigEntry<bool> PerPlayerProgress;

        /// <summary>
        /// Until this is true, a remote client treats every rule as off and every unlock day as 0,
        /// so nothing is blocked on that client before the server's values arrive.
        /// </summary>
        internal static bool HasServerConfig;
        /// <summary>
        /// Each Synced* flag stands in for one server entry: SyncedLock for LockAllBosses,
        /// SyncedPortalRule for PortalItemsRequireBossKill, SyncedPreviousRule for
        /// RequirePreviousBossDefeated and SyncedPerPlayer for PerPlayerProgress.
        /// </summary>
        internal static bool SyncedLock;

        internal static bool SyncedPortalRule;

        internal static bool SyncedPreviousRule;

        internal static bool SyncedPerPlayer;

        /// <summary>
        /// Cached in Awake so IsBlockedDoor can evaluate the citadel door as a Queen summon; if no
        /// boss has the key "TheQueen", it is null and Evaluate then applies only the global lock.
        /// </summary>
        private static BossInfo Queen;

        // ---------- Translations ----------
        private static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The last fallback used by T, and also copied into Translations["English"] at load. The
        /// {boss}, {day} and {current} placeholders are filled in by Evaluate.
        /// </summary>
        private static readonly Dictionary<string, string> BuiltInEnglish = new Dictionary<string, string>
        {
        { "msg_locked_day", "{boss} unlocks on day {day}\nCurrent day: {current}" },
        { "msg_locked", "Boss summoning is not possible right now." },
        { "msg_previous_boss", "Defeat the previous bosses first." }
        };
        // ---------- BOSS KEYS----------
        internal static readonly string[] NoHints = new string[0];

        /// <summary>
        /// One boss entry built by AddBoss. The hint arrays are matched as case-sensitive
        /// substrings against lowercased names, so every hint must itself be lowercase to ever
        /// match.
        /// </summary>
        internal class BossInfo
        {
            public string Key;
            public string[] PrefabHints;
            /// <summary>
            /// Tried in order by BossName until one resolves to a real name.
            /// </summary>
            public string[] LocTokens;
            public string FallbackName;
            public string[] ItemHints;
            /// <summary>
            /// World global keys; any one of them being set counts as the boss being defeated in
            /// world-progress mode.
            /// </summary>
            public string[] DefeatKeys;
            /// <summary>
            /// This boss's own unlock-day setting, bound in AddBoss.
            /// </summary>
            public ConfigEntry<int> Day;
        }

        /// <summary>
        /// Splits on '|' and drops empty pieces: "trophyseekerbrute|seekerbrute" gives two hints,
        /// "a||b" also gives two, and null or "" gives NoHints.
        /// </summary>
        internal static string[] Hints(string patterns)
        {
            if (string.IsNullOrEmpty(patterns))
            {
                return NoHints;
            }

            return patterns.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // ---------- Boss setup and patching ----------
        private void Awake()
        {
            Log = Logger;
            Cfg = Config;
            // Runs before any Bind, so values moved into their new sections are still orphans when
            // Bind looks them up and are taken as the stored values instead of the defaults.
            MigrateMovedSettings();

            LockAllBosses = Config.Bind(
                "1 - General",
                "LockAllBosses",
                false,
                new ConfigDescription(
                    "SERVER SETTING. If true, NO boss can be summoned, regardless of the day.",
                    null,
                    "scm:live"));

            RequirePreviousBossDefeated = Config.Bind(
                "3 - Progression",
                "RequirePreviousBossDefeated",
                false,
                new ConfigDescription(
                    "SERVER SETTING. If true, a boss can only be summoned after ALL the bosses before it in the progression order (Eikthyr, The Elder, Bonemass, Moder, Yagluth, The Queen, Fader, Kall Fimbulbringer) have been defeated in the world. Works together with the unlock days: the boss must be unlocked by the day AND the previous bosses must be dead. Eikthyr is never affected.",
                    null,
                    "scm:live"));

            KickClientsWithoutMod = Config.Bind(
                "1 - General",
                "KickClientsWithoutMod",
                true,
                new ConfigDescription(
                    "SERVER SETTING. If true (default), players who join without BossGate installed (or with an incompatible version) are disconnected after ~20 s. Without this, a client that does not have the mod can still summon bosses.",
                    null,
                    "scm:live"));

            PortalItemsRequireBossKill = Config.Bind(
                "4 - Portals",
                "PortalItemsRequireBossKill",
                false,
                new ConfigDescription(
                    "SERVER SETTING. false = vanilla: ores and metals that the game blocks can never go through portals. true = the blocked items of a biome can go through portals only after the boss of that biome has been defeated in the world (Black Forest ores: The Elder, iron: Bonemass, silver and dragon eggs: Moder, black metal: Yagluth, Mistlands items: The Queen, flametal: Fader, gold: Kall Fimbulbringer). Hildir's chests: the miniboss that guards the chest AND the boss of its biome (Brass: Brenna + The Elder, Silver: Geirrhafa + Moder, Bronze: Zil & Thungr + Yagluth). Items of a biome whose boss is still alive stay blocked.",
                    null,
                    "scm:live"));

            PerPlayerProgress = Config.Bind(
                "3 - Progression",
                "PerPlayerProgress",
                false,
                new ConfigDescription(
                    "SERVER SETTING. Decides whose boss kills count for RequirePreviousBossDefeated and PortalItemsRequireBossKill. false = world progress: a boss killed by anyone counts for every player. true = personal progress: each player only counts the bosses (and Hildir minibosses) they took part in killing in THIS world (hit it, or were within 40 m when it died). Kills made in other worlds never count. Kills are recorded even while this is false, as long as the players run BossGate 1.1.1 or newer.",
                    null,
                    "scm:live"));

            // The call order sets the progression order and the number that prefixes each
            // unlock-day key. Eikthyr comes first, so it never needs a previous boss.
            AddBoss(1, "Eikthyr", "eikthyr", "$enemy_eikthyr", "Eikthyr", "trophydeer", "defeated_eikthyr");
            AddBoss(2, "TheElder", "gd_king", "$enemy_gdking", "The Elder", "ancientseed", "defeated_gdking");
            AddBoss(3, "Bonemass", "bonemass", "$enemy_bonemass", "Bonemass", "witheredbone", "defeated_bonemass");
            AddBoss(4, "Moder", "dragon", "$enemy_dragon", "Moder", "dragonegg", "defeated_dragon");
            AddBoss(5, "Yagluth", "goblinking", "$enemy_goblinking", "Yagluth", "goblintotem", "defeated_goblinking");
            AddBoss(6, "TheQueen", "seekerqueen", "$enemy_seekerqueen", "The Queen", "trophyseekerbrute|seekerbrute", "defeated_queen");
            AddBoss(7, "Fader", "fader", "$enemy_fader", "Fader", "bell", "defeated_fader");
            // Kall gets several broad prefab and item hints, and two localization tokens. Since
            // Kall is registered last, any earlier boss whose hints also match wins in Identify.
            AddBoss(8, "Kall", "frozenking|kall|fimbul|frozen", "$enemy_frozenking|$enemy_kall", "Kall Fimbulbringer", "hatefulblood|hateful|frozenking|kall|fimbul|frozen", "defeated_frozenking_p3");

            // Returns null if no boss was registered with this key.
            Queen = Bosses.Find(delegate (BossInfo b) { return b.Key == "TheQueen"; });

            PortalGate.Init();
            LoadTranslations();

            // Every setting change is pushed out through ConfigSync.Broadcast, except while
            // PanelAdmin.Applying is set.
            Config.SettingChanged += delegate (object s, SettingChangedEventArgs e)
            {
                if (!PanelAdmin.Applying)
                {
                    ConfigSync.Broadcast();
                }
            };

            // The panel is added disabled. A failure is only logged, so the rest of startup,
            // including patching, still runs.
            try
            {
                BossGatePanel.Instance = gameObject.AddComponent<BossGatePanel>();
                BossGatePanel.Instance.enabled = false;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("The settings panel could not start: " + ex.Message);
            }
            // The console command prints whatever message TryOpenFromCommand returns.
            new Terminal.ConsoleCommand("bossgate", "Opens the BossGate settings panel.", delegate (Terminal.ConsoleEventArgs args)
            {
                args.Context.AddString(BossGatePanel.TryOpenFromCommand());
            });
            // The result is ignored: without the external panel host, Register returns false and
            // nothing else changes.
            SCMPanel.Register("bossgate");

            // Patching each attributed class inside its own try means a class that fails to patch
            // is logged and skipped, while every other patch class is still applied.
            Harmony harmony = new Harmony(ModGuid);
            foreach (Type type in typeof(BossGatePlugin).Assembly.GetTypes())
            {
                object[] attrs = type.GetCustomAttributes(typeof(HarmonyPatch), true);
                if (attrs.Length == 0)
                {
                    continue;
                }
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Patch '" + type.Name + "' could not be applied: " + ex.Message);
                }
            }
            Logger.LogInfo("BossGate " + ModVersion + " loaded.");
        }

        /// <summary>
        /// Starts at 0, so the first Update call ticks immediately.
        /// </summary>
        private float _nextTick;

        private void Update()
        {
            if (Time.time < _nextTick)
            {
                return;
            }
            // Limits ConfigSync.Tick to one call per 2 seconds of game time, instead of one per
            // frame.
            _nextTick = Time.time + 2f;
            ConfigSync.Tick();
        }

        private void MigrateMovedSettings()
        {
            try
            {
                // OrphanedEntries holds values read from the config file that have no bound entry
                // yet; it is reached by reflection, and a missing property means there is nothing
                // to migrate.
                var orphanProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var orphans = orphanProp != null ? orphanProp.GetValue(Config, null) as Dictionary<ConfigDefinition, string> : null;
                if (orphans == null || orphans.Count == 0)
                {
                    return;
                }

                MoveSetting(orphans, "1 - General", "3 - Progression", "RequirePreviousBossDefeated");
                MoveSetting(orphans, "1 - General", "3 - Progression", "PerPlayerProgress");
                // Both this move and the next target [4 - Portals]. Because MoveSetting never
                // overwrites an existing target, a value under [1 - General] wins over one under
                // [3 - Portals] when both exist.
                MoveSetting(orphans, "1 - General", "4 - Portals", "PortalItemsRequireBossKill");
                MoveSetting(orphans, "3 - Portals", "4 - Portals", "PortalItemsRequireBossKill");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not migrate old settings (defaults are used): " + ex.Message);
            }
        }

        /// <summary>
        /// The old orphan is removed even when the new section already holds a value; in that case
        /// the existing new value is kept and the old one is dropped.
        /// </summary>
        private void MoveSetting(Dictionary<ConfigDefinition, string> orphans, string oldSection, string newSection, string key)
        {
            var oldDef = new ConfigDefinition(oldSection, key);
            string value;
            if (!orphans.TryGetValue(oldDef, out value))
            {
                return;
            }
            orphans.Remove(oldDef);

            var newDef = new ConfigDefinition(newSection, key);
            if (!orphans.ContainsKey(newDef))
            {
                orphans[newDef] = value;
                Logger.LogInfo("Setting '" + key + "' moved from [" + oldSection + "] to [" + newSection + "] (value kept: " + value + ").");
            }
        }

        private void AddBoss(int order, string key, string prefabMatch, string token, string fallback, string itemMatch, string defeatKeys)
        {
            // Registers this boss's defeat keys with PlayerProgress before the entry is added.
            PlayerProgress.Track(Hints(defeatKeys));

            // The day setting key is order + " - " + fallback: order 2 with "The Elder" gives "2 -
            // The Elder" in [2 - Boss Unlock Day], limited to 0 through 9999, where the default 0
            // means no day restriction.
            Bosses.Add(new BossInfo
            {
                Key = key,
                PrefabHints = Hints(prefabMatch),
                LocTokens = Hints(token),
                FallbackName = fallback,
                ItemHints = Hints(itemMatch),
                DefeatKeys = Hints(defeatKeys),
                Day = Config.Bind(
                    "2 - Boss Unlock Day",
                    order + " - " + fallback,
                    0,
                    new ConfigDescription(
                        "SERVER SETTING. Game day from which " + fallback + " can be summoned. 0 = disabled (no day restriction).",
                        new AcceptableValueRange<int>(0, 9999),
                        "scm:live"))
            });
        }

        /// <summary>
        /// True only while connected as a client. On the main menu ZNet.instance is null, so local
        /// config values apply.
        /// </summary>
        private static bool IsRemoteClient()
        {
            return ZNet.instance != null && !ZNet.instance.IsServer();
        }

        /// <summary>
        /// On a remote client the rule is on only if the server's config has arrived and turns it
        /// on; on the server or in single player the local entry decides. The three methods below
        /// follow the same pattern.
        /// </summary>
        internal static bool EffectiveLock()
        {
            if (IsRemoteClient())
            {
                return HasServerConfig && SyncedLock;
            }
            return LockAllBosses.Value;
        }

        internal static bool EffectivePortalRule()
        {
            if (IsRemoteClient())
            {
                return HasServerConfig && SyncedPortalRule;
            }
            return PortalItemsRequireBossKill.Value;
        }

        internal static bool EffectivePreviousRule()
        {
            if (IsRemoteClient())
            {
                return HasServerConfig && SyncedPreviousRule;
            }
            return RequirePreviousBossDefeated.Value;
        }

        internal static bool EffectivePerPlayer()
        {
            if (IsRemoteClient())
            {
                return HasServerConfig && SyncedPerPlayer;
            }
            return PerPlayerProgress.Value;
        }

        /// <summary>
        /// A remote client returns 0, meaning no restriction, both before server config arrives and
        /// when the server sent no day for this boss.
        /// </summary>
        internal static int EffectiveDay(BossInfo boss)
        {
            if (IsRemoteClient())
            {
                if (!HasServerConfig)
                {
                    return 0;
                }
                int day;
                if (!SyncedDays.TryGetValue(boss.Key, out day))
                {
                    return 0;
                }
                return day;
            }
            return boss.Day.Value;
        }

        /// <summary>
        /// English is seeded from the built-in table first. Then each *.json file in a Translations
        /// folder next to the plugin is loaded under its file name, so German.json becomes
        /// "German". Because the dictionary ignores case, "german.json" matches too.
        /// </summary>
        private void LoadTranslations()
        {
            Translations["English"] = new Dictionary<string, string>(BuiltInEnglish);

            try
            {
                string folder = Path.Combine(Path.GetDirectoryName(Info.Location), "Translations");
                if (!Directory.Exists(folder))
                {
                    Logger.LogWarning("Translations folder not found: " + folder);
                    return;
                }

                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        string lang = Path.GetFileNameWithoutExtension(file);
                        var dict = FlatJson.Parse(File.ReadAllText(file, Encoding.UTF8));
                        if (dict.Count > 0)
                        {
                            // An English.json with entries replaces the built-in copy entirely; T
                            // still falls back to BuiltInEnglish for keys it lacks. Empty files
                            // are skipped, and a file that fails to parse only logs a warning.
                            Translations[lang] = dict;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Failed to read translation '" + file + "': " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to load translations: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps Chinese_Trad onto the Chinese table, so both Chinese game languages read
        /// Chinese.json.
        /// </summary>
        private static string GetLanguage()
        {
            string lang = LocHelper.GetSelectedLanguage();
            if (string.Equals(lang, "Chinese_Trad", StringComparison.OrdinalIgnoreCase))
            {
                return "Chinese";
            }
            return lang;
        }

        /// <summary>
        /// Lookup order is the selected language, then the English table, then the caller's english
        /// argument. An empty value counts as missing at each step.
        /// </summary>
        internal static string Text(string key, string english)
        {
            Dictionary<string, string> d;
            string v;
            if (Translations.TryGetValue(GetLanguage(), out d) && d.TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
            {
                return v;
            }
            if (Translations.TryGetValue("English", out d) && d.TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
            {
                return v;
            }
            return english;
        }

        internal static string CurrentLanguage()
        {
            return GetLanguage();
        }

        /// <summary>
        /// Same order as Text, but ending in BuiltInEnglish and finally the key itself, so an
        /// unknown key such as "msg_x" is shown as "msg_x".
        /// </summary>
        internal static string T(string key)
        {
            Dictionary<string, string> d;
            string v;
            if (Translations.TryGetValue(GetLanguage(), out d) && d.TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
            {
                return v;
            }
            if (Translations.TryGetValue("English", out d) && d.TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
            {
                return v;
            }
            return BuiltInEnglish.TryGetValue(key, out v) ? v : key;
        }

        /// <summary>
        /// Uses the first token whose localized result is non-empty and does not start with '['.
        /// Otherwise it tries the next token, and if none qualifies or localization throws, it uses
        /// FallbackName.
        /// </summary>
        internal static string BossName(BossInfo boss)
        {
            try
            {
                foreach (string token in boss.LocTokens)
                {
                    string localized = LocHelper.Localize(token);
                    if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("["))
                    {
                        return localized;
                    }
                }
            }
            catch { }
            return boss.FallbackName;
        }

        // ---------- IDENTIFICATION ----------
        private static bool MatchesAny(string text, string[] hints)
        {
            if (string.IsNullOrEmpty(text) || hints == null)
            {
                return false;
            }
            for (int i = 0; i < hints.Length; i++)
            {
                if (text.Contains(hints[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Instance ids of altars already warned about, so each unrecognized altar logs only once
        /// per session.
        /// </summary>
        private static readonly HashSet<int> _loggedUnknown = new HashSet<int>();

        /// <summary>
        /// Lowercased object name, or "" for a null or destroyed Unity object or any exception.
        /// </summary>
        private static string SafeName(UnityEngine.Object o)
        {
            try { return o != null ? o.name.ToLowerInvariant() : ""; } catch { return ""; }
        }

        /// <summary>
        /// Lowercased shared item name of the altar's offering item; any null link in the chain
        /// throws and yields "".
        /// </summary>
        private static string ItemToken(OfferingBowl bowl)
        {
            try { return bowl.m_bossItem.m_itemData.m_shared.m_name.ToLowerInvariant(); } catch { return ""; }
        }

        /// <summary>
        /// Collects the names of the component's object and up to three parents, each followed by a
        /// space: an object "a" under "b" with no further parent gives "a b ". Callers trim it.
        /// </summary>
        internal static string ContextOf(UnityEngine.Component c)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                Transform t = c.transform;
                for (int i = 0; t != null && i < 4; t = t.parent, i++)
                {
                    sb.Append(t.name.ToLowerInvariant()).Append(' ');
                }
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Three passes in priority order, each walking Bosses in progression order. First the boss
        /// prefab is matched against prefab hints, then the offering item name or token against
        /// item hints, and last all texts plus parent names against both hint sets. A null result
        /// means only the global lock applies to this altar.
        /// </summary>
        internal static BossInfo Identify(OfferingBowl bowl)
        {
            if (bowl == null)
            {
                return null;
            }
            string prefab = SafeName(bowl.m_bossPrefab);
            string item = SafeName(bowl.m_bossItem);
            string token = ItemToken(bowl);
            string context = ContextOf(bowl);

            foreach (BossInfo b in Bosses)
            {
                if (MatchesAny(prefab, b.PrefabHints))
                {
                    return b;
                }
            }
            foreach (BossInfo b in Bosses)
            {
                if (MatchesAny(item, b.ItemHints) || MatchesAny(token, b.ItemHints))
                {
                    return b;
                }
            }

            string all = prefab + " " + item + " " + token + " " + context;
            foreach (BossInfo b in Bosses)
            {
                if (MatchesAny(all, b.PrefabHints) || MatchesAny(all, b.ItemHints))
                {
                    return b;
                }
            }

            if (_loggedUnknown.Add(bowl.GetInstanceID()))
            {
                Log.LogWarning("Altar not recognized as any boss (day lock NOT applied). bossPrefab='" + prefab + "' bossItem='" + item + "' itemToken='" + token + "' altar='" + context.Trim() + "'");
            }
            return null;
        }

        /// <summary>
        /// Whole days elapsed in world time: 4500 seconds with an 1800-second day gives floor(2.5)
        /// = 2. Missing game instances, a non-positive day length or an exception all give 0.
        /// </summary>
        internal static int GetCurrentDay()
        {
            try
            {
                EnvMan env = EnvMan.instance;
                ZNet net = ZNet.instance;
                if (env == null || net == null)
                {
                    return 0;
                }
                double dayLength = env.m_dayLengthSec;
                if (dayLength <= 0)
                {
                    return 0;
                }
                return (int)Math.Floor(net.GetTimeSeconds() / dayLength);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Only the local player's own use is judged, so each game instance gates its own player
        /// and returns false for anyone else.
        /// </summary>
        internal static bool IsBlocked(OfferingBowl bowl, Humanoid user)
        {
            if (user == null || user != Player.m_localPlayer)
            {
                return false;
            }
            return Evaluate(Identify(bowl));
        }

        // The one decision used at every entry point. Order: server lock -> per boss day -> boss progression order.
        private static bool Evaluate(BossInfo boss)
        {
            if (EffectiveLock())
            {
                Notify(T("msg_locked"));
                return true;
            }

            if (boss == null)
            {
                return false;
            }

            int day = EffectiveDay(boss);
            if (day > 0)
            {
                int currentDay = GetCurrentDay();
                if (currentDay < day)
                {
                    string msg = T("msg_locked_day")
                        .Replace("{boss}", BossName(boss))
                        .Replace("{day}", day.ToString())
                        .Replace("{current}", currentDay.ToString());
                    Notify(msg);
                    return true;
                }
            }

            if (EffectivePreviousRule() && !PreviousBossesDefeated(boss))
            {
                Notify(T("msg_previous_boss"));
                return true;
            }

            return false;
        }

        // Returns true when every boss BEFORE the given one (in fixed progression order) has been defeated. Eikthyr is the first in the order, so it always returns true.
        private static bool PreviousBossesDefeated(BossInfo boss)
        {
            foreach (BossInfo b in Bosses)
            {
                if (b == boss)
                {
                    return true;
                }
                if (!IsBossDefeated(b))
                {
                    return false;
                }
            }
            return true;
        }

        // Whether a boss has been defeated. World-wide in vanilla behaviour, or per player with PerPlayerProgress enabled.
        internal static bool IsBossDefeated(BossInfo boss)
        {
            if (boss == null)
            {
                return false;
            }
            try
            {
                if (EffectivePerPlayer())
                {
                    return PlayerProgress.HasCredit(boss);
                }

                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null)
                {
                    return false;
                }
                foreach (string key in boss.DefeatKeys)
                {
                    if (zs.GetGlobalKey(key))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Matched against the lowercased key item name and token.
        /// </summary>
        private static readonly string[] SealbreakerKeyHints = new string[] { "dvergrkey", "sealbreaker" };

        /// <summary>
        /// Matched against the door's object and parent names and its lowercased m_name.
        /// </summary>
        private static readonly string[] CitadelDoorHints = new string[] { "bossentrance", "dvergrboss", "citadel", "vault" };

        /// <summary>
        /// Entries combine the object context and key item, so each distinct door setup is logged
        /// once per session.
        /// </summary>
        private static readonly HashSet<string> _seenDoors = new HashSet<string>();

        /// <summary>
        /// A door counts as the citadel door if its key item or its names match the hints; such a
        /// door is gated exactly like summoning The Queen, and every other door is never blocked.
        /// </summary>
        internal static bool IsBlockedDoor(Door door, Humanoid user)
        {
            if (door == null || user == null || user != Player.m_localPlayer)
            {
                return false;
            }

            string key = SafeName(door.m_keyItem);
            string keyToken = "";
            try
            {
                if (door.m_keyItem != null)
                {
                    keyToken = door.m_keyItem.m_itemData.m_shared.m_name.ToLowerInvariant();
                }
            }
            catch { }
            string ctx = ContextOf(door).Trim();
            string doorName = "";
            try { doorName = (door.m_name ?? "").ToLowerInvariant(); } catch { }

            bool byKey = MatchesAny(key + " " + keyToken, SealbreakerKeyHints);
            bool byName = MatchesAny(ctx + " " + doorName, CitadelDoorHints);
            bool isCitadel = byKey || byName;

            if (_seenDoors.Add(ctx + "|" + key))
            {
                Log.LogInfo("Door used: object='" + ctx + "' m_name='" + doorName + "' keyItem='" + key + "' keyToken='" + keyToken + "' -> Infested Citadel door: " + isCitadel + " (byKey=" + byKey + ", byName=" + byName + ")");
            }

            if (!isCitadel)
            {
                return false;
            }

            return Evaluate(Queen);
        }

        /// <summary>
        /// Starts far in the past so the first message shows at once.
        /// </summary>
        private static float _lastNotify = -10f;

        /// <summary>
        /// Shows at most one centre message per second; a message inside that window is dropped,
        /// not queued.
        /// </summary>
        private static void Notify(string text)
        {
            if (Time.time - _lastNotify < 1f)
            {
                return;
            }
            _lastNotify = Time.time;
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
            }
            catch { }
        }
    }

    // Looks up the game's localization by reflection to read the selected language and localize tokens.
    internal static class LocHelper
    {
        private static bool _lookupDone;
        private static PropertyInfo _instanceProp;
        private static MethodInfo _getLang;
        private static MethodInfo _localize;

        /// <summary>
        /// The type search runs once. The flag is set before searching, so a failed search is not
        /// repeated. The instance property is still read on every call, so this returns null until
        /// the game has created its localization object.
        /// </summary>
        private static object Instance()
        {
            if (!_lookupDone)
            {
                _lookupDone = true;
                Type t = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        t = asm.GetType("Localization");
                    }
                    catch { }
                    if (t != null)
                    {
                        break;
                    }
                }
                if (t != null)
                {
                    _instanceProp = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                    _getLang = t.GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.Instance);
                    // Asks for the single-string Localize overload specifically, since passing the
                    // argument types selects one method among any overloads.
                    _localize = t.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
                }
            }
            return _instanceProp != null ? _instanceProp.GetValue(null, null) : null;
        }

        /// <summary>
        /// Falls back to "English" when localization is unavailable, throws or returns an empty
        /// string.
        /// </summary>
        public static string GetSelectedLanguage()
        {
            try
            {
                object inst = Instance();
                if (inst != null && _getLang != null)
                {
                    object r = _getLang.Invoke(inst, null);
                    if (r is string s && s.Length > 0)
                    {
                        return s;
                    }
                }
            }
            catch { }
            return "English";
        }

        /// <summary>
        /// Returns the input unchanged on null or empty input, on failure, or on an empty result.
        /// </summary>
        public static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            try
            {
                object inst = Instance();
                if (inst != null && _localize != null)
                {
                    object r = _localize.Invoke(inst, new object[] { text });
                    if (r is string s && s.Length > 0)
                    {
                        return s;
                    }
                }
            }
            catch { }
            return text;
        }
    }

    // Tiny JSON parser: "key": "text" pairs only, no nesting. Handles the escapes that matter (\n \t \r \b \f \" \\ \uXXXX).
    internal static class FlatJson
    {
        /// <summary>
        /// Scans for the next quote, reads the key, skips to the following colon, then reads the
        /// next quoted string as the value; braces, commas and whitespace in between are ignored.
        /// Duplicate keys keep the last value, and scanning stops at the first missing colon or
        /// quote.
        /// </summary>
        public static Dictionary<string, string> Parse(string json)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            int i = 0;
            int len = json.Length;
            while (i < len)
            {
                int q = json.IndexOf('"', i);
                if (q < 0)
                {
                    break;
                }
                string key = ReadString(json, ref q);
                int colon = json.IndexOf(':', q);
                if (colon < 0)
                {
                    break;
                }
                int v = json.IndexOf('"', colon);
                if (v < 0)
                {
                    break;
                }
                string value = ReadString(json, ref v);
                result[key] = value;
                i = v;
            }
            return result;
        }

        // pos on opening quote; advances pos past the closing quote
        private static string ReadString(string s, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            int i = pos + 1;
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i];
                // A backslash as the very last character is appended as-is. An unlisted escape
                // such as \/ or \" adds the character after the backslash.
                if (c == '\\' && i + 1 < s.Length)
                {
                    i++;
                    char e = s[i];
                    switch (e)
                    {
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 'b':
                            sb.Append('\b');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        case 'u':
                            if (i + 4 < s.Length)
                            {
                                sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                                i += 4;
                            }
                            break;
                        default:
                            sb.Append(e);
                            break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
                i++;
            }
            pos = i + 1;
            return sb.ToString();
        }
    }
}
