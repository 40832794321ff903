/*
 * Byte-sized packet kinds numbered 0 to 2 in declaration order.
 */
namespace Code.Shared
{
    public enum PacketType : byte
    {
        EntitySystem,
        Serialized,
        Voice
    }
}
