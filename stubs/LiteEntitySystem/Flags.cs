// Working replacement for LiteEntitySystem's flags, attributes and small enums, written from its callers.
using System;

namespace LiteEntitySystem
{
    [Flags]
    public enum SyncFlags : ushort
    {
        None = 0,
        Interpolated = 1,
        LagCompensated = 2,
        OnlyForOwner = 4,
        OnlyForOtherPlayers = 8,
        AlwaysPredict = 64,
        SyncGroup1 = 128
    }

    [Flags]
    public enum SyncGroup : byte
    {
        SyncGroup1 = 1,
        All = 31
    }

    [Flags]
    public enum EntityFlags
    {
        Updateable = 1,
        UpdateOnClient = Updateable | 2
    }

    [Flags]
    public enum ExecuteFlags : byte
    {
        SendToOther = 1,
        SendToOwner = 2,
        ExecuteOnPrediction = 4,
        ExecuteOnServer = 8,
        SendToAll = SendToOther | SendToOwner
    }

    [Flags]
    public enum BindOnChangeFlags : byte
    {
        ExecuteOnSync = 1,
        ExecuteOnPrediction = 2
    }

    public enum PlayerKind : byte
    {
        Human
    }

    public enum MaxHistorySize : byte
    {
        Size32 = 32
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarFlagsAttribute : Attribute
    {
        public readonly SyncFlags Flags;
        public SyncVarFlagsAttribute(SyncFlags flags) => Flags = flags;
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class EntityFlagsAttribute : Attribute
    {
        public readonly EntityFlags Flags;
        public EntityFlagsAttribute(EntityFlags flags) => Flags = flags;
    }

    public interface ILogger
    {
        void Log(string log);
        void LogWarning(string log);
        void LogError(string log);
    }

    /// <summary>
    /// This stub keeps only the LoggerImpl hook; LiteEntitySystem's Logger also has static Log,
    /// LogWarning and LogError methods that pass messages on to it.
    /// </summary>
    public static class Logger
    {
        public static ILogger LoggerImpl;
    }
}
