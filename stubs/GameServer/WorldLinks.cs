// Stand-in for a world server's links to the servers of its portals' destination worlds: it greets each (ServerHelloPacket)
// and hands them the pawns, dropped items and projectiles that cross its portals (EntityTransferPacket, TransferAckPacket).
using System;
using System.Collections.Generic;
using System.Linq;
using Code.Shared;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

public partial class World
{
    private const float LinkRetrySeconds = 2f;
    private const float TransferTimeoutSeconds = 2f;

    private class Transfer
    {
        public EntityLogic Entity;
        public BasePawnController Controller;
        public Vector3 PreCrossPosition;
        public float Deadline;
    }

    // Outgoing links on their own socket (a link each way between two servers), incoming greeted server peers on the listener.
    private NetManager _linkManager;
    private readonly Dictionary<NetPeer, byte> _dialing = new Dictionary<NetPeer, byte>();
    private readonly Dictionary<byte, NetPeer> _links = new Dictionary<byte, NetPeer>();
    private readonly Dictionary<NetPeer, byte> _serverPeers = new Dictionary<NetPeer, byte>();
    private readonly Dictionary<ulong, Transfer> _transfers = new Dictionary<ulong, Transfer>();
    private ulong _lastToken;
    private float _nextDial;

    private void StartLinks()
    {
        var listener = new EventBasedNetListener();
        listener.PeerConnectedEvent += OnLinkConnected;
        listener.PeerDisconnectedEvent += OnLinkDisconnected;
        listener.NetworkReceiveEvent += (peer, reader, channel, deliveryMethod) =>
        {
            if (reader.GetByte() == (byte)PacketType.Serialized)
                _packetProcessor.ReadAllPackets(reader, peer);
        };
        _linkManager = new NetManager(listener) { AutoRecycle = true, IPv6Enabled = true };
        _linkManager.Start();
        BasePlayablePawnLogic.ServerPortalCrossed += OnPawnCrossed;
        DroppedItemEntity.ServerCrossed += OnItemCrossed;
        BaseProjectileEntity.ServerProjectileCrossed += OnProjectileCrossed;
    }

    private void StopLinks()
    {
        BasePlayablePawnLogic.ServerPortalCrossed -= OnPawnCrossed;
        DroppedItemEntity.ServerCrossed -= OnItemCrossed;
        BaseProjectileEntity.ServerProjectileCrossed -= OnProjectileCrossed;
        _linkManager.Stop();
    }

    // Dials each destination world's server until linked; a transfer waits no longer than its timeout for an answer.
    private void UpdateLinks()
    {
        foreach (var (token, transfer) in _transfers.ToArray())
            if (Time.time > transfer.Deadline)
                Finish(token, false);
        if (Time.time < _nextDial)
            return;
        _nextDial = Time.time + LinkRetrySeconds;
        foreach (PortalEntity portal in _manager.GetEntities<PortalEntity>())
        {
            ServerDirectory.Entry destination = ServerDirectory.Get(portal.DestServerId);
            if (_links.ContainsKey(destination.Id) || _dialing.ContainsValue(destination.Id) || string.IsNullOrEmpty(destination.Address))
                continue;
            NetPeer peer = _linkManager.Connect(destination.Address, destination.Port, NetworkGeneral.CurrentGameKey);
            if (peer != null)
                _dialing[peer] = destination.Id;
        }
    }

    private void OnLinkConnected(NetPeer peer)
    {
        if (!_dialing.Remove(peer, out byte id))
            return;
        _links[id] = peer;
        NetSend.Send(_writer, _packetProcessor, peer, new ServerHelloPacket { ServerId = _entry.Id, GameHash = _gameHash },
            DeliveryMethod.ReliableOrdered);
        Debug.Log($"[S] {_entry.Game}: linked to the {ServerDirectory.Get(id).Game} server");
    }

    private void OnLinkDisconnected(NetPeer peer, DisconnectInfo info)
    {
        _dialing.Remove(peer);
        foreach (var (id, link) in _links.ToArray())
            if (link == peer)
            {
                _links.Remove(id);
                Debug.Log($"[S] {_entry.Game}: link to the {ServerDirectory.Get(id).Game} server lost: {info.Reason}");
            }
    }

    // A server peer greets with its id and game hash: one of this world's portal neighbours, built from the same game.
    private void OnServerHello(ServerHelloPacket hello, NetPeer peer)
    {
        if (hello.GameHash != _gameHash || _clients.ContainsKey(peer) ||
            !_manager.GetEntities<PortalEntity>().Any(p => p.DestServerId == hello.ServerId))
        {
            Debug.LogWarning($"[S] {_entry.Game}: {peer} is no server of a neighbour world (id {hello.ServerId}, hash {hello.GameHash})");
            peer.Disconnect();
            return;
        }
        _serverPeers[peer] = hello.ServerId;
        Debug.Log($"[S] {_entry.Game}: {peer} is the {ServerDirectory.Get(hello.ServerId).Game} server");
    }

    private void OnPawnCrossed(BasePlayablePawnLogic pawn, PortalEntity portal, Vector3 preCrossPosition)
    {
        if (pawn.EntityManager != _manager)
            return;
        var controller = (BasePawnController)pawn.Controller;
        pawn.SetMigrating(true);
        PawnCrossSnapshot snapshot = pawn.CaptureCrossSnapshot(portal, pawn.RawLook);
        InventoryEntity inventory = pawn.OwnInventory;
        Send(portal.DestServerId, new EntityTransferPacket
        {
            Kind = (byte)TransferKind.Pawn, EntityKind = (ushort)PawnSpawner.KindOf(pawn),
            SessionId = _clients.Values.FirstOrDefault(c => c.Controller == controller)?.SessionId ?? 0,
            Position = snapshot.Position, Velocity = snapshot.Velocity, Look = snapshot.Look, YawDelta = snapshot.YawDelta,
            State = snapshot.State,
            Slots = inventory == null ? Array.Empty<ItemStack>() : Enumerable.Range(0, inventory.SlotCount).Select(inventory.GetSlot).ToArray(),
        }, new Transfer { Entity = pawn, Controller = controller, PreCrossPosition = preCrossPosition });
    }

    private void OnItemCrossed(DroppedItemEntity item, PortalEntity portal)
    {
        if (item.EntityManager != _manager)
            return;
        ItemStack stack = item.Stack;
        Send(portal.DestServerId, new EntityTransferPacket
        {
            Kind = (byte)TransferKind.Item, Position = portal.MapPoint(item.Position), Velocity = portal.MapDirection(item.Velocity),
            ItemType = (int)stack.itemType, StackSize = stack.stackSize, Durability = stack.durability,
        }, new Transfer { Entity = item });
    }

    // A projectile is reported before this tick's flight, which passes the portal: it goes on from the far end of that flight,
    // and is gone here at once (nothing of its flight behind the portal may still hit).
    private void OnProjectileCrossed(BaseProjectileEntity projectile, PortalEntity portal)
    {
        if (projectile.EntityManager != _manager)
            return;
        Vector3 through = projectile.Position + projectile.Velocity * NetworkGeneral.SecondsPerTick;
        if (Send(portal.DestServerId, new EntityTransferPacket
            {
                Kind = (byte)TransferKind.Projectile, EntityKind = (ushort)ProjectileSpawner.KindOf(projectile),
                Position = portal.MapPoint(through), Velocity = portal.MapDirection(projectile.Velocity),
                RemainingLife = projectile.RemainingLife,
            }, new Transfer { Entity = projectile }))
            projectile.Destroy();
    }

    private bool Send(byte destServerId, EntityTransferPacket packet, Transfer transfer)
    {
        packet.Token = ++_lastToken;
        transfer.Deadline = Time.time + TransferTimeoutSeconds;
        _transfers[packet.Token] = transfer;
        string destination = ServerDirectory.Get(destServerId).Game.ToString();
        if (!_links.TryGetValue(destServerId, out NetPeer link))
        {
            Debug.Log($"[S] {_entry.Game}: no link to the {destination} server for {transfer.Entity}");
            Finish(packet.Token, false);
            return false;
        }
        NetSend.SendSerializable(_writer, _packetProcessor, link, ref packet, DeliveryMethod.ReliableOrdered);
        Debug.Log($"[S] {_entry.Game}: hands {transfer.Entity} to the {destination} server (transfer {packet.Token})");
        return true;
    }

    private void OnTransferAck(TransferAckPacket ack, NetPeer peer)
    {
        if (_links.ContainsValue(peer))
            Finish(ack.Token, ack.Accepted);
    }

    // Accepted: the player's controller here waits without respawning and the source copy is gone. Refused or unanswered:
    // the pawn stands back where it was before the crossing (an item stays where it fell; a projectile is gone either way).
    private void Finish(ulong token, bool accepted)
    {
        if (!_transfers.Remove(token, out Transfer transfer))
            return;
        Debug.Log($"[S] {_entry.Game}: transfer {token} of {transfer.Entity} {(accepted ? "accepted" : "refused")}");
        if (transfer.Entity.IsDestroyed)
            return;
        if (accepted)
        {
            transfer.Controller?.CompleteHandoff();
            transfer.Entity.Destroy();
        }
        else if (transfer.Entity is BasePlayablePawnLogic pawn)
        {
            pawn.RestoreAfterFailedTransfer(transfer.PreCrossPosition);
        }
    }

    // The destination finds the player by session (joined here as a spectator within portal distance, or still playing),
    // spawns the pawn's kind with its crossed state, catches it up on the input the player relayed meanwhile, hands control back.
    private void OnEntityTransfer(EntityTransferPacket packet, NetPeer peer)
    {
        if (!_serverPeers.ContainsKey(peer))
            return;
        bool accepted = Receive(packet);
        Debug.Log($"[S] {_entry.Game}: {(accepted ? "accepts" : "refuses")} {(TransferKind)packet.Kind} transfer {packet.Token} " +
                  $"from the {ServerDirectory.Get(_serverPeers[peer]).Game} server at {packet.Position}");
        NetSend.Send(_writer, _packetProcessor, peer, new TransferAckPacket { Token = packet.Token, Accepted = accepted },
            DeliveryMethod.ReliableOrdered);
    }

    private bool Receive(EntityTransferPacket packet)
    {
        switch ((TransferKind)packet.Kind)
        {
            case TransferKind.Pawn:
                Client client = _clients.Values.FirstOrDefault(c => c.SessionId == packet.SessionId);
                if (client == null)
                    return false;
                BasePlayablePawnLogic pawn = PawnSpawner.SpawnKind(_manager, (GameEntities)packet.EntityKind);
                pawn.ApplyTransfer(packet);
                // Caught up before control resumes: a controlled pawn's update takes its input from the controller instead.
                while (client.Relay.Count > 0)
                    pawn.ServerCatchUp(client.Relay.Dequeue());
                client.Controller.ResumeControl(pawn);
                return true;
            case TransferKind.Item:
                _manager.AddEntity<DroppedItemEntity>(i => i.Initialize(packet.Position,
                    new ItemStack((ItemType)packet.ItemType, packet.StackSize, packet.Durability), packet.Velocity));
                return true;
            case TransferKind.Projectile:
                ProjectileSpawner.SpawnKind(_manager, (GameEntities)packet.EntityKind)
                    .InitTransfer(packet.Position, packet.Velocity, packet.RemainingLife);
                return true;
            default:
                return false;
        }
    }
}
