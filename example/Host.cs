// The host's part: the world the game would build (ZNet, the world's systems, a local player, one altar per
// boss, the Infested Citadel door, the items), and the example's commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BossGate;
using UnityEngine;

namespace Example
{
    public class Host
    {
        // key, boss prefab, boss item, defeat key, altar with item stands
        private static readonly string[][] BossTable =
        {
            new[] { "Eikthyr", "Eikthyr", "TrophyDeer", "defeated_eikthyr", "" },
            new[] { "TheElder", "gd_king", "AncientSeed", "defeated_gdking", "" },
            new[] { "Bonemass", "Bonemass", "WitheredBone", "defeated_bonemass", "" },
            new[] { "Moder", "Dragon", "DragonEgg", "defeated_dragon", "stands" },
            new[] { "Yagluth", "GoblinKing", "GoblinTotem", "defeated_goblinking", "stands" },
            new[] { "TheQueen", "SeekerQueen", "TrophySeekerBrute", "defeated_queen", "" },
            new[] { "Fader", "Fader", "Bell", "defeated_fader", "stands" },
            new[] { "Kall", "FrozenKing", "HatefulBlood", "defeated_frozenking_p3", "stands" },
            new[] { "bosshildir1", "Brenna", "", "bosshildir1", "" },
            new[] { "bosshildir2", "Geirrhafa", "", "bosshildir2", "" },
            new[] { "bosshildir3", "Zil & Thungr", "", "bosshildir3", "" },
        };

        // Items the game keeps from portals, then the others the world holds.
        private static readonly string[] NoTeleport =
        {
            "Copper", "CopperOre", "CopperScrap", "Tin", "TinOre", "Bronze", "Iron", "IronOre", "IronScrap", "Silver", "SilverOre",
            "DragonEgg", "BlackMetal", "BlackMetalScrap", "MechanicalSpring", "DvergrNeedle", "Flametal", "FlametalOre", "Gold",
            "chest_hildir1", "chest_hildir2", "chest_hildir3",
        };
        private static readonly string[] Items =
        {
            "Wood", "Hammer", "Sealbreaker", "TrophyDeer", "AncientSeed", "WitheredBone", "GoblinTotem", "TrophySeekerBrute", "Bell", "HatefulBlood",
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader", "TrophyFrozenKing",
        };

        private readonly ZNet _net;
        private readonly Player _player;
        private readonly Dictionary<string, OfferingBowl> _altars = new Dictionary<string, OfferingBowl>(StringComparer.OrdinalIgnoreCase);
        private readonly Door _door;
        private readonly InventoryGrid _grid;
        private readonly Terminal _console = new Terminal();

        /// <summary>BepInEx loads every plug-in: Ultimate SCM, then BossGate (left out for a player without it).</summary>
        public static void LoadPlugins(bool bossGate)
        {
            Assembly.Load("Ultimate_SCM");
            if (bossGate) LoadBossGate();
        }

        public static void LoadBossGate()
        {
            new GameObject("BepInEx_Manager").AddComponent<BossGatePlugin>();
        }

        public Host(string mode, int port, string id, string name, string language)
        {
            Localization.instance.SetLanguage(language);
            var main = new GameObject("_GameMain");
            _net = main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<MessageHud>();
            EnvMan env = main.AddComponent<EnvMan>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            // The teleport flag comes only from the NoTeleport list, so an item listed in Items
            // that is also in NoTeleport still may not teleport.
            foreach (string item in NoTeleport.Concat(Items)) db.m_items.Add(Item(item, Array.IndexOf(NoTeleport, item) < 0));

            // A client joins the given port. Otherwise this starts a server: dedicated for
            // "server", and for single player with port 0.
            if (mode == "client") _net.Connect(port, name, id);
            else _net.StartServer(mode == "server", mode == "server" ? port : 0, 42, env.m_dayLengthSec);
            // A dedicated server gets no local player, so _player stays null there and Command
            // refuses the commands that need one.
            if (mode != "server")
            {
                _player = new GameObject("Player").AddComponent<Player>();
                _player.m_name = name;
                _player.gameObject.AddComponent<ZNetView>().m_zdo = new ZDO(_net.GetUID());
                Player.m_localPlayer = _player;
            }

            var altars = new GameObject("BossAltars");
            // Hildir's minibosses have no boss item, so they get no altar. They can only be
            // brought down with "kill".
            foreach (string[] boss in BossTable.Where(b => b[2] != ""))
            {
                // The altar's object name is the key in lower case, for example
                // "offeraltar_theelder". The lookup in _altars ignores case.
                OfferingBowl bowl = new GameObject("offeraltar_" + boss[0].ToLowerInvariant()).AddComponent<OfferingBowl>();
                bowl.transform.parent = altars.transform;
                bowl.m_bossPrefab = new GameObject(boss[1]);
                // The boss item has to be one of the items registered above, since the prefab is
                // looked up in ObjectDB.
                bowl.m_bossItem = db.GetItemPrefab(boss[2]).GetComponent<ItemDrop>();
                // Any non-empty fifth column means the altar takes its item from item stands.
                bowl.m_useItemStands = boss[4] != "";
                _altars[boss[0]] = bowl;
            }
            _door = new GameObject("dungeon_door").AddComponent<Door>();
            _door.m_name = "Infested Citadel door";
            _door.m_keyItem = db.GetItemPrefab("Sealbreaker").GetComponent<ItemDrop>();
            _grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
            // Game starts last, after ZNet, the player, the altars and the door exist.
            main.AddComponent<Game>().Start();
        }

        private static GameObject Item(string name, bool teleportable)
        {
            var prefab = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_teleportable = teleportable;
            shared.m_icons = new[] { new Sprite { texture = new Texture2D(64, 64), textureRect = new Rect(0f, 0f, 64f, 64f) } };
            prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
            return prefab;
        }

        public void Frame(float seconds)
        {
            EngineLoop.Frame(seconds);
        }

        public void Command(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // The rest of the line after the first word, trimmed, so "offer   TheElder " gives
            // "TheElder".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            bool needsPlayer = words[0] == "offer" || words[0] == "door" || words[0] == "kill" || words[0] == "portal";
            if (needsPlayer && _player == null) { Console.WriteLine("There is no local player here."); return; }
            switch (words[0])
            {
                case "day":
                    if (!_net.IsServer()) { Console.WriteLine("Only the server sets the day."); return; }
                    if (!int.TryParse(rest, out int day)) { Console.WriteLine("No day " + rest + "."); return; }
                    // The net time is whole days times the day length, so "day 3" sets it to three
                    // day lengths.
                    _net.SetNetTime(day * EnvMan.instance.m_dayLengthSec);
                    Console.WriteLine("[Game] Day " + rest + ".");
                    return;
                case "offer":
                    if (!_altars.TryGetValue(rest, out OfferingBowl bowl)) { Console.WriteLine("No altar for " + rest + "."); return; }
                    // An altar with item stands is used by interacting with it. Otherwise the boss
                    // item is handed to it directly.
                    if (bowl.m_useItemStands) bowl.Interact(_player, false, false);
                    else bowl.UseItem(_player, bowl.m_bossItem.m_itemData);
                    return;
                case "door":
                    _door.UseItem(_player, _door.m_keyItem.m_itemData);
                    return;
                case "kill":
                    Kill(words);
                    return;
                case "portal":
                    Portal(words.Skip(1));
                    return;
                case "screen":
                    // Texts drawn last frame, top to bottom and left to right. Those whose y
                    // rounds to the same pixel share one line.
                    foreach (var row in EngineLoop.Drawn.OrderBy(d => d.Key.y).ThenBy(d => d.Key.x).GroupBy(d => Mathf.RoundToInt(d.Key.y)))
                        Console.WriteLine("[Screen] " + string.Join(" | ", row.Select(d => d.Value.Replace("\n", " / "))));
                    return;
                case "click":
                    Click(rest);
                    return;
                case "type":
                    foreach (char c in rest) EngineLoop.Input(new Event { type = EventType.KeyDown, character = c });
                    return;
                case "key":
                    if (!Enum.TryParse(rest, true, out KeyCode key)) { Console.WriteLine("No key " + rest + "."); return; }
                    EngineLoop.Input(new Event { type = EventType.KeyDown, keyCode = key });
                    return;
            }
            // Words none of the cases handle go to the game's console, and are reported unknown
            // only if it refuses them too.
            if (!_console.TryRunCommand(line)) Console.WriteLine("Unknown command: " + words[0]);
        }

        // The boss (or Hildir's miniboss) dies beside the local player; the named players are its attackers.
        private void Kill(string[] words)
        {
            // A missing boss name compares as "", which matches no key.
            string[] boss = BossTable.FirstOrDefault(b => string.Equals(b[0], words.Length > 1 ? words[1] : "", StringComparison.OrdinalIgnoreCase));
            if (boss == null) { Console.WriteLine("No boss " + (words.Length > 1 ? words[1] : "") + "."); return; }
            var go = new GameObject(boss[1]);
            go.transform.position = _player.transform.position;
            Character character = go.AddComponent<Character>();
            character.m_name = boss[1];
            character.m_defeatSetGlobalKey = boss[3];
            ZDO zdo = go.AddComponent<ZNetView>().m_zdo = new ZDO(_net.GetUID());
            // Each extra word is an attacker, stored as a true flag under ZDOVars.s_attackers
            // followed by the player's name.
            foreach (string attacker in words.Skip(2)) zdo.Set(ZDOVars.s_attackers + attacker, true);
            character.OnDeath();
        }

        // Those items in the inventory: may it teleport, and which no-teleport markers the grid shows.
        private void Portal(IEnumerable<string> names)
        {
            var inventory = new Inventory(8);
            foreach (string name in names)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                // One unknown name ends the whole command before anything is printed.
                if (prefab == null) { Console.WriteLine("No item " + name + "."); return; }
                // The copy shares the prefab's shared data, so its teleport flag is the one Item
                // set.
                inventory.AddItem(new ItemDrop.ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab });
            }
            Console.WriteLine("[Portal] May teleport: " + (inventory.IsTeleportable() ? "yes" : "no"));
            _grid.UpdateInventory(inventory, _player, null);
            // Grid elements are counted row by row: index = y * width + x.
            var marked = inventory.GetAllItems().Where(item => _grid.m_elements[item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x].m_noteleport.enabled);
            Console.WriteLine("[Portal] No-teleport marker on: " + (marked.Any() ? string.Join(", ", marked.Select(item => item.m_dropPrefab.name)) : "none"));
        }

        // A click (mouse down and up) in the middle of the text drawn last frame that is, or else holds, TEXT.
        private static void Click(string text)
        {
            var drawn = EngineLoop.Drawn.OrderBy(d => d.Key.y).ThenBy(d => d.Key.x).ToList();
            // Exact matches come first, then texts that only contain TEXT. The topmost, leftmost
            // one of the first group present wins.
            var found = drawn.Where(d => d.Value.Trim() == text).Concat(drawn.Where(d => d.Value.Contains(text))).ToList();
            if (found.Count == 0) { Console.WriteLine("[Screen] Nothing shows '" + text + "'."); return; }
            Rect rect = found[0].Key;
            // The click lands in the centre of that text's rectangle.
            var at = new Vector2(rect.x + rect.width / 2f, rect.y + rect.height / 2f);
            EngineLoop.Input(new Event { type = EventType.MouseDown, mousePosition = at });
            EngineLoop.Input(new Event { type = EventType.MouseUp, mousePosition = at });
        }
    }
}
