// Stand-in for the game's networking: ZNet, its peers, routed RPCs and packages. A hosted world
// is one process (the server with its own local player); other players are other processes that
// connect over TCP. The server relays every routed RPC to its target (0: every peer and itself)
// and keeps a peer per client with the position that client reports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZPackage p) { var a = p.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case long l: Write(l); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("No RPC encoding for " + o?.GetType());
        }
    }

    internal object ReadObject(Type t) =>
        t == typeof(long) ? ReadLong() : t == typeof(string) ? ReadString() :
        t == typeof(Vector3) ? ReadVector3() : (object)ReadPackage();
}

/// <summary>A TCP connection that carries length-prefixed packages.</summary>
public class ZSocket
{
    private readonly NetworkStream m_stream;
    private readonly BinaryReader m_reader;
    internal TcpClient m_client;
    internal string m_hostName = "";

    public ZSocket(TcpClient client) { m_client = client; m_stream = client.GetStream(); m_reader = new BinaryReader(m_stream); }
    public string GetHostName() => m_hostName;

    public void Send(ZPackage pkg)
    {
        var data = pkg.GetArray();
        try { lock (m_stream) { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); } }
        catch (Exception) { /* the other side has gone; its reader drops the peer */ }
    }

    /// <summary>The next package, or null when the other side has gone.</summary>
    public ZPackage Recv()
    {
        try { return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32())); }
        catch (Exception) { return null; }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public ZSocket m_socket;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (s, p) => f(s, (T)p.ReadObject(typeof(T)));
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        m_functions[name] = (s, p) => f(s, (T1)p.ReadObject(typeof(T1)), (T2)p.ReadObject(typeof(T2)));
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) =>
        m_functions[name] = (s, p) => f(s, (T1)p.ReadObject(typeof(T1)), (T2)p.ReadObject(typeof(T2)), (T3)p.ReadObject(typeof(T3)));

    /// <summary>Packs the arguments and routes them: to this peer, one peer, or 0 = everyone.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        var pkg = new ZPackage();
        foreach (var a in args) pkg.WriteObject(a);
        ZNet.instance.Route(m_id, target, method, pkg);
    }

    internal long Id => m_id;

    internal void HandleLocal(long sender, string method, ZPackage args)
    {
        if (m_functions.TryGetValue(method, out var f)) f(sender, new ZPackage(args.GetArray()));
    }

    private long GetServerPeerID() => ZNet.instance.IsServer() ? m_id : ZNet.instance.m_serverUid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World m_world;
    private List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Work from the network threads, run on the main thread each frame.
    private readonly ConcurrentQueue<Action> m_inbox = new ConcurrentQueue<Action>();
    private bool m_isServer;
    private TcpListener m_listener;
    internal long m_serverUid;

    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>Starts the world as its server; listens on port (0: any free one) and reads adminlist.txt in dir.</summary>
    public int StartServer(string world, int port, string dir)
    {
        m_isServer = true;
        m_world = new World { m_name = world };
        var admins = Path.Combine(dir, "adminlist.txt");
        if (File.Exists(admins)) m_adminList = new List<string>(File.ReadAllLines(admins));
        SynchronizationManager.Instance.PlayerIsAdmin = true;
        ZRoutedRpc.instance = new ZRoutedRpc(m_serverUid = NewUid());
        m_listener = new TcpListener(System.Net.IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        return ((System.Net.IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    /// <summary>Joins a server: says who this peer is and hears whether its host name is an admin.</summary>
    public void Connect(string host, int port, string hostName)
    {
        var socket = new ZSocket(new TcpClient(host, port));
        long uid = NewUid();
        var hello = new ZPackage();
        hello.Write(uid);
        hello.Write(hostName);
        socket.Send(hello);
        var reply = socket.Recv() ?? throw new IOException("The server closed the connection.");
        var server = new ZNetPeer { m_uid = m_serverUid = reply.ReadLong(), m_socket = socket };
        SynchronizationManager.Instance.PlayerIsAdmin = reply.ReadBool();
        m_peers.Add(server);
        ZRoutedRpc.instance = new ZRoutedRpc(uid);
        Listen(server);
    }

    private static long NewUid() => System.Random.Shared.NextInt64(1, long.MaxValue);

    private void Accept()
    {
        while (true)
        {
            ZSocket socket;
            try { socket = new ZSocket(m_listener.AcceptTcpClient()); }
            catch (Exception) { return; }
            var hello = socket.Recv();
            if (hello == null) continue;
            var peer = new ZNetPeer { m_uid = hello.ReadLong(), m_socket = socket };
            socket.m_hostName = hello.ReadString();
            var reply = new ZPackage();
            reply.Write(m_serverUid);
            reply.Write(m_adminList.Contains(socket.m_hostName));
            socket.Send(reply);
            m_inbox.Enqueue(() => m_peers.Add(peer));
            Listen(peer);
        }
    }

    private void Listen(ZNetPeer peer) => new Thread(() =>
    {
        ZPackage pkg;
        while ((pkg = peer.m_socket.Recv()) != null)
        {
            var p = pkg;
            m_inbox.Enqueue(() => Receive(peer, p));
        }
        m_inbox.Enqueue(() =>
        {
            m_peers.Remove(peer);
            System.Console.WriteLine(m_isServer ? "Peer " + peer.m_socket.GetHostName() + " left." : "Disconnected from the server.");
        });
    }) { IsBackground = true }.Start();

    // Kind 1: a routed RPC. Kind 2: the client's position.
    private void Receive(ZNetPeer peer, ZPackage pkg)
    {
        if (pkg.ReadInt() == 2) { peer.m_refPos = pkg.ReadVector3(); return; }
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        string method = pkg.ReadString();
        var args = pkg.ReadPackage();
        // The server vouches for the sender; a client takes what the server relayed.
        if (m_isServer) Route(peer.m_uid, target, method, args);
        else ZRoutedRpc.instance?.HandleLocal(sender, method, args);
    }

    internal void Route(long sender, long target, string method, ZPackage args)
    {
        long self = ZRoutedRpc.instance.Id;
        if (target == self || (target == 0 && m_isServer)) ZRoutedRpc.instance.HandleLocal(sender, method, args);
        if (target == self) return;
        var msg = new ZPackage();
        msg.Write(1);
        msg.Write(sender);
        msg.Write(target);
        msg.Write(method);
        msg.Write(args);
        // A client sends everything through the server.
        foreach (var peer in m_peers)
            if (!m_isServer || target == 0 || target == peer.m_uid) peer.m_socket.Send(msg);
    }

    private void Update()
    {
        while (m_inbox.TryDequeue(out var work)) work();
        if (m_isServer || m_peers.Count == 0 || Player.m_localPlayer == null) return;
        var pos = new ZPackage();
        pos.Write(2);
        pos.Write(Player.m_localPlayer.transform.position);
        m_peers[0].m_socket.Send(pos);
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.m_socket.m_client.Close();
        ZRoutedRpc.instance = null;
        instance = null;
    }
}
