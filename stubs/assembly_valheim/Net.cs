// Stand-in for Valheim's networking (assembly_valheim; the game is not rebuilt): plain but real, over TCP on
// loopback. ZNet is the server (listening on a port, or a single-player world) or a client; messages are
// handled on the main thread in ZNet's Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private int m_read;

    public ZPackage() { }
    public ZPackage(byte[] data) { m_stream.Write(data, 0, data.Length); }

    public byte[] GetArray() { return m_stream.ToArray(); }

    public void Write(int value) { m_stream.Write(BitConverter.GetBytes(value)); }
    public void Write(long value) { m_stream.Write(BitConverter.GetBytes(value)); }
    public void Write(double value) { m_stream.Write(BitConverter.GetBytes(value)); }
    public void Write(bool value) { m_stream.WriteByte(value ? (byte)1 : (byte)0); }
    /// <summary>
    /// In this stub the string's length goes first as a 4-byte int. Valheim's package writes
    /// strings through a BinaryWriter, which uses a 7-bit encoded length.
    /// </summary>
    public void Write(string value) { Write(Encoding.UTF8.GetBytes(value ?? "")); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    private void Write(byte[] data) { Write(data.Length); m_stream.Write(data); }

    private byte[] Take(int count)
    {
        if (count < 0 || m_read + count > m_stream.Length) throw new EndOfStreamException("read past the end of the package");
        byte[] data = new byte[count];
        Array.Copy(m_stream.GetBuffer(), m_read, data, 0, count);
        m_read += count;
        return data;
    }

    public int ReadInt() { return BitConverter.ToInt32(Take(4), 0); }
    public long ReadLong() { return BitConverter.ToInt64(Take(8), 0); }
    public double ReadDouble() { return BitConverter.ToDouble(Take(8), 0); }
    public bool ReadBool() { return Take(1)[0] != 0; }
    public string ReadString() { return Encoding.UTF8.GetString(Take(ReadInt())); }
    public ZPackage ReadPackage() { return new ZPackage(Take(ReadInt())); }
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

/// <summary>A TCP connection: length-prefixed packages, read on a background thread.</summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;
    public string m_hostName = "";

    public ZSocket(TcpClient client)
    {
        m_client = client;
        client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            byte[] length = new byte[4];
            while (true)
            {
                m_stream.ReadExactly(length);
                byte[] data = new byte[BitConverter.ToInt32(length, 0)];
                m_stream.ReadExactly(data);
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    public string GetHostName() { return m_hostName; }
    public bool IsConnected() { return m_connected || !m_received.IsEmpty; }
    public ZPackage Recv() { return m_received.TryDequeue(out ZPackage pkg) ? pkg : null; }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try
        {
            m_stream.Write(BitConverter.GetBytes(data.Length));
            m_stream.Write(data);
        }
        catch (Exception) { m_connected = false; }
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));
    }

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        // The method name is sent as text here. Valheim's ZRpc sends a stable hash of the name,
        // and handlers are looked up by that hash.
        pkg.Write(method);
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Handles every message that arrived; false once the connection is closed.</summary>
    public bool Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            string method = pkg.ReadString();
            if (!m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> f)) continue; // unknown to this side: ignored
            try { f(this, pkg); }
            catch (Exception e) { Console.WriteLine("[ZRpc] " + method + " failed: " + e.Message); }
        }
        return m_socket.IsConnected();
    }

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case ZPackage z: pkg.Write(z); break;
                default: throw new ArgumentException("ZRpc cannot send " + p);
            }
        }
    }

    internal static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException("ZRpc cannot read " + type.Name);
    }
}

public class ZNetPeer
{
    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
}

/// <summary>A call to one peer by its uid, routed through the server.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)ZRpc.Read(args, typeof(T)));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        ZRpc.Serialize(parameters, args);
        Route(m_id, targetPeerID, methodName, args);
    }

    internal void Receive(ZPackage pkg)
    {
        Route(pkg.ReadLong(), pkg.ReadLong(), pkg.ReadString(), pkg.ReadPackage());
    }

    private void Route(long sender, long target, string method, ZPackage args)
    {
        // Target 0 gets no special treatment here, so no peer matches it and the call is dropped.
        // In Valheim, 0 is ZRoutedRpc.Everybody, which runs the call locally and sends it to every
        // peer.
        if (target == m_id)
        {
            if (m_functions.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, args);
            return;
        }
        ZNet net = ZNet.instance;
        ZNetPeer peer = net.IsServer() ? net.GetPeers().FirstOrDefault(p => p.m_uid == target) : net.GetServerPeer();
        if (peer == null) return;
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(args);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private bool m_isServer = true;
    private bool m_dedicated;
    private long m_uid;
    private long m_worldUID;
    private double m_netTime;
    private bool m_adminOnServer;
    private bool m_worldChanged;
    private string m_playerName = "";
    private string m_hostName = "";
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1, long.MaxValue);
        new ZRoutedRpc(m_uid);
    }

    /// <summary>The host's start of a world: a dedicated server or a single-player world; port 0 listens nowhere.</summary>
    public void StartServer(bool dedicated, int port, long worldUID, double time)
    {
        m_dedicated = dedicated;
        m_worldUID = worldUID;
        m_netTime = time;
        if (port <= 0) return;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try { while (true) m_accepted.Enqueue(m_listener.AcceptTcpClient()); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        Console.WriteLine("[ZNet] Server listening on port " + port + ".");
    }

    /// <summary>The host's join: a client of the server on this machine.</summary>
    public void Connect(int port, string playerName, string hostName)
    {
        m_isServer = false;
        m_playerName = playerName;
        m_hostName = hostName;
        var client = new TcpClient();
        client.Connect("localhost", port);
        AddPeer(new ZSocket(client));
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out TcpClient client)) AddPeer(new ZSocket(client));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!peer.m_rpc.Update() && m_peers.Contains(peer)) Disconnect(peer);
        }
        if (m_isServer && m_worldChanged)
        {
            m_worldChanged = false;
            ZPackage world = WorldPackage();
            foreach (ZNetPeer peer in m_peers) if (peer.m_uid != 0) peer.m_rpc.Invoke("World", world);
        }
    }

    private void AddPeer(ISocket socket)
    {
        var peer = new ZNetPeer(socket);
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance.Receive(pkg));
        if (m_isServer)
        {
            peer.m_rpc.Register<string>("SetGlobalKey", (rpc, key) => ZoneSystem.instance.SetGlobalKey(key));
            return;
        }
        peer.m_rpc.Register<ZPackage>("World", (rpc, pkg) => ReadWorld(pkg));
        var info = new ZPackage();
        info.Write(m_uid);
        info.Write(m_playerName);
        info.Write(m_hostName);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        if (!m_isServer)
        {
            peer.m_uid = pkg.ReadLong();
            m_worldUID = pkg.ReadLong();
            m_adminOnServer = pkg.ReadBool();
            Console.WriteLine("[ZNet] Connected to the server.");
            return;
        }
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        string host = pkg.ReadString();
        if (peer.m_socket is ZSocket socket) socket.m_hostName = host;
        var answer = new ZPackage();
        answer.Write(m_uid);
        answer.Write(m_worldUID);
        answer.Write(IsAdmin(host));
        rpc.Invoke("PeerInfo", answer);
        m_worldChanged = true;
        Console.WriteLine("[ZNet] " + peer.m_playerName + " joined.");
    }

    // World time, the player list and the global keys, as the server sends them to its clients.
    private ZPackage WorldPackage()
    {
        var pkg = new ZPackage();
        pkg.Write(m_netTime);
        List<PlayerInfo> players = GetPlayerList();
        pkg.Write(players.Count);
        foreach (PlayerInfo info in players)
        {
            pkg.Write(info.m_name);
            pkg.Write(info.m_characterID.UserID);
        }
        List<string> keys = ZoneSystem.instance.GetGlobalKeys();
        pkg.Write(keys.Count);
        foreach (string key in keys) pkg.Write(key);
        return pkg;
    }

    private void ReadWorld(ZPackage pkg)
    {
        m_netTime = pkg.ReadDouble();
        var players = new List<PlayerInfo>();
        for (int i = pkg.ReadInt(); i > 0; i--) players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_characterID = new ZDOID(pkg.ReadLong(), 1) });
        m_players = players;
        var keys = new List<string>();
        for (int i = pkg.ReadInt(); i > 0; i--) keys.Add(pkg.ReadString());
        ZoneSystem.instance.SetGlobalKeys(keys);
    }

    internal void WorldChanged() { m_worldChanged = true; }

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        m_peers.Remove(peer);
        m_worldChanged = true;
        Console.WriteLine(m_isServer ? "[ZNet] " + peer.m_playerName + " left." : "[ZNet] Disconnected from the server.");
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_dedicated; }
    public long GetUID() { return m_uid; }
    public long GetWorldUID() { return m_worldUID; }
    public double GetTimeSeconds() { return m_netTime; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(); }
    public bool LocalPlayerIsAdminOrHost() { return m_isServer || m_adminOnServer; }

    /// <summary>The host's time change (the `day` command): sent to the clients.</summary>
    public void SetNetTime(double time)
    {
        m_netTime = time;
        m_worldChanged = true;
    }

    // adminlist.txt in the server's folder: one platform id a line.
    public bool IsAdmin(string hostName)
    {
        // Reads the file on every call in this stub. Valheim loads adminlist.txt once into a list
        // that it keeps in sync with the file.
        return File.Exists("adminlist.txt") && File.ReadAllLines("adminlist.txt").Any(line => line.Trim() == hostName);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_players;
        var players = new List<PlayerInfo>();
        if (Player.m_localPlayer != null) players.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = new ZDOID(m_uid, 1) });
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid != 0) players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = new ZDOID(peer.m_uid, 1) });
        return players;
    }
}
