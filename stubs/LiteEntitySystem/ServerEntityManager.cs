// Working replacement for LiteEntitySystem's ServerEntityManager, written from its callers.
using System;
using System.Collections.Generic;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;
using LiteEntitySystem.Transport;

namespace LiteEntitySystem
{
    public class ServerEntityManager : EntityManager
    {
        internal const byte StatePacket = 0, InputPacket = 1, RequestPacket = 2;
        internal const ushort MaxServerId = 32767;

        private readonly NetPlayer[] _players = new NetPlayer[256];
        private readonly List<NetPlayer> _playerList = new();
        private readonly Dictionary<NetPlayer, (ByteBuffer Data, ushort Count)> _rpcs = new();
        private readonly List<EntitySharedReference> _destroyed = new();
        private readonly Queue<ushort> _freeIds = new();
        private readonly byte[] _versions = new byte[MaxServerId + 1];
        private readonly ByteBuffer _packet = new();
        private readonly ByteBuffer _record = new();
        private ushort _nextId = 1;

        public override bool IsServer => true;

        public ServerEntityManager(EntityTypesMap typesMap, byte packetHeader, byte framesPerSecond)
            : base(typesMap, packetHeader, framesPerSecond)
        {
            InternalPlayerId = ServerPlayerId;
        }

        public NetPlayer AddPlayer(AbstractNetPeer peer)
        {
            byte id = 1;
            while (_players[id] != null)
                id++;
            var player = new NetPlayer(peer, id);
            _players[id] = player;
            _playerList.Add(player);
            return player;
        }

        public void RemovePlayer(NetPlayer player)
        {
            if (player == null || _players[player.Id] != player)
                return;
            foreach (InternalEntity entity in EntitySnapshot())
                if (entity.InternalOwnerId == player.Id)
                    entity.Destroy();
            _players[player.Id] = null;
            _playerList.Remove(player);
            _rpcs.Remove(player);
        }

        public NetPlayer GetPlayer(byte id) => _players[id];

        public T AddEntity<T>(Action<T> initMethod = null) where T : EntityLogic => AddEntity(null, initMethod);

        public T AddEntity<T>(EntityLogic parent, Action<T> initMethod = null) where T : EntityLogic =>
            Add(parent?.InternalOwnerId ?? ServerPlayerId, parent, initMethod);

        public T AddSingleton<T>(Action<T> initMethod = null) where T : SingletonEntityLogic =>
            Add(ServerPlayerId, null, initMethod);

        public T AddController<T>(NetPlayer owner, Action<T> initMethod = null) where T : ControllerLogic =>
            Add(owner.Id, null, initMethod);

        private T Add<T>(byte ownerId, EntityLogic parent, Action<T> initMethod) where T : InternalEntity
        {
            ushort id = _freeIds.Count > 0 && _nextId > MaxServerId ? _freeIds.Dequeue() : _nextId++;
            var entity = (T)Construct(ClassIdOf<T>(), id, _versions[id], ownerId, false, parent);
            Finish(entity, initMethod);
            return entity;
        }

        public void ToggleSyncGroup(NetPlayer player, EntityLogic entity, SyncGroup group, bool enabled)
        {
            if (player == null || entity == null)
                return;
            player.DisabledGroups.TryGetValue(entity.Id, out SyncGroup disabled);
            player.DisabledGroups[entity.Id] = enabled ? disabled & ~group : disabled | group;
        }

        public void ToggleSyncGroup(byte playerId, EntityLogic entity, SyncGroup group, bool enabled) =>
            ToggleSyncGroup(GetPlayer(playerId), entity, group, enabled);

        internal override void OnEntityDestroyed(InternalEntity entity)
        {
            _destroyed.Add(entity);
            _versions[entity.Id]++;
            _freeIds.Enqueue(entity.Id);
            foreach (NetPlayer player in _playerList)
                player.DisabledGroups.Remove(entity.Id);
        }

        internal void QueueRpc(InternalEntity entity, byte rpcId, ExecuteFlags flags, ReadOnlySpan<byte> data)
        {
            foreach (NetPlayer player in _playerList)
            {
                bool isOwner = entity.InternalOwnerId == player.Id;
                if (!(isOwner ? (flags & ExecuteFlags.SendToOwner) != 0 : (flags & ExecuteFlags.SendToOther) != 0))
                    continue;
                if (!_rpcs.TryGetValue(player, out var queue))
                    queue = (new ByteBuffer(), 0);
                queue.Data.Put(entity.Id);
                queue.Data.Put(entity.Version);
                queue.Data.Put(rpcId);
                queue.Data.Put((ushort)data.Length);
                queue.Data.Put(data);
                _rpcs[player] = (queue.Data, (ushort)(queue.Count + 1));
            }
        }

        public void Deserialize(AbstractNetPeer peer, ReadOnlySpan<byte> data)
        {
            NetPlayer player = peer.AssignedPlayer;
            if (player == null || data.Length < 4 || data[0] != HeaderByte)
                return;
            var buffer = new ByteBuffer(data) { Position = 2 };
            if (data[1] == InputPacket)
            {
                player.StateATick = buffer.Get<ushort>();
                if (Entities.TryGetValue(buffer.Get<ushort>(), out InternalEntity e) && e is ControllerLogic c &&
                    c.InternalOwnerId == player.Id)
                    c.ReadInput(buffer);
            }
            else if (data[1] == RequestPacket)
            {
                if (Entities.TryGetValue(buffer.Get<ushort>(), out InternalEntity e) && e is ControllerLogic c &&
                    c.InternalOwnerId == player.Id)
                    c.ReceiveRequest(buffer.Get<int>(), data.Slice(buffer.Position));
            }
        }

        public override void Update()
        {
            RunTicks(TakeElapsed(), LogicTick);
        }

        private void LogicTick()
        {
            Tick++;
            List<InternalEntity> entities = EntitySnapshot();
            foreach (InternalEntity entity in entities)
                if (entity is ControllerLogic controller)
                    controller.NextServerInput();
            foreach (InternalEntity entity in entities)
                if (!entity.IsDestroyed && ((entity.Flags & EntityFlags.Updateable) != 0 || entity is PawnLogic ||
                                            entity is ControllerLogic))
                    entity.CallUpdate();
            foreach (NetPlayer player in _playerList)
                SendState(player);
            _destroyed.Clear();
        }

        private void SendState(NetPlayer player)
        {
            _packet.Position = 0;
            _packet.Put(HeaderByte);
            _packet.Put(StatePacket);
            _packet.Put(Tick);
            _packet.Put(FramesPerSecond);
            _packet.Put(player.Id);
            int countPosition = _packet.Position;
            _packet.Put((ushort)0);
            ushort count = 0;
            foreach (InternalEntity entity in Entities.Values)
            {
                WriteRecord(entity, player);
                if (player.LastSent.TryGetValue(entity.Id, out byte[] last) && _record.Span.SequenceEqual(last))
                    continue;
                player.LastSent[entity.Id] = _record.Span.ToArray();
                _packet.Put(_record.Span);
                count++;
            }
            int end = _packet.Position;
            _packet.Position = countPosition;
            _packet.Put(count);
            _packet.Position = end;

            if (_rpcs.Remove(player, out var rpcs))
            {
                _packet.Put(rpcs.Count);
                _packet.Put(rpcs.Data.Span);
            }
            else
            {
                _packet.Put((ushort)0);
            }

            countPosition = _packet.Position;
            _packet.Put((ushort)0);
            count = 0;
            foreach (EntitySharedReference destroyed in _destroyed)
            {
                if (!player.LastSent.Remove(destroyed.Id))
                    continue;
                _packet.Put(destroyed.Id);
                _packet.Put(destroyed.Version);
                count++;
            }
            end = _packet.Position;
            _packet.Position = countPosition;
            _packet.Put(count);
            _packet.Position = end;

            // On each tick this stub sends each player every entity record whose bytes differ from
            // the last one sent to that player, each record whole and over a reliable ordered
            // channel. LiteEntitySystem's server instead sends delta state unreliably and uses the
            // reliable channel for baselines.
            player.Peer.SendReliableOrdered(_packet.Span);
            player.Peer.TriggerSend();
        }

        private void WriteRecord(InternalEntity entity, NetPlayer player)
        {
            player.DisabledGroups.TryGetValue(entity.Id, out SyncGroup disabled);
            bool isOwner = entity.InternalOwnerId == player.Id;
            // Sync groups hide fields from the other players: an owner always reads its own entities (its own inventory).
            var enabled = isOwner ? SyncGroup.All : SyncGroup.All & ~disabled;
            _record.Position = 0;
            _record.Put(entity.Id);
            _record.Put(entity.Version);
            _record.Put(entity.ClassId);
            _record.Put(entity is EntityLogic logic ? logic.ParentRef : default);
            _record.Put(entity.InternalOwnerId);
            _record.Put(entity is ControllerLogic controller ? controller.ControlledRef : default);
            _record.Put((byte)enabled);
            int lengthPosition = _record.Position;
            _record.Put((ushort)0);
            entity.WriteMembers(_record, flags => Include(flags, isOwner, enabled));
            int end = _record.Position;
            _record.Position = lengthPosition;
            _record.Put((ushort)(end - lengthPosition - 2));
            _record.Position = end;
        }
    }
}
