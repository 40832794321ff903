// Working replacement for LiteEntitySystem's ClientEntityManager, written from its callers.
using System;
using System.Collections.Generic;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;
using LiteEntitySystem.Transport;

namespace LiteEntitySystem
{
    public class ClientEntityManager : EntityManager
    {
        private readonly AbstractNetPeer _peer;
        private readonly Queue<byte[]> _received = new();
        private readonly ByteBuffer _send = new();
        private ushort _nextLocalId = ushort.MaxValue;

        public override bool IsServer => false;
        public ushort ServerTick { get; private set; }

        /// <summary>
        /// This stub ignores maxHistorySize, which in LiteEntitySystem sets how many past states
        /// the client keeps.
        /// </summary>
        public ClientEntityManager(EntityTypesMap typesMap, AbstractNetPeer netPeer, byte headerByte,
            MaxHistorySize maxHistorySize) : base(typesMap, headerByte, 0)
        {
            _peer = netPeer;
            InternalPlayerId = byte.MaxValue;
        }

        public void Deserialize(ReadOnlySpan<byte> data)
        {
            if (data.Length > 1 && data[0] == HeaderByte && data[1] == ServerEntityManager.StatePacket)
                _received.Enqueue(data.ToArray());
        }

        public T AddStandaloneEntity<T>(Action<T> initMethod = null) where T : EntityLogic
        {
            var entity = (T)Construct(ClassIdOf<T>(), _nextLocalId--, 0, InternalPlayerId, true, default);
            Finish(entity, initMethod);
            return entity;
        }

        public void Reset()
        {
            DestroyAll();
            _received.Clear();
            FramesPerSecond = 0;
        }

        public override void Update()
        {
            double elapsed = TakeElapsed();
            if (FramesPerSecond == 0)
            {
                if (_received.Count == 0)
                    return;
                FramesPerSecond = _received.Peek()[4];
                LogicTick();
            }
            else
                RunTicks(elapsed, LogicTick);
            LerpFactor = (float)Math.Clamp(Accumulator / DeltaTime, 0, 1);
            foreach (InternalEntity entity in EntitySnapshot())
                if (!entity.IsDestroyed)
                    entity.CallVisualUpdate();
            FlushChanges();
        }

        /// <summary>
        /// Server state is applied directly here, and there is no rollback or resimulation of
        /// predicted entities, which LiteEntitySystem's client performs.
        /// </summary>
        private void LogicTick()
        {
            foreach (InternalEntity entity in Entities.Values)
                foreach (ISyncMember member in entity.SyncMembers)
                    member.SavePrevious();
            Tick++;
            bool applied = _received.Count > 0;
            while (_received.Count > 0)
                ApplyState(new ByteBuffer(_received.Dequeue()) { Position = 2 });
            if (applied)
                Tick = ServerTick;

            foreach (InternalEntity entity in EntitySnapshot())
                if (!entity.IsDestroyed && UpdatesHere(entity))
                    entity.CallUpdate();
            FlushChanges();

            foreach (InternalEntity entity in Entities.Values)
            {
                if (entity is not ControllerLogic controller || controller.Local || !controller.IsLocalControlled)
                    continue;
                StartPacket(ServerEntityManager.InputPacket);
                _send.Put(ServerTick);
                _send.Put(controller.Id);
                controller.WriteInput(_send);
                _peer.SendReliableOrdered(_send.Span);
            }
            _peer.TriggerSend();
        }

        private bool UpdatesHere(InternalEntity entity) =>
            entity.Local || (entity.Flags & EntityFlags.UpdateOnClient) == EntityFlags.UpdateOnClient ||
            (entity.IsLocalControlled && (entity is PawnLogic || entity is ControllerLogic ||
                                          (entity.Flags & EntityFlags.Updateable) != 0));

        private void StartPacket(byte type)
        {
            _send.Position = 0;
            _send.Put(HeaderByte);
            _send.Put(type);
        }

        internal void SendRequest(ControllerLogic controller, int typeHash, ReadOnlySpan<byte> data)
        {
            StartPacket(ServerEntityManager.RequestPacket);
            _send.Put(controller.Id);
            _send.Put(typeHash);
            _send.Put(data);
            _peer.SendReliableOrdered(_send.Span);
            _peer.TriggerSend();
        }

        private void ApplyState(ByteBuffer buffer)
        {
            ServerTick = buffer.Get<ushort>();
            FramesPerSecond = buffer.Get<byte>();
            InternalPlayerId = buffer.Get<byte>();
            var created = new List<InternalEntity>();
            var regrouped = new List<EntityLogic>();
            int count = buffer.Get<ushort>();
            for (int i = 0; i < count; i++)
            {
                ushort id = buffer.Get<ushort>();
                byte version = buffer.Get<byte>();
                ushort classId = buffer.Get<ushort>();
                var parent = buffer.Get<EntitySharedReference>();
                byte ownerId = buffer.Get<byte>();
                var controlled = buffer.Get<EntitySharedReference>();
                var groups = (SyncGroup)buffer.Get<byte>();
                int end = buffer.Get<ushort>() + buffer.Position;

                if (Entities.TryGetValue(id, out InternalEntity entity) && (entity.Version != version || entity.ClassId != classId))
                {
                    DestroyEntity(entity);
                    entity = null;
                }
                bool isNew = entity == null;
                if (isNew)
                {
                    entity = Construct(classId, id, version, ownerId, false, parent);
                    created.Add(entity);
                }
                entity.InternalOwnerId = ownerId;
                if (entity is ControllerLogic controller)
                    controller.ControlledRef = controlled;
                if (entity is EntityLogic logic)
                {
                    logic.ParentRef = parent;
                    if (!isNew && logic.EnabledGroups != groups)
                        regrouped.Add(logic);
                    logic.EnabledGroups = groups;
                }
                bool isOwner = ownerId == InternalPlayerId;
                entity.ReadMembers(buffer, flags => Include(flags, isOwner, groups), !isNew);
                buffer.Position = end;
            }

            foreach (InternalEntity entity in Entities.Values)
                if (entity is ControllerLogic controller && controller.ControlledPawn is PawnLogic pawn)
                    pawn.CurrentController = controller;
            foreach (InternalEntity entity in created)
                entity.CallConstructed();
            foreach (InternalEntity entity in created)
                entity.CallLateConstructed();
            foreach (EntityLogic logic in regrouped)
                logic.CallSyncGroupsChanged(logic.EnabledGroups);
            FlushChanges();

            count = buffer.Get<ushort>();
            for (int i = 0; i < count; i++)
            {
                ushort id = buffer.Get<ushort>();
                byte version = buffer.Get<byte>();
                byte rpcId = buffer.Get<byte>();
                ReadOnlySpan<byte> data = buffer.GetBytes(buffer.Get<ushort>());
                if (Entities.TryGetValue(id, out InternalEntity entity) && entity.Version == version && rpcId < entity.Rpcs.Count)
                    entity.Rpcs[rpcId].Invoke(data);
            }

            count = buffer.Get<ushort>();
            for (int i = 0; i < count; i++)
            {
                ushort id = buffer.Get<ushort>();
                byte version = buffer.Get<byte>();
                if (Entities.TryGetValue(id, out InternalEntity entity) && entity.Version == version)
                    DestroyEntity(entity);
            }
        }
    }
}
