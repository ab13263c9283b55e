/*
 * Carries the settings panel's request and answer between client and server over peer RPCs, and
 * makes the server-side changes they ask for. A client's Send writes a ZPackage with protocol,
 * request id and op, plus section/key/value triples for a set. On the server, OnRequest
 * rate-limits per peer, checks the protocol and the admin list, and has ReadChanges parse and
 * validate everything before Apply or Reload runs. Reply returns a status, a message and
 * optionally every panel entry's current value, which OnResult turns into a dictionary for the
 * panel. Apply and Reload both raise the shared Applying flag, restore the file's SaveOnConfigSet
 * flag, then broadcast and notify the panel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BossGate
{
    /// <summary>
    /// Server side of the in-game settings panel (<see cref="BossGatePanel"/>).
    ///
    /// The server checks its admin list on every request and answers anyone not on it with "not an admin".
    /// A change sets the same config entries an admin editing the .cfg file would, writes the .cfg file,
    /// and pushes the new values out to the connected clients with the config broadcast.
    /// </summary>
    internal static class PanelAdmin
    {
        // 1 = the request/answer handshake described below. Bump it only when the message formats change.
        internal const int Protocol = 1;

        // Both messages are ZPackages carried by each peer's RPC object.
        private const string RequestRpc = "BossGate_PanelRequest"; // client -> server: what to do
        private const string ResultRpc = "BossGate_PanelResult"; // server -> client: ok / why not, plus values

        /// <summary>
        /// Op codes travel as the third int of both request and answer, after protocol and request
        /// id; the answer echoes the request's op unchanged.
        /// </summary>
        internal const int OpSet = 1; // set the listed values and save the .cfg file
        internal const int OpReload = 2; // read the .cfg file again and apply it (the panel's Reload button)
        internal const int OpRead = 3; // read only: the answer carries the server's current values

        /// <summary>
        /// Written into the answer: NotAdmin never carries values, Invalid carries them for
        /// rejected changes but not for an unknown op, and Ok and Failed always carry them.
        /// </summary>
        internal const int StatusOk = 0;
        internal const int StatusNotAdmin = 1;
        internal const int StatusInvalid = 2;
        internal const int StatusFailed = 3;

        /// <summary>
        /// Also caps each serialized value's length in ReadChanges and the section/key text echoed
        /// in errors, so a 65-character value is refused as not valid.
        /// </summary>
        private const int MaxChanges = 64;
        /// <summary>
        /// Requests from one peer closer together than this are dropped with no answer at all, e.g.
        /// a second request 0.1 s after the first.
        /// </summary>
        private const float MinSecondsBetweenRequests = 0.25f; // a modded box spamming the server

        // What the panel lets an admin see and change: the listed server settings and one day number per
        // boss. Rebuilt whenever the list is empty.
        private static List<ConfigEntryBase> _entries;

        // True while a change applied by this class is being written (the .cfg file included), so the panel
        // does not hear its own change back as "someone else changed the settings".
        internal static bool Applying;

        // ---- the settings the panel may change -------------------------------------------------------------

        internal static List<ConfigEntryBase> Entries()
        {
            // An empty list counts as unbuilt, so a build that found no bound entries is tried
            // again on the next call.
            if (_entries == null || _entries.Count == 0)
            {
                List<ConfigEntryBase> list = new List<ConfigEntryBase>();
                AddEntry(list, BossGatePlugin.LockAllBosses);
                AddEntry(list, BossGatePlugin.KickClientsWithoutMod);
                AddEntry(list, BossGatePlugin.RequirePreviousBossDefeated);
                AddEntry(list, BossGatePlugin.PerPlayerProgress);
                AddEntry(list, BossGatePlugin.PortalItemsRequireBossKill);
                // Boss day entries follow the five global settings; this order is the order Reply
                // writes values in.
                foreach (BossGatePlugin.BossInfo boss in BossGatePlugin.Bosses)
                {
                    AddEntry(list, boss.Day);
                }
                _entries = list;
            }
            return _entries;
        }

        private static void AddEntry(List<ConfigEntryBase> list, ConfigEntryBase entry)
        {
            // Null entries are skipped and duplicates collapse, so an entry reachable twice
            // appears once in lookups and replies.
            if (entry != null && !list.Contains(entry))
            {
                list.Add(entry);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on both names, and only against Entries(), so a request
        /// cannot reach any config entry outside the panel's list; empty names return null at once.
        /// </summary>
        internal static ConfigEntryBase Find(string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (ConfigEntryBase entry in Entries())
            {
                if (entry.Definition.Section == section && entry.Definition.Key == key)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// The runtime type must equal SettingType exactly, so an int for a float entry fails; then
        /// the entry's AcceptableValues, if any, must accept it. reason stays null on success.
        /// </summary>
        internal static bool CheckValue(ConfigEntryBase entry, object value, out string reason)
        {
            reason = null;
            if (entry == null || value == null || value.GetType() != entry.SettingType)
            {
                reason = "wrong type";
                return false;
            }
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable != null && !acceptable.IsValid(value))
            {
                reason = "outside the allowed range";
                return false;
            }
            return true;
        }

        // Applies and saves a set of changes; clients receive the new values through the broadcast just
        // afterwards, exactly once.
        internal static bool Apply(List<KeyValuePair<ConfigEntryBase, object>> changes, string who, out string error)
        {
            error = null;
            ConfigFile cfg = BossGatePlugin.Cfg;
            if (cfg == null || changes == null)
            {
                error = "the settings are not loaded";
                return false;
            }
            StringBuilder sb = new StringBuilder();
            int changed = 0;
            // Saving is suppressed so each BoxedValue assignment does not write the file on its
            // own; one Save follows the loop, and the finally restores the flag and clears
            // Applying even if a setter throws.
            bool savedFlag = cfg.SaveOnConfigSet;
            Applying = true;
            try
            {
                cfg.SaveOnConfigSet = false;
                foreach (KeyValuePair<ConfigEntryBase, object> change in changes)
                {
                    ConfigEntryBase entry = change.Key;
                    if (entry == null)
                    {
                        continue;
                    }
                    // Change detection compares serialized text: setting a day from 5 to 5 gives
                    // "5" -> "5", is not counted, and if nothing counts the method returns true
                    // without saving, logging or broadcasting.
                    string before = entry.GetSerializedValue();
                    entry.BoxedValue = change.Value; // the normal setter: validates against the bounds, raises SettingChanged
                    string after = entry.GetSerializedValue();
                    if (!string.Equals(before, after, StringComparison.Ordinal))
                    {
                        changed++;
                        sb.Append("\n  [").Append(entry.Definition.Section).Append("] ").Append(entry.Definition.Key)
                          .Append(": ").Append(before).Append(" -> ").Append(after);
                    }
                }
            }
            finally
            {
                cfg.SaveOnConfigSet = savedFlag;
                Applying = false;
            }

            if (changed == 0)
            {
                return true; // nothing actually changed
            }
            // A failed write does not stop the log, broadcast and panel refresh below, since the
            // values are already live in memory; only the false return and the error report it.
            try
            {
                cfg.Save();
            }
            catch (Exception e)
            {
                error = "the new values are in effect, but the .cfg file could not be written (" + e.Message + ")";
                BossGatePlugin.Log.LogWarning("Settings panel: " + error);
            }
            BossGatePlugin.Log.LogInfo("Settings changed from the in-game panel by " + who + " (" + changed + " setting(s)):" + sb);
            // Reached only when at least one value changed, so connected clients get one broadcast
            // per effective request.
            ConfigSync.Broadcast();
            BossGatePanel.OnValuesChanged();
            return error == null;
        }

        // Reads the .cfg file again (an admin editing it by hand while the server runs); this is what the
        // panel's Reload button does.
        internal static bool Reload(string who, out string error)
        {
            error = null;
            ConfigFile cfg = BossGatePlugin.Cfg;
            if (cfg == null)
            {
                error = "the settings are not loaded";
                return false;
            }
            // Same save suppression as Apply; unlike Apply, a successful read always broadcasts,
            // even if the file held the same values.
            bool savedFlag = cfg.SaveOnConfigSet;
            Applying = true;
            try
            {
                cfg.SaveOnConfigSet = false; // Reload() must not write the file back
                cfg.Reload();
            }
            catch (Exception e)
            {
                // The finally still restores the flag and clears Applying, and nothing is
                // broadcast after a failed read.
                error = "the .cfg file could not be read (" + e.Message + ")";
                BossGatePlugin.Log.LogWarning("Settings panel: " + error);
                return false;
            }
            finally
            {
                cfg.SaveOnConfigSet = savedFlag;
                Applying = false;
            }
            BossGatePlugin.Log.LogInfo("The .cfg file was read again from the in-game panel by " + who + " and applied.");
            ConfigSync.Broadcast();
            BossGatePanel.OnValuesChanged();
            return true;
        }

        // ---- transport -------------------------------------------------------------------------------------

        // Called for every connecting peer.
        internal static void Register(ZNetPeer peer)
        {
            // Both handlers go on every peer; OnRequest does nothing unless this machine is the
            // server and OnResult does nothing if it is, so one registration serves either role.
            if (peer == null || peer.m_rpc == null)
            {
                return;
            }
            // The closure captures the peer, which OnRequest uses as the rate-limit key and as the
            // reply target.
            peer.m_rpc.Register<ZPackage>(RequestRpc, (ZRpc connection, ZPackage pkg) =>
            {
                OnRequest(peer, connection, pkg);
            });
            peer.m_rpc.Register<ZPackage>(ResultRpc, (ZRpc connection, ZPackage pkg) =>
            {
                OnResult(pkg);
            });
        }

        private static void OnRequest(ZNetPeer peer, ZRpc connection, ZPackage pkg)
        {
            // These start at 0 so the catch below knows whether an id and op were read; answerable
            // turns true only once the header has been parsed.
            int requestId = 0;
            int op = 0;
            bool answerable = false;
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || peer == null || pkg == null)
                {
                    return;
                }
                // Unscaled time keeps the spacing independent of Time.timeScale.
                float now = Time.unscaledTime;
                float last;
                if (_lastRequest.TryGetValue(peer, out last) && now - last < MinSecondsBetweenRequests)
                {
                    return;
                }
                // Clearing forgets every peer's last time at once, so each may send its next
                // request without waiting.
                if (_lastRequest.Count > 256)
                {
                    _lastRequest.Clear(); // bounded; a peer that left remains until then
                }
                // Recorded before the protocol check, so even a dropped or malformed request
                // counts toward the spacing.
                _lastRequest[peer] = now;

                // A different protocol number is dropped silently, since the rest of its layout is
                // unknown and no answer can be built.
                if (pkg.ReadInt() != Protocol)
                {
                    return;
                }
                requestId = pkg.ReadInt();
                op = pkg.ReadInt();
                answerable = true;
                string host = HostOf(connection, peer);
                string name = PlayerName(peer);
                // Admin rights are checked by the socket's host name; a host that cannot be found
                // counts as not an admin, and every op, reads included, needs admin.
                if (string.IsNullOrEmpty(host) || !net.IsAdmin(host))
                {
                    if (op != OpRead) // plenty of modded boxes have the panel code but no admin: do not log every panel open
                    {
                        BossGatePlugin.Log.LogWarning("Settings panel: '" + name + "' (" + (host ?? "?") + ") tried to change the settings but is not in the server's admin list; refused.");
                    }
                    // Non-admins get no values, so a read reveals nothing of the settings.
                    Reply(peer, requestId, op, StatusNotAdmin, "not an admin", false);
                    return;
                }
                string who = "'" + name + "' (" + host + ")";

                switch (op)
                {
                    case OpSet:
                    {
                        List<KeyValuePair<ConfigEntryBase, object>> changes;
                        string error;
                        // Every change is parsed and checked before any is applied, so one bad
                        // triple rejects the whole request and nothing changes.
                        if (!ReadChanges(pkg, out changes, out error))
                        {
                            BossGatePlugin.Log.LogWarning("Settings panel: refused a change from " + who + ": " + error);
                            Reply(peer, requestId, op, StatusInvalid, error, true);
                            return;
                        }
                        string applyError;
                        bool ok = Apply(changes, who, out applyError);
                        // StatusFailed covers both unloaded settings and a failed file write; in
                        // the latter case the new values are already in effect and are sent back.
                        Reply(peer, requestId, op, ok ? StatusOk : StatusFailed, applyError ?? "", true);
                        return;
                    }
                    case OpReload:
                    {
                        string reloadError;
                        bool ok = Reload(who, out reloadError);
                        Reply(peer, requestId, op, ok ? StatusOk : StatusFailed, reloadError ?? "", true);
                        return;
                    }
                    // A read answers with every panel entry's current serialized value.
                    case OpRead:
                        Reply(peer, requestId, op, StatusOk, "", true);
                        return;
                    default:
                        // Unknown ops are neither logged nor answered with values.
                        Reply(peer, requestId, op, StatusInvalid, "unknown request", false);
                        return;
                }
            }
            catch (Exception e)
            {
                // At most one warning per 10 seconds across all peers; _lastErrorLogAt starts at
                // -100, so the first error is logged.
                if (Time.unscaledTime - _lastErrorLogAt > 10f) // a peer error: the rest of the ship keeps sailing
                {
                    _lastErrorLogAt = Time.unscaledTime;
                    BossGatePlugin.Log.LogWarning("Settings panel: a request from '" + PlayerName(peer) + "' could not be processed: " + e.Message);
                }
                if (answerable)
                {
                    // The fallback reply is itself wrapped so a failing send cannot escape the RPC
                    // handler.
                    try
                    {
                        Reply(peer, requestId, op, StatusFailed, "the server could not read the request", false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Reads a count, then count triples of section, key and serialized string; a count of 0 or
        /// 65 is refused before any triple is read.
        /// </summary>
        private static bool ReadChanges(ZPackage pkg, out List<KeyValuePair<ConfigEntryBase, object>> changes, out string error)
        {
            changes = new List<KeyValuePair<ConfigEntryBase, object>>();
            error = null;
            int count = pkg.ReadInt();
            if (count < 1 || count > MaxChanges)
            {
                error = "bad number of changes";
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                string section = pkg.ReadString();
                string key = pkg.ReadString();
                string serialized = pkg.ReadString();
                ConfigEntryBase entry = Find(section, key);
                if (entry == null)
                {
                    // Names from the wire lose control characters and are cut to MaxChanges before
                    // entering the error, which is both logged and sent back.
                    error = "'" + Clean(section, MaxChanges) + "/" + Clean(key, MaxChanges) + "' is not a BossGate setting";
                    return false;
                }
                // The same conversion the .cfg file parsing uses, so the wire value is exactly the value
                // serialized into the file.
                object typed = null;
                try
                {
                    // A null value or one longer than MaxChanges stays null, and so does one whose
                    // conversion throws; both are reported as not a valid type.
                    if (serialized != null && serialized.Length <= MaxChanges)
                    {
                        typed = TomlTypeConverter.ConvertToValue(serialized, entry.SettingType);
                    }
                }
                catch
                {
                    typed = null;
                }
                string reason;
                // A converted value still goes through CheckValue, so a number beyond an entry's
                // allowed range is refused with "outside the allowed range".
                if (typed == null)
                {
                    reason = "not a valid " + entry.SettingType.Name;
                }
                else if (CheckValue(entry, typed, out reason))
                {
                    changes.Add(new KeyValuePair<ConfigEntryBase, object>(entry, typed));
                    continue;
                }
                error = "[" + Clean(section, MaxChanges) + "] " + Clean(key, MaxChanges) + ": " + reason;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Layout mirrors the request header: protocol, request id, op, status, message, then a
        /// count and that many section/key/value triples; the count is 0 when withValues is false.
        /// </summary>
        private static void Reply(ZNetPeer peer, int requestId, int op, int status, string message, bool withValues)
        {
            if (peer == null || peer.m_rpc == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(op);
            pkg.Write(status);
            pkg.Write(message ?? "");
            // Values go out in Entries() order, serialized by each entry itself, the same text the
            // .cfg file holds.
            List<ConfigEntryBase> entries = withValues ? Entries() : new List<ConfigEntryBase>();
            pkg.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            peer.m_rpc.Invoke(ResultRpc, new object[] { pkg });
        }

        // ---- client side (builds and sends the request) ----------------------------------------------------

        // Sends the request to the server through the server peer's RPC object; answers come back through
        // ResultRpc (registered here on demand).
        internal static bool Send(int op, List<KeyValuePair<ConfigEntryBase, object>> changes, out int requestId)
        {
            requestId = 0;
            try
            {
                ZNet net = ZNet.instance;
                // Refuses on the server itself and when the server announced a lower panel
                // protocol, so no request goes out that the server would drop.
                if (net == null || net.IsServer() || BossGatePlugin.ServerPanelProtocol < Protocol)
                {
                    return false;
                }
                ZNetPeer server = net.GetServerPeer();
                if (server == null || server.m_rpc == null)
                {
                    return false;
                }
                // Registered just before the request goes out, so the answer has a handler when it
                // arrives.
                server.m_rpc.Register<ZPackage>(ResultRpc, (ZRpc connection, ZPackage answer) =>
                {
                    OnResult(answer);
                });

                ZPackage pkg = new ZPackage();
                pkg.Write(Protocol);
                // Ids start at 1 and grow per send on this machine; the server echoes them back so
                // an answer can be matched to its request.
                requestId = _nextRequestId++;
                pkg.Write(requestId);
                pkg.Write(op);
                // Only a set carries a payload; reload and read send just the header. A null
                // change list writes a count of 0, which the server refuses as a bad number of
                // changes.
                if (op == OpSet)
                {
                    int count = changes == null ? 0 : changes.Count;
                    pkg.Write(count);
                    for (int i = 0; i < count; i++)
                    {
                        ConfigEntryBase entry = changes[i].Key;
                        pkg.Write(entry.Definition.Section);
                        pkg.Write(entry.Definition.Key);
                        // Converted with the same TOML converter the server parses with in
                        // ReadChanges, so the text round-trips into the entry's type.
                        pkg.Write(TomlTypeConverter.ConvertToString(changes[i].Value, entry.SettingType));
                    }
                }
                server.m_rpc.Invoke(RequestRpc, new object[] { pkg });
                return true;
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Settings panel: could not send the request to the server: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only the client reads answers; the message is cleaned to 300 characters, and values are
        /// read only for a count from 1 to 128, otherwise the panel gets an empty dictionary.
        /// </summary>
        private static void OnResult(ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (pkg == null || net == null || net.IsServer())
                {
                    return;
                }
                if (pkg.ReadInt() != Protocol)
                {
                    return;
                }
                int requestId = pkg.ReadInt();
                int op = pkg.ReadInt();
                int status = pkg.ReadInt();
                string message = Clean(pkg.ReadString(), 300);
                int count = pkg.ReadInt();
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
                if (count > 0 && count <= 128)
                {
                    for (int i = 0; i < count; i++)
                    {
                        string section = pkg.ReadString();
                        string key = pkg.ReadString();
                        string serialized = pkg.ReadString();
                        // Dictionary keys are section, a newline, then key; a repeated pair keeps
                        // the later value.
                        values[section + "\n" + key] = serialized;
                    }
                }
                BossGatePanel.OnAdminResult(requestId, op, status, message, values);
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Settings panel: could not read the server's answer: " + e.Message);
            }
        }

        // ---- shared helpers --------------------------------------------------------------------------------

        // Who sent a packet: the connection's socket, else the peer's.
        internal static string HostOf(ZRpc connection, ZNetPeer peer)
        {
            // Any exception from the socket yields null, which OnRequest treats as not an admin.
            try
            {
                ISocket socket = connection == null ? null : connection.GetSocket();
                if (socket == null && peer != null)
                {
                    socket = peer.m_socket;
                }
                return socket == null ? null : socket.GetHostName();
            }
            catch
            {
                return null;
            }
        }

        private static string PlayerName(ZNetPeer peer)
        {
            try
            {
                // Names are cut to 40 characters with control characters removed before they reach
                // the log or an error text.
                return peer != null && !string.IsNullOrEmpty(peer.m_playerName) ? Clean(peer.m_playerName, 40) : "?";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Drops control characters rather than replacing them and stops once max characters are
        /// kept; Clean("a\nb", 1) keeps "a" and stops, and null or empty input gives an empty
        /// result.
        /// </summary>
        internal static string Clean(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length && sb.Length < max; i++)
            {
                if (!char.IsControl(text[i]))
                {
                    sb.Append(text[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Last request time per peer, keyed by the peer object; read and written only by
        /// OnRequest.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, float> _lastRequest = new Dictionary<ZNetPeer, float>();
        private static float _lastErrorLogAt = -100f;
        private static int _nextRequestId = 1;
    }
}
