// Working replacement for LiteEntitySystem's ControllerLogic and HumanControllerLogic, written from their callers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem
{
    public abstract class ControllerLogic : InternalEntity
    {
        internal EntitySharedReference ControlledRef;

        public virtual bool IsBot => false;

        internal PawnLogic ControlledPawn =>
            EntityManager.TryGetEntityById(ControlledRef, out PawnLogic pawn) ? pawn : null;

        protected ControllerLogic(EntityParams entityParams) : base(entityParams) { }

        protected virtual void BeforeControlledUpdate() { }

        internal void CallBeforeControlledUpdate() => BeforeControlledUpdate();

        internal void SetControlled(PawnLogic pawn)
        {
            PawnLogic previous = ControlledPawn;
            if (previous == pawn)
                return;
            if (previous != null && EntityManager.IsServer)
                previous.SetOwnerRecursive(EntityManager.ServerPlayerId);
            ControlledRef = pawn;
            if (pawn == null)
                return;
            pawn.CurrentController = this;
            if (EntityManager.IsServer)
                pawn.SetOwnerRecursive(InternalOwnerId);
        }

        internal virtual void ReadInput(ByteBuffer buffer) { }
        internal virtual void NextServerInput() { }
        internal virtual void WriteInput(ByteBuffer buffer) { }
        internal virtual void ReceiveRequest(int typeHash, ReadOnlySpan<byte> data) { }
    }

    public abstract class HumanControllerLogic<TInput, TPawn> : ControllerLogic
        where TInput : unmanaged where TPawn : PawnLogic
    {
        private readonly Queue<TInput> _receivedInputs = new();
        private readonly Dictionary<int, RpcInvoker> _requestHandlers = new();
        private TInput _pendingInput;
        private TInput _serverInput;

        public TPawn ControlledEntity => ControlledPawn as TPawn;

        protected TInput CurrentInput => EntityManager.IsServer ? _serverInput : _pendingInput;

        protected HumanControllerLogic(EntityParams entityParams) : base(entityParams) { }

        public void StartControl(TPawn target) => SetControlled(target);

        protected ref TInput ModifyPendingInput() => ref _pendingInput;

        protected void SendRequestStruct<T>(T request) where T : unmanaged
        {
            if (EntityManager is ClientEntityManager client)
                client.SendRequest(this, RequestHash(typeof(T)),
                    MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref request, 1)));
        }

        protected void SubscribeToClientRequestStruct<T>(Action<T> onRequest) where T : unmanaged =>
            _requestHandlers[RequestHash(typeof(T))] = data =>
            {
                if (data.Length == System.Runtime.CompilerServices.Unsafe.SizeOf<T>())
                    onRequest(MemoryMarshal.Read<T>(data));
            };

        internal static int RequestHash(Type type)
        {
            int hash = unchecked((int)2166136261);
            foreach (char c in type.FullName)
                hash = unchecked((hash ^ c) * 16777619);
            return hash;
        }

        internal override void ReadInput(ByteBuffer buffer)
        {
            _receivedInputs.Enqueue(buffer.Get<TInput>());
            while (_receivedInputs.Count > 8)
                _receivedInputs.Dequeue();
        }

        internal override void NextServerInput()
        {
            if (_receivedInputs.Count > 0)
                _serverInput = _receivedInputs.Dequeue();
        }

        internal override void WriteInput(ByteBuffer buffer) => buffer.Put(_pendingInput);

        internal override void ReceiveRequest(int typeHash, ReadOnlySpan<byte> data)
        {
            if (_requestHandlers.TryGetValue(typeHash, out RpcInvoker handler))
                handler(data);
        }
    }
}
