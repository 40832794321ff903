// Working replacement for LiteEntitySystem's EntityManager (what server and client managers share), written from its callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem
{
    public abstract class EntityManager
    {
        public const byte ServerPlayerId = 0;

        static EntityManager()
        {
            Lerps<float>.Fn = (a, b, t) => a + (b - a) * t;
        }

        public static void RegisterFieldType<T>(Func<T, T, float, T> interpolator) where T : unmanaged =>
            Lerps<T>.Fn = interpolator;

        public abstract bool IsServer { get; }
        public bool IsClient => !IsServer;
        public ushort Tick { get; protected set; }
        public byte FramesPerSecond { get; protected set; }
        public double DeltaTime => 1.0 / FramesPerSecond;
        public float DeltaTimeF => 1f / FramesPerSecond;
        public float LerpFactor { get; protected set; }
        /// <summary>
        /// Always false here, because this manager never rolls back, whereas LiteEntitySystem's
        /// client reports true while it replays ticks during a rollback.
        /// </summary>
        public bool InRollBackState => false;
        public PlayerKind LocalPlayerKind { get; set; } = PlayerKind.Human;
        public byte InternalPlayerId { get; protected set; }

        internal readonly EntityTypesMap TypesMap;
        internal readonly byte HeaderByte;
        internal readonly SortedDictionary<ushort, InternalEntity> Entities = new();
        private readonly Dictionary<Type, SingletonEntityLogic> _singletons = new();
        private readonly List<Action> _changes = new();
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private double _lastTime;
        protected double Accumulator;

        protected EntityManager(EntityTypesMap typesMap, byte headerByte, byte framesPerSecond)
        {
            TypesMap = typesMap;
            HeaderByte = headerByte;
            FramesPerSecond = framesPerSecond;
        }

        public abstract void Update();

        public T GetSingleton<T>() where T : SingletonEntityLogic => TryGetSingleton(out T singleton) ? singleton : null;

        public bool TryGetSingleton<T>(out T singleton) where T : SingletonEntityLogic
        {
            singleton = _singletons.TryGetValue(typeof(T), out SingletonEntityLogic s) && !s.IsDestroyed ? (T)s : null;
            return singleton != null;
        }

        public bool TryGetEntityById<T>(EntitySharedReference reference, out T entity) where T : InternalEntity
        {
            entity = reference.IsValid && Entities.TryGetValue(reference.Id, out InternalEntity e) &&
                     e.Version == reference.Version && !e.IsDestroyed ? e as T : null;
            return entity != null;
        }

        /// <summary>
        /// Copies the undestroyed entities of type T into a new list on each call, so entities made
        /// afterwards never appear in it, unlike LiteEntitySystem's filter, which stays current.
        /// </summary>
        public IEnumerable<T> GetEntities<T>() where T : InternalEntity
        {
            var result = new List<T>();
            foreach (InternalEntity e in Entities.Values)
                if (e is T t && !e.IsDestroyed)
                    result.Add(t);
            return result;
        }

        public int GetSyncVarSnapshotSize(InternalEntity entity) => Snapshot(entity).Position;

        public void WriteSyncVarSnapshot(InternalEntity entity, byte[] target) => Snapshot(entity).Span.CopyTo(target);

        public void ReadSyncVarSnapshot(InternalEntity entity, byte[] source)
        {
            var buffer = new ByteBuffer(source);
            foreach (ISyncMember member in entity.SyncMembers)
                if (member.InSnapshot)
                    member.Read(buffer, false);
        }

        private static ByteBuffer Snapshot(InternalEntity entity)
        {
            var buffer = new ByteBuffer();
            foreach (ISyncMember member in entity.SyncMembers)
                if (member.InSnapshot)
                    member.Write(buffer);
            return buffer;
        }

        internal static bool Include(SyncFlags flags, bool isOwner, SyncGroup enabled)
        {
            if ((flags & SyncFlags.OnlyForOwner) != 0 && !isOwner)
                return false;
            if ((flags & SyncFlags.OnlyForOtherPlayers) != 0 && isOwner)
                return false;
            var groups = (SyncGroup)(((int)flags >> 7) & 31);
            return groups == 0 || (groups & enabled) != 0;
        }

        internal InternalEntity Construct(ushort classId, ushort id, byte version, byte ownerId, bool local,
            EntitySharedReference parent)
        {
            var (type, ctor) = TypesMap.ById[classId];
            InternalEntity entity = ctor(new EntityParams(classId, id, version, this));
            entity.InternalOwnerId = ownerId;
            entity.Local = local;
            if (entity is EntityLogic logic)
                logic.ParentRef = parent;
            Entities[id] = entity;
            if (entity is SingletonEntityLogic singleton)
                for (Type t = type; t != typeof(SingletonEntityLogic); t = t.BaseType)
                    _singletons[t] = singleton;
            entity.CallRegisterRPC();
            return entity;
        }

        internal static void Finish<T>(T entity, Action<T> init) where T : InternalEntity
        {
            init?.Invoke(entity);
            entity.CallConstructed();
            entity.CallLateConstructed();
        }

        internal ushort ClassIdOf<T>() => TypesMap.IdByType[typeof(T)];

        internal List<EntityLogic> ChildrenOf(EntityLogic parent)
        {
            var children = new List<EntityLogic>();
            EntitySharedReference parentRef = parent;
            foreach (InternalEntity e in Entities.Values)
                if (e is EntityLogic logic && logic.ParentRef == parentRef && !e.IsDestroyed && e != parent)
                    children.Add(logic);
            return children;
        }

        internal void DestroyEntity(InternalEntity entity)
        {
            if (entity.IsDestroyed)
                return;
            if (IsServer && entity is EntityLogic logic)
            {
                EntitySharedReference selfRef = logic;
                foreach (EntityLogic child in ChildrenOf(logic))
                {
                    child.CallBeforeParentDestroy();
                    if (child.ParentRef == selfRef)
                        DestroyEntity(child);
                }
            }
            entity.IsDestroyed = true;
            entity.CallOnDestroy();
            Entities.Remove(entity.Id);
            if (entity is SingletonEntityLogic)
            {
                var keys = new List<Type>();
                foreach (var pair in _singletons)
                    if (pair.Value == entity)
                        keys.Add(pair.Key);
                foreach (Type key in keys)
                    _singletons.Remove(key);
            }
            OnEntityDestroyed(entity);
        }

        internal virtual void OnEntityDestroyed(InternalEntity entity) { }

        internal void QueueChange(Action change) => _changes.Add(change);

        internal void FlushChanges()
        {
            for (int i = 0; i < _changes.Count; i++)
                _changes[i]();
            _changes.Clear();
        }

        internal List<InternalEntity> EntitySnapshot() => new(Entities.Values);

        // Runs the ticks that the elapsed time holds, at most five at once.
        protected void RunTicks(double elapsed, Action logicTick)
        {
            Accumulator += elapsed;
            int ticks = 0;
            while (Accumulator >= DeltaTime)
            {
                Accumulator -= DeltaTime;
                logicTick();
                if (++ticks == 5)
                {
                    Accumulator = 0;
                    break;
                }
            }
            // The ticks' own work is not time that passed between updates.
            _lastTime = _stopwatch.Elapsed.TotalSeconds;
        }

        protected double TakeElapsed()
        {
            double now = _stopwatch.Elapsed.TotalSeconds;
            double elapsed = now - _lastTime;
            _lastTime = now;
            return elapsed;
        }

        protected void DestroyAll()
        {
            foreach (InternalEntity entity in EntitySnapshot())
            {
                entity.IsDestroyed = true;
                entity.CallOnDestroy();
            }
            Entities.Clear();
            _singletons.Clear();
            _changes.Clear();
        }
    }
}
