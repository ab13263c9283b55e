/*
 * Syncs a server's boss-gating settings to clients, vetoes offering-bowl and door use when
 * BossGatePlugin says a boss is still locked, loosens the portal item rule for items whose bosses
 * are defeated, and credits boss kills to each player as a per-world unique key. On every new
 * connection both sides register the config and ack RPCs. Once the server has a peer's info it
 * sends the package, and the client parses it into BossGatePlugin's Synced fields and acks. The
 * server's Tick then drops acked peers and can disconnect peers that never ack. PortalGate.Init
 * fills the item-to-boss table that MayTravel, the IsTeleportable postfix and the inventory-marker
 * postfix read, and it registers the minibosses' defeat keys that PlayerProgress accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BossGate
{
    /// <summary>
    /// The server sends one package per peer and keeps that peer in Pending until the same
    /// connection acks. Acks are keyed by ZRpc because the ack handler only receives the
    /// connection, not the peer.
    /// </summary>
    internal static class ConfigSync
    {
        /// <summary>
        /// Both RPC names are registered per connection on server and client, so both sides must
        /// use the same strings.
        /// </summary>
        private const string RpcConfig = "BossGate_Config";
        private const string RpcAck = "BossGate_Ack";
        /// <summary>
        /// The first int of every package; a client whose value differs drops the package and never
        /// acks.
        /// </summary>
        private const int Protocol = 1;
        /// <summary>
        /// Seconds, compared against differences of Time.time in Tick.
        /// </summary>
        private const float AckTimeout = 20f;
        /// <summary>
        /// Connections that have acked, pruned in Tick once their peer is gone.
        /// </summary>
        private static readonly HashSet<ZRpc> Acked = new HashSet<ZRpc>();
        /// <summary>
        /// Maps a peer to the Time.time of its first send; later sends keep that start time.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, float> Pending = new Dictionary<ZNetPeer, float>();

        public static void Register(ZNet znet, ZNetPeer peer)
        {
            if (znet == null || peer == null || peer.m_rpc == null) return;
            try
            {
                // Both handlers are registered on server and client alike; OnConfig does nothing
                // on the server, and OnAck only matters there.
                peer.m_rpc.Register<ZPackage>(RpcConfig, (connection, pkg) => OnConfig(connection, pkg));
                peer.m_rpc.Register<ZPackage>(RpcAck, (connection, pkg) => OnAck(connection));
                PanelAdmin.Register(peer);
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Could not register RPCs: " + e.Message);
            }

            // On a client, values left from an earlier server are reset, so HasServerConfig stays
            // false until OnConfig succeeds.
            if (!znet.IsServer())
            {
                BossGatePlugin.HasServerConfig = false;
                BossGatePlugin.SyncedPortalRule = false;
                BossGatePlugin.SyncedPreviousRule = false;
                BossGatePlugin.SyncedPerPlayer = false;
                BossGatePlugin.SyncedDays.Clear();
                BossGatePlugin.ServerPanelProtocol = 0;
            }
        }

        /// <summary>
        /// Linear search that maps a connection back to its peer; returns null when no peer uses
        /// that connection.
        /// </summary>
        public static ZNetPeer FindPeer(ZNet znet, ZRpc rpc)
        {
            if (znet == null || rpc == null) return null;
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (peer != null && peer.m_rpc == rpc) return peer;
            }
            return null;
        }

        /// <summary>
        /// Layout is protocol int, lock bool, boss count int, then one key string and day int per
        /// boss, then three bools and the panel protocol int. OnConfig reads in exactly this order,
        /// so both must change together.
        /// </summary>
        private static ZPackage Build()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(BossGatePlugin.LockAllBosses.Value);
            pkg.Write(BossGatePlugin.Bosses.Count);
            foreach (BossGatePlugin.BossInfo info in BossGatePlugin.Bosses)
            {
                pkg.Write(info.Key);
                pkg.Write(info.Day.Value);
            }
            pkg.Write(BossGatePlugin.PortalItemsRequireBossKill.Value);
            pkg.Write(BossGatePlugin.RequirePreviousBossDefeated.Value);
            pkg.Write(BossGatePlugin.PerPlayerProgress.Value);
            pkg.Write(PanelAdmin.Protocol);
            return pkg;
        }

        public static void SendTo(ZNetPeer peer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == null || peer.m_rpc == null) return;
            // A peer without a uid is not fully connected yet; the send is repeated once its peer info arrives.
            if (peer.m_uid == 0) return;
            try
            {
                peer.m_rpc.Invoke(RpcConfig, Build());
                // The timer starts only on the first send. For example, a send at 5 s and a
                // rebroadcast at 15 s still measure the timeout from 5 s, so the peer can be
                // kicked once Time.time passes 25 s.
                if (!Pending.ContainsKey(peer))
                {
                    Pending[peer] = Time.time;
                }
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Failed to send config: " + e.Message);
            }
        }

        public static void Broadcast()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Iterates over a copied list of the peers.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
            {
                SendTo(peer);
            }
        }

        // The fields after the boss list are optional, so a shorter package still reads and a
        // missing field keeps its default.
        private static bool TryReadBool(ZPackage pkg, out bool value)
        {
            // The out value is set before the try so it is assigned even when the read throws,
            // leaving false or 0 as the default.
            value = false;
            try { value = pkg.ReadBool(); return true; } catch { return false; }
        }

        private static bool TryReadInt(ZPackage pkg, out int value)
        {
            value = 0;
            try { value = pkg.ReadInt(); return true; } catch { return false; }
        }

        private static void OnConfig(ZRpc rpc, ZPackage pkg)
        {
            // Only clients apply a config; a server or a missing ZNet ignores the package.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            try
            {
                int protocol = pkg.ReadInt();
                // On a mismatch nothing is applied and no ack is sent, so a server that kicks
                // clients without the mod disconnects this client after the timeout.
                if (protocol != Protocol)
                {
                    BossGatePlugin.Log.LogWarning("BossGate protocol mismatch with the server.");
                    return;
                }
                bool serverLock = pkg.ReadBool();
                int count = pkg.ReadInt();
                // The old table is cleared first, so a boss the server does not list loses its
                // synced day. If reading the list throws, the table is left partly filled while
                // the other Synced fields keep their previous values.
                BossGatePlugin.SyncedDays.Clear();
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    int day = pkg.ReadInt();
                    // Days are limited to 0..9999; for example, -5 becomes 0 and 20000 becomes
                    // 9999.
                    BossGatePlugin.SyncedDays[key] = Mathf.Clamp(day, 0, 9999);
                }
                bool portal;
                bool previous = false;
                bool perPlayer = false;
                int panelProtocol = 0;
                // Reads stop at the first missing field. If the portal bool is absent, all three
                // rules stay false and the panel protocol stays 0. The panel int is read only
                // after all three bools were found.
                if (TryReadBool(pkg, out portal) && TryReadBool(pkg, out previous) && TryReadBool(pkg, out perPlayer))
                {
                    TryReadInt(pkg, out panelProtocol);
                }
                BossGatePlugin.SyncedPortalRule = portal;
                BossGatePlugin.SyncedPreviousRule = previous;
                BossGatePlugin.SyncedPerPlayer = perPlayer;
                BossGatePlugin.SyncedLock = serverLock;
                BossGatePlugin.ServerPanelProtocol = panelProtocol;
                BossGatePlugin.HasServerConfig = true;
                BossGatePlugin.Log.LogInfo("Received BossGate config from the server.");
                // The ack goes out only after the whole package parsed, and before the panel is
                // told about the new config.
                rpc.Invoke(RpcAck, new ZPackage());
                BossGatePanel.OnServerConfigReceived();
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Failed to read the server config: " + e.Message);
            }
        }

        private static void OnAck(ZRpc rpc)
        {
            // Any connection that sends the ack RPC is recorded; Tick is what consumes this set.
            Acked.Add(rpc);
        }

        // Looks for a ZNet Kick or Disconnect method taking a single ZNetPeer, and otherwise asks
        // the client to disconnect.
        private static void KickPeer(ZNet znet, ZNetPeer peer)
        {
            // All Kick methods are tried before any Disconnect method. The first one whose only
            // parameter is a ZNetPeer is invoked and ends the search.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (string name in new[] { "Kick", "Disconnect" })
            {
                foreach (MethodInfo m in typeof(ZNet).GetMethods(flags))
                {
                    if (!string.Equals(m.Name, name, StringComparison.Ordinal)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(ZNetPeer))
                    {
                        m.Invoke(znet, new object[] { peer });
                        return;
                    }
                }
            }
            // Fallback when neither method exists: invokes a "Disconnect" RPC with no arguments on
            // the peer's connection.
            peer.m_rpc?.Invoke("Disconnect");
        }

        /// <summary>
        /// Each call advances the ack bookkeeping. When this instance is not the server, both sets
        /// are emptied so state from an earlier hosted session does not carry over.
        /// </summary>
        public static void Tick()
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer())
            {
                Pending.Clear();
                Acked.Clear();
                return;
            }
            List<ZNetPeer> peers = znet.GetPeers();
            // Forgets acks from connections that no longer belong to any peer.
            Acked.RemoveWhere(r => !peers.Any(p => p.m_rpc == r));
            // Loops over a copy of the keys because entries are removed inside the loop.
            foreach (ZNetPeer peer in Pending.Keys.ToList())
            {
                if (!peers.Contains(peer))
                {
                    Pending.Remove(peer);
                    continue;
                }
                if (Acked.Contains(peer.m_rpc))
                {
                    Pending.Remove(peer);
                    continue;
                }
                // A peer sent the config at 100 s and still without an ack at 120.5 s has waited
                // 20.5 s, more than 20, and is disconnected. With kicking off, the peer stays
                // pending until it acks or leaves.
                if (BossGatePlugin.KickClientsWithoutMod.Value && Time.time - Pending[peer] > AckTimeout)
                {
                    BossGatePlugin.Log.LogInfo("Disconnecting a player who does not run BossGate (uid " + peer.m_uid + ").");
                    // The entry is removed before the kick so a failing kick is logged once rather
                    // than retried every tick.
                    Pending.Remove(peer);
                    try { KickPeer(znet, peer); }
                    catch (Exception e) { BossGatePlugin.Log.LogWarning("Could not disconnect the player: " + e.Message); }
                }
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal class ZNet_OnNewConnection_Patch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            // Runs after every new connection on both server and client, so the RPCs exist before
            // any config is sent.
            ConfigSync.Register(__instance, peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal class ZNet_RPC_PeerInfo_Patch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // The send happens here because SendTo skips peers whose uid is still 0, and peer info
            // is what supplies it.
            try
            {
                if (__instance == null || rpc == null || !__instance.IsServer()) return;
                ZNetPeer newPeer = ConfigSync.FindPeer(__instance, rpc);
                if (newPeer != null)
                {
                    ConfigSync.SendTo(newPeer);
                }
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("PeerInfo patch error: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
    internal class OfferingBowl_UseItem_Patch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Only the bowl's own boss item is checked; any other item falls through to the
                // game's UseItem.
                if (item == null || __instance.m_bossItem == null) return true;
                if (item.m_shared.m_name != __instance.m_bossItem.m_itemData.m_shared.m_name) return true;
                if (BossGatePlugin.IsBlocked(__instance, user))
                {
                    // Returning false skips the original method, and __result true reports the use
                    // as handled.
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("UseItem patch error: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "Interact")]
    internal class OfferingBowl_Interact_Patch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result)
        {
            try
            {
                // Hold interactions and bowls that do not use item stands are left to the game.
                if (hold) return true;
                if (!__instance.m_useItemStands) return true;
                if (BossGatePlugin.IsBlocked(__instance, user))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Interact patch error: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal class Door_Interact_Patch
    {
        private static bool Prefix(Door __instance, Humanoid __0, bool __1, ref bool __result)
        {
            try
            {
                // __0 is the interacting Humanoid and __1 the hold flag, bound by position; holds
                // pass through unchecked.
                if (__1) return true;
                if (BossGatePlugin.IsBlockedDoor(__instance, __0))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Door.Interact patch error: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "UseItem")]
    internal class Door_UseItem_Patch
    {
        private static bool Prefix(Door __instance, Humanoid __0, ref bool __result)
        {
            try
            {
                // Unlike Interact there is no hold flag here, so every item use on the door is
                // checked. On any exception the patch falls back to the game's method.
                if (BossGatePlugin.IsBlockedDoor(__instance, __0))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Door.UseItem patch error: " + e.Message);
            }
            return true;
        }
    }

    internal static class PortalGate
    {
        /// <summary>
        /// Set after the first logged error, so later errors in the portal code are silent.
        /// </summary>
        private static bool _errorLogged;

        // Items at or above this tool tier never pass a portal.
        private const int AlwaysBlockedToolTier = 1000;
        /// <summary>
        /// Maps a lowercased item id to the bosses that must all be defeated before it may travel.
        /// </summary>
        private static readonly Dictionary<string, BossGatePlugin.BossInfo[]> ItemRequirements =
            new Dictionary<string, BossGatePlugin.BossInfo[]>();
        /// <summary>
        /// Keyed by the shared item data object, so all stacks of one item type share an entry.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> IdCache =
            new Dictionary<ItemDrop.ItemData.SharedData, string>();

        /// <summary>
        /// One entry per Map call that found all of its bosses, in the order Init made them.
        /// </summary>
        internal static readonly List<Group> Groups = new List<Group>();

        internal sealed class Group
        {
            public BossGatePlugin.BossInfo[] Required;
            public string[] ItemIds;
        }

        /// <summary>
        /// Each call appends to Groups and overwrites ItemRequirements entries. It must run before
        /// MayTravel can allow any item, because an empty table allows none.
        /// </summary>
        internal static void Init()
        {
            // Order follows progression, so if an item belongs to two bosses the later one wins.
            BossGatePlugin.BossInfo elder = Boss("TheElder");
            BossGatePlugin.BossInfo moder = Boss("Moder");
            BossGatePlugin.BossInfo yagluth = Boss("Yagluth");

            Map(new[] { elder }, "copper", "copperore", "copperscrap", "tin", "tinore", "bronze", "bronzescrap");
            Map(new[] { Boss("Bonemass") }, "iron", "ironore", "ironscrap", "ironpit");
            Map(new[] { moder }, "silver", "silverore", "dragonegg");
            Map(new[] { yagluth }, "blackmetal", "blackmetalscrap");
            Map(new[] { Boss("TheQueen") }, "mechanicalspring", "dvergrneedle");
            Map(new[] { Boss("Fader") }, "flametal", "flametalore", "flametalnew", "flametalorenew", "charredcogwheel");
            Map(new[] { Boss("Kall") }, "gold", "goldore");

            // Hildir's chests need both the miniboss and the main boss of the same stage.
            Map(new[] { Miniboss("Brenna", "bosshildir1"), elder }, "chest_hildir1");
            Map(new[] { Miniboss("Geirrhafa", "bosshildir2"), moder }, "chest_hildir2");
            Map(new[] { Miniboss("Zil & Thungr", "bosshildir3"), yagluth }, "chest_hildir3");
        }

        private static BossGatePlugin.BossInfo Boss(string key)
        {
            // Returns null when no boss has that key; Map then skips the whole mapping.
            return BossGatePlugin.Bosses.Find(b => b.Key == key);
        }

        // Minibosses are not in Bosses, so they get a bare entry without hints; their defeat key is
        // tracked for personal progress.
        private static BossGatePlugin.BossInfo Miniboss(string name, string defeatKey)
        {
            // Registering the key here lets CreditKill and OnCredit accept kills of this miniboss.
            PlayerProgress.Track(new[] { defeatKey });
            return new BossGatePlugin.BossInfo
            {
                Key = name,
                FallbackName = name,
                PrefabHints = BossGatePlugin.NoHints,
                LocTokens = BossGatePlugin.NoHints,
                ItemHints = BossGatePlugin.NoHints,
                DefeatKeys = new[] { defeatKey }
            };
        }

        private static void Map(BossGatePlugin.BossInfo[] required, params string[] itemIds)
        {
            if (Array.IndexOf(required, null) >= 0) return; // boss not present in this game version
            foreach (string itemId in itemIds)
            {
                // A later Map for the same id replaces the earlier requirement.
                ItemRequirements[itemId] = required;
            }
            Groups.Add(new Group { Required = required, ItemIds = itemIds });
        }

        // True when the portal rule is on and every item in the inventory may travel.
        internal static bool AllowsAll(Inventory inventory)
        {
            // Returns false when the rule is off, so the IsTeleportable postfix keeps the game's
            // answer.
            if (inventory == null || !BossGatePlugin.EffectivePortalRule()) return false;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                if (!MayTravel(items[i])) return false;
            }
            return true;
        }

        internal static bool MayTravel(ItemDrop.ItemData item)
        {
            // Checks in order: null data passes, tier 1000 or more always fails even for
            // teleportable items, teleportable items pass, and anything else needs a known id
            // whose bosses are all defeated. An unknown id fails.
            if (item == null || item.m_shared == null) return true;
            if (item.m_shared.m_toolTier >= AlwaysBlockedToolTier) return false;
            if (item.m_shared.m_teleportable) return true; // the game or another mod already allows it
            return ItemRequirements.TryGetValue(IdOf(item), out BossGatePlugin.BossInfo[] required) &&
                   required.All(BossGatePlugin.IsBossDefeated);
        }

        // Memoised per shared item data, since it is called for every carried item.
        private static string IdOf(ItemDrop.ItemData item)
        {
            // Examples: prefab "IronOre(Clone)" gives "ironore"; with no prefab, name
            // "$item_copper" gives "copper". A '(' at index 0 is kept because only positions above
            // 0 cut.
            if (IdCache.TryGetValue(item.m_shared, out string cached)) return cached;

            string id = "";
            GameObject prefab = item.m_dropPrefab;
            if (prefab != null)
            {
                id = prefab.name;
            }
            else if (!string.IsNullOrEmpty(item.m_shared.m_name))
            {
                id = item.m_shared.m_name;
                if (id.StartsWith("$item_", StringComparison.OrdinalIgnoreCase))
                {
                    id = id.Substring(6);
                }
            }
            // Drop a suffix in parentheses, such as "(Clone)".
            int variant = id.IndexOf('(');
            if (variant > 0)
            {
                id = id.Substring(0, variant);
            }
            id = id.Trim().ToLowerInvariant();

            // Only ids taken from a prefab are cached.
            if (id.Length > 0 && prefab != null)
            {
                IdCache[item.m_shared] = id;
            }
            return id;
        }

        internal static void ReportOnce(Exception e)
        {
            // Only the first error of the process is logged; every later one is dropped.
            if (_errorLogged) return;
            _errorLogged = true;
            BossGatePlugin.Log.LogWarning("Portal rule error (vanilla portal behaviour is kept): " + e.Message);
        }
    }

    // Valheim's whole-portal rule. Postfix: if vanilla would already allow the portal, leave it alone.
    [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
    internal class Inventory_IsTeleportable_Patch
    {
        /// <summary>
        /// High priority makes this postfix run before postfixes of lower priority.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            // A true result from the game or an earlier patch is never overridden.
            if (__result) return;
            try
            {
                if (PortalGate.AllowsAll(__instance))
                {
                    __result = true;
                }
            }
            catch (Exception e)
            {
                PortalGate.ReportOnce(e);
            }
        }
    }

    // Personal progress: boss kills are credited to each player as a per-world unique key.
    internal static class PlayerProgress
    {
        /// <summary>
        /// Case-insensitive, so kill keys match regardless of letter case.
        /// </summary>
        internal static readonly HashSet<string> TrackedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private const string RpcCredit = "BossGate_Credit";
        private const float NearbyRange = 40f; // around the defeated boss, covers sharing a boss kill

        /// <summary>
        /// Both buffers are reused and cleared on each CreditKill.
        /// </summary>
        private static readonly List<Player> _nearby = new List<Player>();
        private static readonly HashSet<long> _targets = new HashSet<long>();
        /// <summary>
        /// Caches world keys to personal keys, valid only for the world in _personalKeysWorld.
        /// </summary>
        private static readonly Dictionary<string, string> _personalKeys = new Dictionary<string, string>();
        private static long _personalKeysWorld;
        private static bool _errorLogged;

        internal static void Track(string[] defeatKeys)
        {
            foreach (string key in defeatKeys)
            {
                TrackedKeys.Add(key);
            }
        }

        internal static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(RpcCredit, OnCredit);
        }

        private static long CurrentWorld()
        {
            // 0 means no world is known, either without a ZNet or when the call throws.
            try { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// For world 12345 and key "bosshildir1" the result is "bossgate_12345_bosshildir1". The
        /// cache is cleared when the world id changes, and null is returned while it is 0.
        /// </summary>
        private static string PersonalKey(string worldKey)
        {
            long world = CurrentWorld();
            if (world == 0) return null;
            if (world != _personalKeysWorld)
            {
                _personalKeys.Clear();
                _personalKeysWorld = world;
            }
            if (!_personalKeys.TryGetValue(worldKey, out string personal))
            {
                personal = "bossgate_" + world + "_" + worldKey.ToLowerInvariant();
                _personalKeys[worldKey] = personal;
            }
            return personal;
        }

        internal static bool HasCredit(BossGatePlugin.BossInfo boss)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // Any one of the boss's defeat keys is enough credit.
            foreach (string key in boss.DefeatKeys)
            {
                string personal = PersonalKey(key);
                if (personal != null && player.HaveUniqueKey(personal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Called for every character death; only characters whose defeat key is tracked go
        /// further.
        /// </summary>
        internal static void CreditKill(Character character)
        {
            if (character == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            string key = character.m_defeatSetGlobalKey;
            if (string.IsNullOrEmpty(key) || !TrackedKeys.Contains(key)) return;

            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return; // only the owner credits the kill

            _targets.Clear();
            // Players recorded as attackers on the boss's ZDO.
            ZDO zdo = view.GetZDO();
            // Attackers are stored on the boss ZDO as one bool per player name under the
            // s_attackers prefix. A match adds the UserID of that player's character ZDOID.
            string stem = ZDOVars.s_attackers + "";
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                ZDOID id = info.m_characterID;
                if (!id.IsNone() && zdo.GetBool(stem + info.m_name))
                {
                    _targets.Add(id.UserID);
                }
            }

            _nearby.Clear();
            // Players within 40 m are added by the owner id of their ZDO, which also catches
            // helpers missing from the attacker flags.
            Player.GetPlayersInRange(character.transform.position, NearbyRange, _nearby);
            for (int i = 0; i < _nearby.Count; i++)
            {
                ZNetView peerView = _nearby[i] != null ? _nearby[i].GetComponent<ZNetView>() : null;
                if (peerView != null && peerView.IsValid())
                {
                    _targets.Add(peerView.GetZDO().GetOwner());
                }
            }

            // The set removes duplicates from both sources, and 0 ids are skipped.
            foreach (long target in _targets)
            {
                if (target != 0) ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcCredit, key);
            }
        }

        private static void OnCredit(long sender, string key)
        {
            // The receiver also checks its own tracked set, so it accepts only keys it registered
            // itself.
            if (string.IsNullOrEmpty(key) || !TrackedKeys.Contains(key)) return;
            string personal = PersonalKey(key);
            if (personal == null) return;
            // No local player yet: queue the key, unless this is a dedicated server.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                if (ZNet.instance != null && !ZNet.instance.IsDedicated() &&
                    !Player.m_addUniqueKeyQueue.Contains(personal)) Player.m_addUniqueKeyQueue.Add(personal);
                return;
            }
            // The check avoids adding a key twice and repeating the log line on a second credit.
            if (!player.HaveUniqueKey(personal))
            {
                player.AddUniqueKey(personal);
                BossGatePlugin.Log.LogInfo("Personal progress: credited with '" + key + "' in this world.");
            }
        }

        internal static void ReportOnce(Exception e)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            BossGatePlugin.Log.LogWarning("Personal progress error: " + e.Message);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal class Game_Start_Patch
    {
        private static void Postfix()
        {
            // The routed RPC is registered at each game start; errors go to the shared one-time
            // log.
            try { PlayerProgress.RegisterRpc(); }
            catch (Exception e) { PlayerProgress.ReportOnce(e); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal class Character_OnDeath_Patch
    {
        private static void Prefix(Character __instance)
        {
            // As a prefix it credits the kill before the game's own death handling runs.
            try { PlayerProgress.CreditKill(__instance); }
            catch (Exception e) { PlayerProgress.ReportOnce(e); }
        }
    }

    // Hide the no-teleport marker on items that the portal rule lets travel.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal class InventoryGrid_UpdateGui_Patch
    {
        /// <summary>
        /// Either field is null when the game lacks it, and then the postfix does nothing.
        /// </summary>
        private static readonly FieldInfo ElementsField =
            AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo NoTeleportField =
            AccessTools.Field(typeof(InventoryElement), "m_noteleport");

        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                if (ElementsField == null || NoTeleportField == null || !BossGatePlugin.EffectivePortalRule()) return;
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return;
                if (!(ElementsField.GetValue(__instance) is List<InventoryElement> elements)) return;
                int width = inventory.GetWidth();
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_shared == null) continue;
                    if (item.m_shared.m_teleportable) continue;
                    if (!PortalGate.MayTravel(item)) continue;
                    // Elements are read as row-major; with width 8, grid position (3,2) gives
                    // index 2*8+3 = 19.
                    int index = item.m_gridPos.y * width + item.m_gridPos.x;
                    if (index < 0 || index >= elements.Count || elements[index] == null) continue;
                    // Only an enabled Behaviour marker is hidden; items the game already marks
                    // teleportable were skipped above.
                    if (NoTeleportField.GetValue(elements[index]) is Behaviour marker && marker.enabled)
                    {
                        marker.enabled = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors here share PlayerProgress's one-time flag, so at most one of its errors
                // is ever logged.
                PlayerProgress.ReportOnce(e);
            }
        }
    }
}
