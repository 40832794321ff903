// Working replacement for LiteEntitySystem's SyncList, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LiteEntitySystem.Collections;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem.Extensions
{
    public class SyncList<T> : SyncableField, ISyncMember, IReadOnlyList<T> where T : unmanaged
    {
        private readonly List<T> _items = new();
        private SyncFlags _flags;

        public event Action OnChanged;

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                _items[index] = value;
                OnChanged?.Invoke();
            }
        }

        public void Add(T item)
        {
            _items.Add(item);
            OnChanged?.Invoke();
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
            OnChanged?.Invoke();
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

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
            buffer.Put((ushort)_items.Count);
            buffer.PutSpan<T>(CollectionsMarshal.AsSpan(_items));
        }

        void ISyncMember.Read(ByteBuffer buffer, bool notify)
        {
            int count = buffer.Get<ushort>();
            ReadOnlySpan<byte> incoming = buffer.GetBytes(count * System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
            if (count == _items.Count && incoming.SequenceEqual(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(_items))))
                return;
            _items.Clear();
            _items.AddRange(MemoryMarshal.Cast<byte, T>(incoming).ToArray());
            if (notify && OnChanged != null)
                ParentEntity.EntityManager.QueueChange(() => OnChanged?.Invoke());
        }
    }
}
