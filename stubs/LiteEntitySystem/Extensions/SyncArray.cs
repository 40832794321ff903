// Working replacement for LiteEntitySystem's SyncArray, written from its callers.
using System;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem.Extensions
{
    public class SyncArray<T> : SyncableField, ISyncMember where T : unmanaged
    {
        private T[] _data;
        private SyncFlags _flags;

        public event Action<int> OnValueChanged;

        public SyncArray(int size) => _data = new T[size];

        public int Length => _data.Length;

        public T this[int index]
        {
            get => _data[index];
            set
            {
                if (SyncVar<T>.Same(_data[index], value))
                    return;
                _data[index] = value;
                OnValueChanged?.Invoke(index);
            }
        }

        public void Resize(int size) => Array.Resize(ref _data, size);

        void ISyncMember.Bind(InternalEntity entity, SyncFlags flags)
        {
            ParentEntity = entity;
            _flags = flags;
        }

        SyncFlags ISyncMember.Flags => _flags;
        bool ISyncMember.InSnapshot => false;
        void ISyncMember.SavePrevious() { }

        void ISyncMember.Write(ByteBuffer buffer)
        {
            buffer.Put((ushort)_data.Length);
            buffer.PutSpan<T>(_data);
        }

        void ISyncMember.Read(ByteBuffer buffer, bool notify)
        {
            int length = buffer.Get<ushort>();
            if (length != _data.Length)
                Array.Resize(ref _data, length);
            for (int i = 0; i < length; i++)
            {
                T value = buffer.Get<T>();
                if (SyncVar<T>.Same(_data[i], value))
                    continue;
                _data[i] = value;
                if (notify && OnValueChanged != null)
                {
                    int index = i;
                    ParentEntity.EntityManager.QueueChange(() => OnValueChanged?.Invoke(index));
                }
            }
        }
    }
}
