// Stand-in for the game's networking (ZNet, ZNetPeer, ZRoutedRpc, ZPackage): server and client are
// two processes joined over TCP on loopback. Messages are ZPackages framed by their length; reader
// threads queue them and ZNet.Update handles them on the main thread, one frame at a time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class World
{
    public string m_name = string.Empty;
    public long m_uid;
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? string.Empty); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }

    public byte[] GetArray() { return m_stream.ToArray(); }
}

/// <summary>One TCP connection. A reader thread queues each framed message (null when the
/// connection closes) for the main thread.</summary>
public class ZSocket
{
    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly object m_lock = new object();
    internal string m_hostName = string.Empty;

    internal ZSocket(TcpClient client, ConcurrentQueue<KeyValuePair<ZSocket, byte[]>> inbox)
    {
        m_client = client;
        m_stream = client.GetStream();
        new Thread(() =>
        {
            try
            {
                BinaryReader r = new BinaryReader(m_stream);
                while (true) inbox.Enqueue(new KeyValuePair<ZSocket, byte[]>(this, r.ReadBytes(r.ReadInt32())));
            }
            catch (Exception) { inbox.Enqueue(new KeyValuePair<ZSocket, byte[]>(this, null)); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The host id the other end gave when it joined.</summary>
    public string GetHostName() { return m_hostName; }

    internal void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_lock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { }
    }

    internal void Close() { m_client.Close(); }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = string.Empty;
    public ZSocket m_socket;
    public Vector3 m_refPos;

    public bool IsReady() { return m_socket != null; }
    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public Action<long> m_onNewPeer;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage
    {
        // Unlike the game, whose Register also accepts handlers for plain values such as int or
        // string, this stub takes only handlers whose argument is a ZPackage or a subclass of it.
        m_functions[name] = (sender, pkg) => handler(sender, (T)pkg);
    }

    /// <summary>Everybody (0) reaches this instance and every other: a client's call goes to the
    /// server, which handles it and passes it on. Any other target is the peer with that uid.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        // Only a ZPackage passed as the first argument is sent. Any other arguments are dropped,
        // and a call with none sends an empty payload, whereas the game serializes every argument.
        byte[] payload = args.Length > 0 && args[0] is ZPackage p ? p.GetArray() : new byte[0];
        long self = ZDOMan.GetSessionID();
        if (ZNet.instance.IsServer()) Route(self, target, name, payload, null);
        else
        {
            ZNet.instance.SendToServer(ZNet.MsgRpc, self, target, name, payload);
            if (target == Everybody) Handle(self, name, payload);
        }
    }

    /// <summary>Server side: hands a call to this instance and to the peers it is meant for,
    /// never back to the peer it came from.</summary>
    internal void Route(long sender, long target, string name, byte[] payload, ZNetPeer from)
    {
        if (target == Everybody || target == ZDOMan.GetSessionID()) Handle(sender, name, payload);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer != from && (target == Everybody || target == peer.m_uid))
                peer.m_socket.Send(ZNet.Message(ZNet.MsgRpc, sender, target, name, payload));
    }

    internal void Handle(long sender, string name, byte[] payload)
    {
        Action<long, ZPackage> f;
        if (m_functions.TryGetValue(name, out f)) f(sender, new ZPackage(payload));
    }
}

public class ZNet : MonoBehaviour
{
    internal const int MsgHello = 1, MsgWelcome = 2, MsgPosition = 3, MsgRpc = 4;

    public static ZNet instance;
    public static World World { get; set; }

    // Set by the host before Awake.
    public bool m_isServer;
    public int m_port = 2456;
    public string m_hostName = string.Empty;
    public string m_playerName = string.Empty;
    public string m_dataPath = ".";

    double m_netTime;
    bool m_isAdmin;
    Vector3 m_sentPos = new Vector3(float.NaN, 0f, 0f);
    TcpListener m_listener;
    ZSocket m_server;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly ConcurrentQueue<KeyValuePair<ZSocket, byte[]>> m_inbox = new ConcurrentQueue<KeyValuePair<ZSocket, byte[]>>();

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        if (m_isServer)
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            new Thread(() =>
            {
                try { while (true) new ZSocket(m_listener.AcceptTcpClient(), m_inbox); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return;
        }

        // The server may still be starting: up to five seconds of tries.
        for (int attempt = 0; m_server == null; attempt++)
        {
            try { m_server = new ZSocket(new TcpClient(IPAddress.Loopback.ToString(), m_port), m_inbox); }
            catch (SocketException) { if (attempt >= 50) throw; Thread.Sleep(100); }
        }
        SendToServer(MsgHello, ZDOMan.GetSessionID(), m_playerName, m_hostName);
    }

    void OnDestroy()
    {
        m_listener?.Stop();
        m_server?.Close();
        foreach (ZNetPeer p in m_peers) p.m_socket.Close();
        m_peers.Clear();
        instance = null;
    }

    void Update()
    {
        // Each process counts its own clock from deltaTime. Nothing in this stub sends the
        // server's time to clients as the game does, so the clocks of server and client drift
        // apart unless SetNetTime is called.
        m_netTime += Time.deltaTime;
        KeyValuePair<ZSocket, byte[]> msg;
        while (m_inbox.TryDequeue(out msg)) Receive(msg.Key, msg.Value);

        Player p = Player.m_localPlayer;
        if (!m_isServer && p != null && !p.transform.position.Equals(m_sentPos))
        {
            m_sentPos = p.transform.position;
            SendToServer(MsgPosition, m_sentPos.x, m_sentPos.y, m_sentPos.z);
        }
    }

    void Receive(ZSocket socket, byte[] data)
    {
        ZNetPeer peer = m_peers.Find(x => x.m_socket == socket);
        if (data == null)
        {
            if (peer != null) { m_peers.Remove(peer); System.Console.WriteLine(peer.m_playerName + " left."); }
            else if (socket == m_server) System.Console.WriteLine("Disconnected from the server.");
            return;
        }

        ZPackage pkg = new ZPackage(data);
        switch (pkg.ReadInt())
        {
            case MsgHello:
                peer = new ZNetPeer { m_uid = pkg.ReadLong(), m_playerName = pkg.ReadString(), m_socket = socket };
                socket.m_hostName = pkg.ReadString();
                m_peers.Add(peer);
                socket.Send(Message(MsgWelcome, IsAdmin(socket.m_hostName)));
                System.Console.WriteLine(peer.m_playerName + " (" + socket.m_hostName + ") joined.");
                ZRoutedRpc.instance.m_onNewPeer?.Invoke(peer.m_uid);
                break;
            case MsgWelcome:
                m_isAdmin = pkg.ReadBool();
                System.Console.WriteLine("Joined the server" + (m_isAdmin ? " as an admin." : "."));
                break;
            case MsgPosition:
                if (peer != null) peer.m_refPos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                break;
            case MsgRpc:
                long sender = pkg.ReadLong(), target = pkg.ReadLong();
                string name = pkg.ReadString();
                byte[] payload = pkg.ReadByteArray();
                if (m_isServer) ZRoutedRpc.instance.Route(sender, target, name, payload, peer);
                else ZRoutedRpc.instance.Handle(sender, name, payload);
                break;
        }
    }

    internal static ZPackage Message(int kind, params object[] values)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(kind);
        foreach (object v in values)
        {
            if (v is long l) pkg.Write(l);
            else if (v is float f) pkg.Write(f);
            else if (v is bool b) pkg.Write(b);
            else if (v is byte[] a) pkg.Write(a);
            else pkg.Write((string)v);
        }
        return pkg;
    }

    internal void SendToServer(int kind, params object[] values) { m_server?.Send(Message(kind, values)); }

    public bool IsServer() { return m_isServer; }

    public bool LocalPlayerIsAdminOrHost() { return m_isServer || m_isAdmin; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }

    /// <summary>Host ids are listed one a line in adminlist.txt in the server's folder.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(m_dataPath, "adminlist.txt");
        if (string.IsNullOrEmpty(hostName) || !File.Exists(path)) return false;
        foreach (string line in File.ReadAllLines(path))
            if (line.Trim() == hostName) return true;
        return false;
    }

    public int GetNrOfPlayers() { return m_peers.Count + (Player.m_localPlayer != null ? 1 : 0); }

    public double GetTimeSeconds() { return m_netTime; }

    public void SetNetTime(double time) { m_netTime = time; }
}
