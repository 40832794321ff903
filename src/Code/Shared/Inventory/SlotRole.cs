/*
 * Byte-sized slot roles; Main is zero, so an unset role reads as Main.
 */
namespace Code.Shared
{
    public enum SlotRole : byte
    {
        Main   = 0,
        Hotbar = 1,
        Body   = 2,
    }
}
