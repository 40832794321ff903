// Stand-in for a game's world server: hosts each world of ServerDirectory (or the one given by id) on loopback.
// Usage: dotnet run --project stubs/GameServer [serverId]; heartbeats go to WW_REGISTRY_URL when set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stopwatch = System.Diagnostics.Stopwatch;
using Code.Shared;
using LiteEntitySystem;
using LiteEntitySystem.Transport;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

public partial class World : INetEventListener, IDisposable
{
    private class Client
    {
        public NetPlayer Player;
        public JoinMode Mode;
        public ulong SessionId;
        public BasePawnController Controller;
        public BasePlayablePawnLogic Pawn;
        public readonly Queue<PlayerInputPacket> Relay = new Queue<PlayerInputPacket>();
    }

    private readonly ServerDirectory.Entry _entry;
    private readonly Transform _root;
    private readonly ServerEntityManager _manager;
    private readonly ulong _gameHash;
    private readonly NetManager _netManager;
    private readonly NetPacketProcessor _packetProcessor = new NetPacketProcessor();
    private readonly NetDataWriter _writer = new NetDataWriter();
    private readonly Dictionary<NetPeer, Client> _clients = new Dictionary<NetPeer, Client>();

    public World(ServerDirectory.Entry entry)
    {
        _entry = entry;
        // The world stands in the default scene at its slot, where the scripts' static physics queries see it.
        _root = new GameObject($"World_{entry.Game}").transform;
        _root.position = ServerDirectory.SlotOf(entry.Id);
        AddressableCache.InstantiateAssetSync(AddressableNames.WorldOf(entry.Game), _root);

        EntityTypesMap<GameEntities> typesMap = NetworkGeneral.GetBaseEntityTypesMap(_root, entry.Id);
        _gameHash = typesMap.EvaluateEntityClassDataHash();
        _manager = new ServerEntityManager(typesMap, (byte)PacketType.EntitySystem, NetworkGeneral.TicksPerSecond);
        _manager.AddSingleton<UnityPhysicsManager>();
        _manager.AddSingleton<InventoryAccessManager>();
        _manager.AddSingleton<ProjectileLagCompensationBatcher>();
        _manager.AddSingleton<SwapPresentation>();
        SpawnWorldEntities();

        _packetProcessor.SubscribeReusable<JoinPacket, NetPeer>(OnJoin);
        _packetProcessor.SubscribeNetSerializable<PawnInputRelayPacket, NetPeer>(OnInputRelay, () => new PawnInputRelayPacket());
        _packetProcessor.SubscribeReusable<ServerHelloPacket, NetPeer>(OnServerHello);
        _packetProcessor.SubscribeNetSerializable<EntityTransferPacket, NetPeer>(OnEntityTransfer, () => new EntityTransferPacket());
        _packetProcessor.SubscribeReusable<TransferAckPacket, NetPeer>(OnTransferAck);

        _netManager = new NetManager(this) { AutoRecycle = true, IPv6Enabled = true };
        if (_netManager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, entry.Port))
            Debug.Log($"[S] {entry.Game} world {entry.Id} listening on port {entry.Port}");
        else
            Debug.LogError($"[S] {entry.Game} world {entry.Id} cannot listen on port {entry.Port}");
        StartLinks();
    }

    public byte Id => _entry.Id;
    public ServerEntityManager Manager => _manager;

    public void PollEvents()
    {
        _netManager.PollEvents();
        _linkManager.PollEvents();
    }

    public void Update()
    {
        _manager.Update();
        foreach (Client client in _clients.Values)
        {
            BasePlayablePawnLogic pawn = client.Controller?.ControlledEntity;
            if (pawn == client.Pawn)
                continue;
            client.Pawn = pawn;
            Debug.Log(pawn != null
                ? $"[S] {_entry.Game}: player {client.Player.Id} controls {pawn} at {pawn.RawPosition}"
                : $"[S] {_entry.Game}: player {client.Player.Id} has no pawn");
        }
        SpawnNpcs();
        UpdateLinks();
    }

    public void LogPawns()
    {
        foreach (BasePlayablePawnLogic pawn in _manager.GetEntities<BasePlayablePawnLogic>())
            if (pawn.OwnerId != EntityManager.ServerPlayerId)
                Debug.Log($"[S] {_entry.Game}: {pawn} of player {pawn.OwnerId} at {pawn.RawPosition}");
    }

    public void Dispose()
    {
        StopLinks();
        _netManager.Stop();
        UnityEngine.Object.DestroyImmediate(_root.gameObject);
    }

    private void OnJoin(JoinPacket packet, NetPeer peer)
    {
        if (packet.GameHash != _gameHash)
        {
            Debug.LogWarning($"[S] {_entry.Game}: {peer} has another game hash ({packet.GameHash} != {_gameHash})");
            peer.Disconnect();
            return;
        }
        var client = new Client
        {
            Player = _manager.AddPlayer(new LiteNetLibNetPeer(peer, true)), Mode = (JoinMode)packet.Mode, SessionId = packet.SessionId,
        };
        _clients[peer] = client;
        _manager.GetSingleton<InventoryAccessManager>().RegisterPlayer(client.Player);
        Debug.Log($"[S] {_entry.Game}: {peer} joined as player {client.Player.Id} ({client.Mode}, session {packet.SessionId})");
        client.Controller = _manager.AddController<BasePawnController>(client.Player);
        // A spectator of a world within portal distance waits for its pawn to come through a portal, with no respawn.
        if (client.Mode != JoinMode.Play)
            client.Controller.CompleteHandoff();
        Debug.Log($"[S] {_entry.Game}: player {client.Player.Id} got {client.Controller}");
        if (client.Mode == JoinMode.Play)
            PlayGlobalSound(SoundEffect.PlayerConnect, peer);
    }

    // The others hear a player come and go (WorldClient plays a GlobalSoundPacket at the camera).
    private void PlayGlobalSound(SoundEffect sound, NetPeer except)
    {
        foreach (NetPeer other in _clients.Keys)
            if (other != except)
                NetSend.Send(_writer, _packetProcessor, other, new GlobalSoundPacket { SoundEffect = (byte)sound }, DeliveryMethod.ReliableOrdered);
    }

    private void OnInputRelay(PawnInputRelayPacket packet, NetPeer peer)
    {
        if (!_clients.TryGetValue(peer, out Client client))
            return;
        client.Relay.Enqueue(packet.Input);
        client.Controller.AttachInputRelay(client.Relay);
    }

    void INetEventListener.OnConnectionRequest(ConnectionRequest request) => request.AcceptIfKey(NetworkGeneral.CurrentGameKey);

    void INetEventListener.OnPeerConnected(NetPeer peer) => Debug.Log($"[S] {_entry.Game}: {peer} connected");

    void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        Debug.Log($"[S] {_entry.Game}: {peer} disconnected: {disconnectInfo.Reason}");
        _serverPeers.Remove(peer);
        if (!_clients.Remove(peer, out Client client))
            return;
        _manager.GetSingleton<InventoryAccessManager>().UnregisterPlayer(client.Player.Peer);
        _manager.RemovePlayer(client.Player);
        if (client.Mode == JoinMode.Play)
            PlayGlobalSound(SoundEffect.PlayerDisconnect, peer);
    }

    void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        switch ((PacketType)reader.PeekByte())
        {
            case PacketType.EntitySystem:
                if (_clients.TryGetValue(peer, out Client client))
                    _manager.Deserialize(client.Player.Peer, reader.GetRemainingBytesSpan());
                break;
            case PacketType.Serialized:
                reader.GetByte();
                _packetProcessor.ReadAllPackets(reader, peer);
                break;
            case PacketType.Voice:
                if (_clients.TryGetValue(peer, out Client speaker) && reader.AvailableBytes > 2)
                    RelayVoice(speaker, reader);
                break;
            default:
                Debug.LogError($"[S] {_entry.Game}: invalid packet type {reader.PeekByte()} from {peer}");
                break;
        }
    }

    // [Voice][cookie][opus frame] in, [Voice][cookie][speaker player id][opus frame] out to the others.
    private void RelayVoice(Client speaker, NetPacketReader reader)
    {
        reader.GetByte();
        _writer.Reset();
        _writer.Put((byte)PacketType.Voice);
        _writer.Put(reader.GetByte());
        _writer.Put(speaker.Player.Id);
        _writer.Put(reader.GetRemainingBytes());
        foreach (var (peer, client) in _clients)
            if (client != speaker)
                peer.Send(_writer, DeliveryMethod.Sequenced);
    }

    void INetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
    {
    }

    void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency)
    {
    }

    void INetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) =>
        Debug.LogError($"[S] {_entry.Game}: network error {socketError}");
}

static class Program
{
    private static void Main(string[] args)
    {
        LiteEntitySystem.Logger.LoggerImpl = new UnityLogger();
        EngineLoop.RunRuntimeInitializers(typeof(NetworkGeneral).Assembly);
        NetworkGeneral.RegisterNetworkFieldTypes();

        var worlds = new List<World>();
        foreach (ServerDirectory.Entry entry in ServerDirectory.Servers)
            if (args.Length == 0 || entry.Id == byte.Parse(args[0]))
                worlds.Add(new World(entry));
        // Every hosted world heartbeats, so that a client finds each one live.
        if (Environment.GetEnvironmentVariable("WW_SERVER_ID") == null)
            Environment.SetEnvironmentVariable("WW_SERVER_ID", string.Join(",", worlds.Select(w => w.Id)));
        ServerRegistryClient.StartHeartbeatIfServerEnvConfigured();

        var clock = Stopwatch.StartNew();
        double last = 0, nextLog = 1;
        while (true)
        {
            foreach (World world in worlds)
                world.PollEvents();
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.Step((float)(now - last));
            last = now;
            foreach (World world in worlds)
                world.Update();
            if (now >= nextLog)
            {
                nextLog = now + 1;
                foreach (World world in worlds)
                    world.LogPawns();
            }
            Thread.Sleep((int)(NetworkGeneral.SecondsPerTick * 1000));
        }
    }
}
