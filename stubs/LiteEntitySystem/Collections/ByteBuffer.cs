// Working replacement for LiteEntitySystem's collections: the byte buffer its packets are built with, written from its callers.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LiteEntitySystem.Collections
{
    internal sealed class ByteBuffer
    {
        public byte[] Data = new byte[256];
        public int Position;

        public ReadOnlySpan<byte> Span => new ReadOnlySpan<byte>(Data, 0, Position);

        public ByteBuffer() { }

        public ByteBuffer(ReadOnlySpan<byte> source)
        {
            Data = source.ToArray();
        }

        private void Ensure(int size)
        {
            if (Position + size > Data.Length)
                Array.Resize(ref Data, Math.Max(Data.Length * 2, Position + size));
        }

        public void Put<T>(T value) where T : unmanaged
        {
            Ensure(Unsafe.SizeOf<T>());
            Unsafe.WriteUnaligned(ref Data[Position], value);
            Position += Unsafe.SizeOf<T>();
        }

        public void Put(ReadOnlySpan<byte> bytes)
        {
            Ensure(bytes.Length);
            bytes.CopyTo(new Span<byte>(Data, Position, bytes.Length));
            Position += bytes.Length;
        }

        public void PutSpan<T>(ReadOnlySpan<T> values) where T : unmanaged => Put(MemoryMarshal.AsBytes(values));

        public T Get<T>() where T : unmanaged
        {
            T value = Unsafe.ReadUnaligned<T>(ref Data[Position]);
            Position += Unsafe.SizeOf<T>();
            return value;
        }

        public ReadOnlySpan<byte> GetBytes(int length)
        {
            var span = new ReadOnlySpan<byte>(Data, Position, length);
            Position += length;
            return span;
        }
    }
}
