/*
 * Byte-sized kinds of transferred object, numbered 0 to 2 in order.
 */
namespace Code.Shared
{
    public enum TransferKind : byte
    {
        Pawn, Item, Projectile
    }
}
