// Working replacement for LiteEntitySystem's InternalEntity (the base of every entity), written from its callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using LiteEntitySystem.Collections;

namespace LiteEntitySystem.Internal
{
    internal delegate void RpcInvoker(ReadOnlySpan<byte> data);

    public abstract class InternalEntity
    {
        public readonly ushort Id;
        public readonly byte Version;
        public readonly ushort ClassId;
        public readonly EntityManager EntityManager;

        internal byte InternalOwnerId;
        internal bool Local;
        internal bool Constructed;
        internal readonly List<ISyncMember> SyncMembers = new();
        internal readonly List<(RpcInvoker Invoke, ExecuteFlags Flags)> Rpcs = new();
        internal readonly EntityFlags Flags;

        public ServerEntityManager ServerManager => EntityManager as ServerEntityManager;
        public byte OwnerId => InternalOwnerId;
        public bool IsDestroyed { get; internal set; }
        public bool IsLocal => Local;
        public bool IsLocalStandalone => Local && EntityManager.IsClient;
        public bool IsLocalControlled => InternalOwnerId == EntityManager.InternalPlayerId;

        protected InternalEntity(EntityParams entityParams)
        {
            Id = entityParams.Id;
            Version = entityParams.Version;
            ClassId = entityParams.ClassId;
            EntityManager = entityParams.EntityManager;
            Flags = GetType().GetCustomAttribute<EntityFlagsAttribute>(true)?.Flags ?? 0;
            SyncLayout.Collect(this, this, SyncFlags.None, SyncMembers);
        }

        protected virtual void OnConstructed() { }
        protected virtual void OnLateConstructed() { }
        protected virtual void Update() { }
        protected virtual void VisualUpdate() { }
        protected virtual void OnDestroy() { }
        protected virtual void RegisterRPC(ref RPCRegistrator r) { }

        internal void CallConstructed()
        {
            Constructed = true;
            // Interpolation starts from the first values, not from the defaults.
            foreach (ISyncMember member in SyncMembers)
                member.SavePrevious();
            OnConstructed();
        }

        internal void CallLateConstructed() => OnLateConstructed();
        internal void CallUpdate() => Update();
        internal void CallVisualUpdate() => VisualUpdate();
        internal void CallOnDestroy() => OnDestroy();

        internal void CallRegisterRPC()
        {
            var r = new RPCRegistrator { Entity = this };
            RegisterRPC(ref r);
            var s = new SyncableRPCRegistrator();
            foreach (SyncableField field in SyncLayout.SyncableFields(this))
                field.CallRegisterRPC(ref s);
        }

        public virtual void Destroy()
        {
            if (IsDestroyed || (EntityManager.IsClient && !Local))
                return;
            EntityManager.DestroyEntity(this);
        }

        protected void ExecuteRPC<T>(ref RemoteCall<T> remoteCall, T value) where T : unmanaged
        {
            if (IsDestroyed || remoteCall.Id < 0 || remoteCall.Id >= Rpcs.Count)
                return;
            var (invoke, flags) = Rpcs[remoteCall.Id];
            ReadOnlySpan<byte> data = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1));
            if (EntityManager is ServerEntityManager server)
            {
                if ((flags & ExecuteFlags.ExecuteOnServer) != 0)
                    invoke(data);
                server.QueueRpc(this, (byte)remoteCall.Id, flags, data);
            }
            else if ((flags & ExecuteFlags.ExecuteOnPrediction) != 0 && IsLocalControlled)
            {
                invoke(data);
            }
        }

        internal void WriteMembers(ByteBuffer buffer, Func<SyncFlags, bool> include)
        {
            foreach (ISyncMember member in SyncMembers)
                if (include(member.Flags))
                    member.Write(buffer);
        }

        internal void ReadMembers(ByteBuffer buffer, Func<SyncFlags, bool> include, bool notify)
        {
            foreach (ISyncMember member in SyncMembers)
                if (include(member.Flags))
                    member.Read(buffer, notify);
        }

        public override string ToString() => $"{GetType().Name}({Id}:{Version})";
    }

    internal static class SyncLayout
    {
        private static readonly Dictionary<Type, (FieldInfo Field, SyncFlags Flags)[]> Cache = new();

        internal static (FieldInfo Field, SyncFlags Flags)[] FieldsOf(Type type)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var cached))
                    return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    chain.Insert(0, t);
                var result = new List<(FieldInfo, SyncFlags)>();
                foreach (Type t in chain)
                {
                    var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.DeclaredOnly);
                    Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    foreach (FieldInfo f in fields)
                    {
                        Type ft = f.FieldType;
                        bool syncVar = ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(SyncVar<>);
                        if (syncVar || typeof(SyncableField).IsAssignableFrom(ft))
                            result.Add((f, f.GetCustomAttribute<SyncVarFlagsAttribute>()?.Flags ?? SyncFlags.None));
                    }
                }
                return Cache[type] = result.ToArray();
            }
        }

        internal static void Collect(InternalEntity entity, object holder, SyncFlags outer, List<ISyncMember> members)
        {
            foreach (var (field, flags) in FieldsOf(holder.GetType()))
            {
                object value = field.GetValue(holder);
                if (value == null)
                {
                    if (!field.FieldType.IsGenericType || field.FieldType.GetGenericTypeDefinition() != typeof(SyncVar<>))
                        continue;
                    value = Activator.CreateInstance(field.FieldType);
                    field.SetValue(holder, value);
                }
                if (value is SyncableField syncable)
                    syncable.ParentEntity = entity;
                if (value is ISyncMember member)
                {
                    member.Bind(entity, outer | flags);
                    members.Add(member);
                }
                else
                {
                    Collect(entity, value, outer | flags, members);
                }
            }
        }

        internal static IEnumerable<SyncableField> SyncableFields(object holder)
        {
            foreach (var (field, _) in FieldsOf(holder.GetType()))
            {
                if (field.GetValue(holder) is not SyncableField syncable)
                    continue;
                yield return syncable;
                foreach (SyncableField inner in SyncableFields(syncable))
                    yield return inner;
            }
        }
    }
}
