// Working replacement for LiteEntitySystem's EntitySharedReference, written from its callers.
using System;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem
{
    public readonly struct EntitySharedReference : IEquatable<EntitySharedReference>
    {
        public readonly ushort Id;
        public readonly byte Version;

        public bool IsValid => Id != 0;

        public EntitySharedReference(ushort id, byte version)
        {
            Id = id;
            Version = version;
        }

        public static implicit operator EntitySharedReference(InternalEntity entity) =>
            entity == null ? default : new EntitySharedReference(entity.Id, entity.Version);

        public bool Equals(EntitySharedReference other) => Id == other.Id && Version == other.Version;
        public override bool Equals(object obj) => obj is EntitySharedReference other && Equals(other);
        public override int GetHashCode() => Id | (Version << 16);
        public static bool operator ==(EntitySharedReference a, EntitySharedReference b) => a.Equals(b);
        public static bool operator !=(EntitySharedReference a, EntitySharedReference b) => !a.Equals(b);
        public override string ToString() => $"Entity({Id}:{Version})";
    }
}
