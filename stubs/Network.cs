/*
 * Stand-in for the game's network, not the game's: ZNet is a dedicated server listening on
 * 127.0.0.1 or a client joined to it over TCP, ZNetPeer one connection, ZRoutedRpc the named
 * calls that travel over them, and ZPackage the binary package they carry. A connection first
 * says who it is (uid and player name); after that each frame on it is one routed call. All socket
 * work happens in ZNet.Update, on the frame loop, as in the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public void Write(byte v) { writer.Write(v); }
    public void Write(bool v) { writer.Write(v); }
    public void Write(int v) { writer.Write(v); }
    public void Write(float v) { writer.Write(v); }
    public void Write(long v) { writer.Write(v); }
    public void Write(string v) { writer.Write(v ?? ""); }
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }

    public byte ReadByte() { return reader.ReadByte(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public int ReadInt() { return reader.ReadInt32(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] ReadByteArray() { return reader.ReadBytes(reader.ReadInt32()); }

    public byte[] GetArray() { return stream.ToArray(); }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    readonly TcpClient socket;
    readonly List<byte> received = new List<byte>();
    internal bool m_said;   // the hello has come

    public ZNetPeer(TcpClient socket) { this.socket = socket; socket.NoDelay = true; }

    // A frame is the package's length, then its bytes.
    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        var frame = new byte[4 + data.Length];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        try { socket.GetStream().Write(frame, 0, frame.Length); } catch (IOException) { }
    }

    // The whole frames that have arrived; closed is set once the other side has gone.
    internal List<ZPackage> Receive(out bool closed)
    {
        var frames = new List<ZPackage>();
        closed = false;
        try
        {
            if (socket.Available == 0 && socket.Client.Poll(0, SelectMode.SelectRead)) closed = socket.Available == 0;
            var buf = new byte[4096];
            while (socket.Available > 0) received.AddRange(new ArraySegment<byte>(buf, 0, socket.GetStream().Read(buf, 0, buf.Length)));
        }
        catch (Exception) { closed = true; }
        while (received.Count >= 4)
        {
            int len = BitConverter.ToInt32(received.GetRange(0, 4).ToArray(), 0);
            if (received.Count < 4 + len) break;
            frames.Add(new ZPackage(received.GetRange(4, len).ToArray()));
            received.RemoveRange(0, 4 + len);
        }
        return frames;
    }

    internal void Close() { socket.Close(); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly List<ZNetPeer> m_joining = new List<ZNetPeer>();
    TcpListener m_listener;
    bool m_isServer;
    string m_playerName = "";
    long m_uid;
    ZRoutedRpc m_routedRpc;

    void Awake()
    {
        instance = this;
        m_uid = new System.Random().Next(1, int.MaxValue);
        m_routedRpc = new ZRoutedRpc(this);
    }

    public long GetUID() { return m_uid; }
    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return m_isServer || m_peers.Count == 0 ? null : m_peers[0]; }
    public int GetPort() { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }

    // A dedicated server on this machine; port 0 takes any free one.
    public void StartServer(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public void Connect(int port, string playerName)
    {
        m_playerName = playerName;
        var c = new TcpClient();
        c.Connect(IPAddress.Loopback, port);
        var peer = new ZNetPeer(c);
        SayHello(peer);
        m_joining.Add(peer);
    }

    void SayHello(ZNetPeer peer)
    {
        var hello = new ZPackage();
        hello.Write(m_uid);
        hello.Write(m_playerName);
        peer.Send(hello);
    }

    void Update()
    {
        while (m_listener != null && m_listener.Pending()) m_joining.Add(new ZNetPeer(m_listener.AcceptTcpClient()));
        foreach (ZNetPeer peer in m_joining.ToArray())
        {
            bool closed;
            foreach (ZPackage pkg in peer.Receive(out closed)) Handle(peer, pkg);
            if (closed) { m_joining.Remove(peer); m_peers.Remove(peer); peer.Close(); }
        }
    }

    void Handle(ZNetPeer peer, ZPackage pkg)
    {
        if (peer.m_said) { m_routedRpc.HandlePackage(pkg); return; }
        peer.m_said = true;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (m_isServer) SayHello(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly ZNet m_net;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(ZNet net) { m_net = net; instance = this; }

    public void Register(string name, Action<long, ZPackage> f) { m_functions[name] = f; }

    // Sends the call to the connected peer with that uid; a call to nobody is dropped.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage pkg)
    {
        var msg = new ZPackage();
        msg.Write(m_net.GetUID());
        msg.Write(methodName);
        msg.Write(pkg.GetArray());
        foreach (ZNetPeer p in m_net.GetPeers()) if (p.m_uid == targetPeerID) p.Send(msg);
    }

    internal void HandlePackage(ZPackage msg)
    {
        long sender = msg.ReadLong();
        string name = msg.ReadString();
        byte[] data = msg.ReadByteArray();
        Action<long, ZPackage> f;
        if (m_functions.TryGetValue(name, out f)) f(sender, new ZPackage(data));
    }
}
