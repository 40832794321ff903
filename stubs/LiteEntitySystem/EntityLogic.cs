// Working replacement for LiteEntitySystem's EntityLogic family (EntityLogic, PredictableEntityLogic, PawnLogic, SingletonEntityLogic), written from their callers.
using System;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem
{
    public readonly struct EntityParams
    {
        internal readonly ushort ClassId;
        internal readonly ushort Id;
        internal readonly byte Version;
        internal readonly EntityManager EntityManager;

        internal EntityParams(ushort classId, ushort id, byte version, EntityManager entityManager)
        {
            ClassId = classId;
            Id = id;
            Version = version;
            EntityManager = entityManager;
        }
    }

    public abstract class EntityLogic : InternalEntity
    {
        internal EntitySharedReference ParentRef;
        internal SyncGroup EnabledGroups = SyncGroup.All;

        public EntitySharedReference ParentId => ParentRef;

        protected EntityLogic(EntityParams entityParams) : base(entityParams) { }

        public T GetParent<T>() where T : EntityLogic =>
            EntityManager.TryGetEntityById(ParentRef, out T parent) ? parent : null;

        public void SetParent(EntityLogic parent)
        {
            ParentRef = parent;
            if (parent != null)
                SetOwnerRecursive(parent.InternalOwnerId);
        }

        internal void SetOwnerRecursive(byte ownerId)
        {
            InternalOwnerId = ownerId;
            foreach (EntityLogic child in EntityManager.ChildrenOf(this))
                child.SetOwnerRecursive(ownerId);
        }

        public bool IsSyncGroupEnabled(SyncGroup group) => (EnabledGroups & group) != 0;

        protected virtual void OnSyncGroupsChanged(SyncGroup enabledGroups) { }
        protected virtual void OnBeforeParentDestroy() { }
        protected virtual void OnLagCompensationStart() { }
        protected virtual void OnLagCompensationEnd() { }

        internal void CallSyncGroupsChanged(SyncGroup groups) => OnSyncGroupsChanged(groups);
        internal void CallBeforeParentDestroy() => OnBeforeParentDestroy();
        internal void CallLagCompensation(bool start)
        {
            if (start) OnLagCompensationStart();
            else OnLagCompensationEnd();
        }

        /// <summary>
        /// On a client, this stub returns null and creates nothing. In LiteEntitySystem, the client
        /// spawns a local predicted entity there, which the server's entity later replaces.
        /// </summary>
        public T AddPredictedEntity<T>(Action<T> initMethod = null) where T : EntityLogic =>
            EntityManager is ServerEntityManager server ? server.AddEntity(this, initMethod) : null;

        public void AddPredictedEntity<T>(ref SyncVar<EntitySharedReference> field, Action<T> initMethod = null)
            where T : EntityLogic
        {
            T entity = AddPredictedEntity(initMethod);
            if (entity != null)
                field.Value = entity;
        }

        public void EnableLagCompensationForOwner() => ToggleLagCompensation(true);
        public void DisableLagCompensationForOwner() => ToggleLagCompensation(false);

        private void ToggleLagCompensation(bool start)
        {
            if (EntityManager.IsClient)
                return;
            foreach (EntityLogic entity in EntityManager.GetEntities<EntityLogic>())
                if (entity.InternalOwnerId != InternalOwnerId || entity.InternalOwnerId == EntityManager.ServerPlayerId)
                    entity.CallLagCompensation(start);
        }
    }

    public abstract class PredictableEntityLogic : EntityLogic
    {
        protected PredictableEntityLogic(EntityParams entityParams) : base(entityParams) { }

        protected virtual void OnReplacingLocal(EntityLogic localEntity) { }
    }

    public abstract class PawnLogic : PredictableEntityLogic
    {
        internal ControllerLogic CurrentController;

        public ControllerLogic Controller =>
            CurrentController != null && !CurrentController.IsDestroyed && CurrentController.ControlledPawn == this
                ? CurrentController
                : null;

        protected PawnLogic(EntityParams entityParams) : base(entityParams) { }

        protected override void Update() => Controller?.CallBeforeControlledUpdate();
    }

    public abstract class SingletonEntityLogic : InternalEntity
    {
        protected SingletonEntityLogic(EntityParams entityParams) : base(entityParams) { }
    }

    public struct RemoteCall<T> where T : unmanaged
    {
        internal int Id;
    }

    public struct RPCRegistrator
    {
        internal InternalEntity Entity;

        public void CreateRPCAction<TEntity, T>(TEntity self, Action<T> method, ref RemoteCall<T> remoteCall,
            ExecuteFlags flags = ExecuteFlags.SendToAll) where TEntity : InternalEntity where T : unmanaged
        {
            remoteCall.Id = Entity.Rpcs.Count;
            Entity.Rpcs.Add((data => method(System.Runtime.InteropServices.MemoryMarshal.Read<T>(data)), flags));
        }

        public void BindOnChange<TEntity, T>(TEntity self, ref SyncVar<T> syncVar, Action<T> onChangedAction,
            BindOnChangeFlags flags = BindOnChangeFlags.ExecuteOnSync) where TEntity : InternalEntity where T : unmanaged =>
            syncVar.SetOnChange(onChangedAction, flags);
    }
}
