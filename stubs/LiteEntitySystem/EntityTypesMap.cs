// Working replacement for LiteEntitySystem's EntityTypesMap, written from its callers.
using System;
using System.Collections.Generic;
using LiteEntitySystem.Internal;

namespace LiteEntitySystem
{
    public abstract class EntityTypesMap
    {
        internal readonly Dictionary<ushort, (Type Type, Func<EntityParams, InternalEntity> Ctor)> ById = new();
        internal readonly Dictionary<Type, ushort> IdByType = new();

        public ulong EvaluateEntityClassDataHash()
        {
            ulong hash = 14695981039346656037UL;
            void Mix(string s)
            {
                foreach (char c in s)
                    hash = (hash ^ c) * 1099511628211UL;
            }
            var ids = new List<ushort>(ById.Keys);
            ids.Sort();
            foreach (ushort id in ids)
            {
                Type type = ById[id].Type;
                Mix(id + type.FullName);
                foreach (var (field, flags) in SyncLayout.FieldsOf(type))
                    Mix(field.Name + field.FieldType.FullName + (int)flags);
            }
            return hash;
        }
    }

    public class EntityTypesMap<TEnum> : EntityTypesMap where TEnum : unmanaged, Enum
    {
        public EntityTypesMap<TEnum> Register<TEntity>(TEnum id, Func<EntityParams, TEntity> constructor)
            where TEntity : InternalEntity
        {
            ushort classId = Convert.ToUInt16(id);
            ById[classId] = (typeof(TEntity), p => constructor(p));
            IdByType[typeof(TEntity)] = classId;
            return this;
        }
    }
}
