// Working replacement for LiteEntitySystem's SyncVar, SyncableField and their change bindings, written from their callers.
using System;
using System.Runtime.InteropServices;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem
{
    public class SyncVar<T> : ISyncMember where T : unmanaged
    {
        private T _value;
        private T _previous;
        private InternalEntity _entity;
        private SyncFlags _flags;
        private Action<T> _onChange;
        private BindOnChangeFlags _bindFlags;

        public T Value
        {
            get => _value;
            set
            {
                T old = _value;
                _value = value;
                if (_onChange != null && (_bindFlags & BindOnChangeFlags.ExecuteOnPrediction) != 0 &&
                    _entity != null && _entity.EntityManager.IsClient && !Same(old, value))
                    _onChange(old);
            }
        }

        public T InterpolatedValue
        {
            get
            {
                if ((_flags & SyncFlags.Interpolated) == 0 || _entity == null || _entity.EntityManager.IsServer ||
                    Lerps<T>.Fn == null)
                    return _value;
                return Lerps<T>.Fn(_previous, _value, _entity.EntityManager.LerpFactor);
            }
        }

        public static implicit operator T(SyncVar<T> syncVar) => syncVar._value;

        public override string ToString() => _value.ToString();

        internal void SetOnChange(Action<T> onChange, BindOnChangeFlags flags)
        {
            _onChange = onChange;
            _bindFlags = flags;
        }

        internal static bool Same(T a, T b) =>
            MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref a, 1))
                .SequenceEqual(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref b, 1)));

        void ISyncMember.Bind(InternalEntity entity, SyncFlags flags)
        {
            _entity = entity;
            _flags = flags;
            _previous = _value;
        }

        SyncFlags ISyncMember.Flags => _flags;
        bool ISyncMember.InSnapshot => typeof(T) != typeof(EntitySharedReference);
        void ISyncMember.SavePrevious() => _previous = _value;
        void ISyncMember.Write(ByteBuffer buffer) => buffer.Put(_value);

        void ISyncMember.Read(ByteBuffer buffer, bool notify)
        {
            T old = _value;
            _value = buffer.Get<T>();
            if (notify && _onChange != null && (_bindFlags & BindOnChangeFlags.ExecuteOnSync) != 0 && !Same(old, _value))
                _entity.EntityManager.QueueChange(() => _onChange(old));
        }
    }

    public abstract class SyncableField
    {
        internal InternalEntity ParentEntity;

        protected bool IsServer => ParentEntity != null && ParentEntity.EntityManager.IsServer;

        protected virtual void RegisterRPC(ref SyncableRPCRegistrator r) { }

        internal void CallRegisterRPC(ref SyncableRPCRegistrator r) => RegisterRPC(ref r);
    }

    public struct SyncableRPCRegistrator
    {
        public void BindOnChange<TField, T>(TField self, ref SyncVar<T> syncVar, Action<T> onChangedAction,
            BindOnChangeFlags flags = BindOnChangeFlags.ExecuteOnSync) where TField : SyncableField where T : unmanaged =>
            syncVar.SetOnChange(onChangedAction, flags);
    }
}

namespace LiteEntitySystem.Internal
{
    internal interface ISyncMember
    {
        void Bind(InternalEntity entity, SyncFlags flags);
        SyncFlags Flags { get; }
        bool InSnapshot { get; }
        void SavePrevious();
        void Write(ByteBuffer buffer);
        void Read(ByteBuffer buffer, bool notify);
    }

    internal static class Lerps<T>
    {
        public static Func<T, T, float, T> Fn;
    }
}
