// Stand-in for LabFusion (multiplayer): the TCP lobby on 127.0.0.1 the host drives (host/join, pump, leave).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion.Network;

internal static partial class Lobby
{
    const byte Welcome = 0, Module = 1, Joined = 2, Left = 3, Spawned = 4;

    sealed class Peer
    {
        internal TcpClient Tcp;
        internal byte Id;
        internal void Write(byte[] frame)
        {
            try { lock (this) { var s = Tcp.GetStream(); s.Write(BitConverter.GetBytes(frame.Length)); s.Write(frame); } }
            catch (Exception) { }
        }
    }

    sealed class Session
    {
        internal TcpListener Listener;
        internal Peer Server;
        internal readonly List<Peer> Clients = new();
        internal readonly ConcurrentQueue<(Peer from, byte[] frame)> Inbox = new();
    }

    static Session _s;
    static readonly MelonLoader.MelonLogger.Instance Log = new("LabFusion");

    // Makes the rig of a remote player (the host's world builder sets it); null leaves remote players rigless.
    internal static Func<byte, RigManager> SpawnRig;

    internal static int Port { get; private set; }

    /// <summary>
    /// In this stub a lobby is only a TCP listener on a loopback port, found by its port number
    /// alone, unlike LabFusion, whose lobbies are carried by a platform network layer such as
    /// Steam.
    /// </summary>
    internal static void Host(int port)
    {
        Leave();
        var s = new Session { Listener = new TcpListener(IPAddress.Loopback, port) };
        s.Listener.Start();
        Port = ((IPEndPoint)s.Listener.LocalEndpoint).Port;
        _s = s;
        Start(0, true, [0]);
        new Thread(() => Accept(s)) { IsBackground = true, Name = "Fusion accept" }.Start();
    }

    internal static void Join(int port)
    {
        Leave();
        var tcp = new TcpClient { NoDelay = true };
        tcp.Connect(IPAddress.Loopback, port);
        tcp.ReceiveTimeout = 5000;
        var r = new BinaryReader(tcp.GetStream());
        var f = Parse(r.ReadBytes(r.ReadInt32()));
        tcp.ReceiveTimeout = 0;
        if (f.kind != Welcome) { tcp.Close(); throw new IOException("Fusion lobby: no welcome from the server."); }
        var s = new Session { Server = new Peer { Tcp = tcp, Id = 0 } };
        _s = s;
        Port = port;
        Start(f.sender, false, f.data);
    }

    internal static void Leave()
    {
        var s = _s;
        if (s == null) return;
        _s = null;
        s.Listener?.Stop();
        s.Server?.Tcp.Close();
        lock (s.Clients) foreach (var c in s.Clients) c.Tcp.Close();
        foreach (var id in new List<byte>(NetworkPlayerManager.Players.Keys)) RemovePlayer(id);
        NetworkEntityManager.IDManager.RegisteredEntities.Entities.Clear();
        GunExtender.Cache.Map.Clear();
        NetworkInfo.HasServer = NetworkInfo.IsHost = false;
        PlayerIDManager.LocalSmallID = 0;
        PlayerIDManager.LocalID = null;
    }

    // Hands the frames received since the last call to their handlers (main thread, once a frame).
    internal static void Pump()
    {
        var s = _s;
        if (s != null) Poll(s);
        while (s != null && s == _s && s.Inbox.TryDequeue(out var item))
        {
            if (item.frame == null) { Dropped(s, item.from); continue; }
            var f = Parse(item.frame);
            if (f.kind == Joined) AddPlayer(f.sender);
            else if (f.kind == Left) RemovePlayer(f.sender);
            else if (f.kind == Spawned)
            {
                if (NetworkInfo.IsHost && item.from != null)
                    lock (s.Clients) foreach (var c in s.Clients) if (c != item.from) c.Write(item.frame);
                SpawnCopy(f.data);
            }
            else if (f.kind == Module)
            {
                if (NetworkInfo.IsHost && item.from != null && f.route.Type != RelayType.ToServer)
                    lock (s.Clients)
                        foreach (var c in s.Clients)
                            if (c != item.from || f.route.Type == RelayType.ToClients) c.Write(item.frame);
                Deliver(f);
            }
        }
    }

    // Registers a synced gun entity under an id the lobby's processes agree on.
    internal static NetworkEntity AddEntity(ushort id, params Gun[] guns)
    {
        var e = new NetworkEntity(id);
        e.Extenders.Add(new GunExtender { Components = guns });
        NetworkEntityManager.IDManager.RegisteredEntities.Entities[id] = e;
        foreach (var g in guns) GunExtender.Cache.Map[g] = e;
        return e;
    }

    internal static void Send(MessageRoute route, string tag, byte[] data)
    {
        var s = _s;
        if (s == null) return;
        var frame = Frame(Module, PlayerIDManager.LocalSmallID, route, tag, data);
        bool local = route.Type == RelayType.ToClients || route.Type == RelayType.ToServer && NetworkInfo.IsHost;
        if (local) s.Inbox.Enqueue((null, frame));
        if (s.Server != null) s.Server.Write(frame);
        else if (route.Type != RelayType.ToServer)
            lock (s.Clients) foreach (var c in s.Clients) c.Write(frame);
    }

    static void Start(byte localId, bool host, byte[] players)
    {
        PlayerIDManager.LocalSmallID = localId;
        NetworkInfo.IsHost = host;
        NetworkInfo.HasServer = true;
        foreach (var id in players) AddPlayer(id);
        PlayerIDManager.LocalID = NetworkPlayerManager.Players[localId].PlayerID;
        Log.Msg(host ? $"Hosting a lobby on 127.0.0.1:{Port}" : $"Joined the lobby on 127.0.0.1:{Port} as player {localId}");
    }

    static void Accept(Session s)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = s.Listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            tcp.NoDelay = true;
            var peer = new Peer { Tcp = tcp };
            lock (s.Clients)
            {
                var ids = new List<byte> { 0 };
                foreach (var c in s.Clients) ids.Add(c.Id);
                byte id = 1;
                while (ids.Contains(id)) id++;
                peer.Id = id;
                ids.Add(id);
                peer.Write(Frame(Welcome, id, default, "", ids.ToArray()));
                var joined = Frame(Joined, id, default, "", []);
                foreach (var c in s.Clients) c.Write(joined);
                s.Clients.Add(peer);
                s.Inbox.Enqueue((peer, joined));
            }
        }
    }

    // Takes in every frame the peers have sent so far, on the main thread: a loopback write has landed by the time
    // it returns, so what was sent before this frame is here now. A closed connection counts as dropped.
    static void Poll(Session s)
    {
        var peers = new List<Peer>();
        if (s.Server != null) peers.Add(s.Server);
        lock (s.Clients) peers.AddRange(s.Clients);
        foreach (var p in peers)
        {
            try
            {
                var r = new BinaryReader(p.Tcp.GetStream());
                while (p.Tcp.Available > 0) s.Inbox.Enqueue((p, r.ReadBytes(r.ReadInt32())));
                if (p.Tcp.Client.Poll(0, SelectMode.SelectRead) && p.Tcp.Available == 0) s.Inbox.Enqueue((p, null));
            }
            catch (Exception) { s.Inbox.Enqueue((p, null)); }
        }
    }

    static void Dropped(Session s, Peer peer)
    {
        if (peer == s.Server) { Log.Msg("Disconnected from the server"); Leave(); return; }
        var left = Frame(Left, peer.Id, default, "", []);
        lock (s.Clients)
        {
            if (!s.Clients.Remove(peer)) return;
            foreach (var c in s.Clients) c.Write(left);
        }
        peer.Tcp.Close();
        RemovePlayer(peer.Id);
    }

    static void Deliver((byte kind, byte sender, MessageRoute route, string tag, byte[] data) f)
    {
        if (!ModuleMessageManager.Handlers.TryGetValue(f.tag, out var handler)) return;
        try { handler.Handle(new ReceivedMessage(f.sender, f.data)); }
        catch (Exception e) { Log.Error($"Failed handling module message {f.tag}: {e}"); }
    }

    static void AddPlayer(byte id)
    {
        if (NetworkPlayerManager.Players.ContainsKey(id)) return;
        bool local = id == PlayerIDManager.LocalSmallID;
        var rig = local ? null : SpawnRig?.Invoke(id);
        // A player's rig stays theirs through the level loads that follow (joining loads a level).
        if (rig != null) UnityEngine.Object.DontDestroyOnLoad(rig.gameObject);
        NetworkPlayerManager.Players[id] = new NetworkPlayer(new PlayerID(id), new RigRefs(rig, local));
    }

    static void RemovePlayer(byte id)
    {
        if (!NetworkPlayerManager.Players.Remove(id, out var p)) return;
        p.PlayerID.IsValid = false;
        if (p.PlayerID.SmallID != PlayerIDManager.LocalSmallID && p.RigRefs.RigManager != null)
            UnityEngine.Object.Destroy(p.RigRefs.RigManager.gameObject);
    }

    static byte[] Frame(byte kind, byte sender, MessageRoute route, string tag, byte[] data)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(kind); w.Write(sender); w.Write((byte)route.Type); w.Write((byte)route.Channel);
        w.Write(tag); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    static (byte kind, byte sender, MessageRoute route, string tag, byte[] data) Parse(byte[] frame)
    {
        var r = new BinaryReader(new MemoryStream(frame));
        byte kind = r.ReadByte(), sender = r.ReadByte();
        var route = new MessageRoute((RelayType)r.ReadByte(), (NetworkChannel)r.ReadByte());
        string tag = r.ReadString();
        return (kind, sender, route, tag, r.ReadBytes(r.ReadInt32()));
    }
}
