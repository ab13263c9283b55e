// Stand-in for Valheim's game classes (assembly_valheim; the game is not rebuilt): the classes BossGate names,
// with the members it and the example call. Each does the plain vanilla thing and prints it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Minimal Valheim game classes whose actions print a line to the console in place of acting in a
/// world. Singletons are set in Awake, and ZoneSystem keeps global keys in a local set, passing a
/// new key to the server peer when not the server.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() { return UserID == 0 && ID == 0; }
}

public static class ZDOVars
{
    public static readonly string s_attackers = "attackers_";
}

public class ZDO
{
    private readonly long m_owner;
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public ZDO(long owner) { m_owner = owner; }

    public long GetOwner() { return m_owner; }
    public bool GetBool(string name, bool defaultValue = false) { return m_bools.TryGetValue(name, out bool value) ? value : defaultValue; }
    public void Set(string name, bool value) { m_bools[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.GetOwner() == ZNet.instance.GetUID(); }
    public ZDO GetZDO() { return m_zdo; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public class SharedData
        {
            public string m_name = "";
            public int m_toolTier;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public string m_defeatSetGlobalKey = "";

    // Vanilla: the death is announced and a boss's defeat key becomes a global key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        Console.WriteLine("[Game] " + m_name + " died.");
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<string> m_addUniqueKeyQueue = new List<string>();
    private static readonly List<Player> s_players = new List<Player>();
    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();

    private void Awake() { s_players.Add(this); }

    public string GetPlayerName() { return m_name; }
    /// <summary>
    /// Always false in this stub, unlike the game, where a dead player reports true.
    /// </summary>
    public bool IsDead() { return false; }
    public bool HaveUniqueKey(string name) { return m_uniqueKeys.Contains(name); }
    public void AddUniqueKey(string name) { m_uniqueKeys.Add(name); }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;

    public Inventory(int width) { m_width = width; }

    public void AddItem(ItemDrop.ItemData item)
    {
        item.m_gridPos = new Vector2i(m_inventory.Count % m_width, m_inventory.Count / m_width);
        m_inventory.Add(item);
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int GetWidth() { return m_width; }

    // Vanilla: one item that may not teleport keeps the whole inventory back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable()
    {
        return m_inventory.All(item => item.m_shared.m_teleportable);
    }
}

public class InventoryElement
{
    public Behaviour m_noteleport;
}

public class InventoryGrid : MonoBehaviour
{
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // Vanilla: one element per slot; the no-teleport marker shows on an item that may not teleport.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        while (m_elements.Count < items.Count) m_elements.Add(new InventoryElement { m_noteleport = new GameObject("noteleport").AddComponent<Behaviour>() });
        foreach (InventoryElement element in m_elements) element.m_noteleport.enabled = false;
        foreach (ItemDrop.ItemData item in items)
            m_elements[item.m_gridPos.y * m_inventory.GetWidth() + item.m_gridPos.x].m_noteleport.enabled = !item.m_shared.m_teleportable;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>
    /// Always false, and Hide does nothing here, whereas the game reports and closes its open
    /// inventory window.
    /// </summary>
    public static bool IsVisible() { return false; }
    public void Hide() { }
}

public class OfferingBowl : MonoBehaviour
{
    public ItemDrop m_bossItem;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;

    // Vanilla: the boss item is offered and the boss is summoned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useItemStands || m_bossItem == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            Console.WriteLine("[Game] The altar does not take " + item.m_shared.m_name + ".");
            return false;
        }
        return Spawn();
    }

    // Vanilla: an altar with item stands summons when the items stand on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && m_useItemStands && Spawn();
    }

    /// <summary>
    /// Only prints and returns true; the game's altar also takes the offered items and spawns the
    /// boss.
    /// </summary>
    private bool Spawn()
    {
        Console.WriteLine("[Game] " + m_bossPrefab.name + " is summoned.");
        return true;
    }
}

public class Door : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_keyItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_keyItem != null) { Console.WriteLine("[Game] " + m_name + " is locked."); return true; }
        return Open();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_keyItem != null && item.m_shared.m_name == m_keyItem.m_itemData.m_shared.m_name && Open();
    }

    private bool Open()
    {
        Console.WriteLine("[Game] " + m_name + " opens.");
        return true;
    }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Console.WriteLine("[Game] The world is loaded.");
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public List<string> GetGlobalKeys() { return m_globalKeys.ToList(); }

    // On a client the key goes to the server, which sends it to every client.
    public void SetGlobalKey(string name)
    {
        if (!ZNet.instance.IsServer())
        {
            ZNet.instance.GetServerPeer()?.m_rpc.Invoke("SetGlobalKey", name);
            return;
        }
        if (m_globalKeys.Add(name)) Console.WriteLine("[Game] Global key set: " + name);
        ZNet.instance.WorldChanged();
    }

    internal void SetGlobalKeys(List<string> keys)
    {
        m_globalKeys.Clear();
        m_globalKeys.UnionWith(keys);
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;

    private void Awake() { instance = this; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool silent = false)
    {
        Console.WriteLine("[" + type + "] " + text.Replace("\n", " / "));
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(item => string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
    }
}

public class Localization
{
    private static Localization s_instance;
    /// <summary>
    /// Never filled in this stub, so every "$token" comes back as "[token]"; the game loads words
    /// for the selected language.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public void SetLanguage(string language) { m_language = language; }
    public string GetSelectedLanguage() { return m_language; }

    // "$token" becomes the word this language holds, or "[token]" when it holds none.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith("$")) return text;
        string token = text.Substring(1);
        return m_words.TryGetValue(token, out string word) ? word : "[" + token + "]";
    }
}

public class Terminal
{
    public static bool m_cheat;
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
        public string[] Args;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            s_commands[command.ToLowerInvariant()] = this;
        }
    }

    /// <summary>
    /// Only devcommands is registered in this stub; the game registers many more commands.
    /// </summary>
    static Terminal()
    {
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public void AddString(string text) { Console.WriteLine(text); }

    /// <summary>Runs a console line; false when no command has that name.</summary>
    public bool TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !s_commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) return false;
        command.m_action(new ConsoleEventArgs { Context = this, Args = args });
        return true;
    }
}
