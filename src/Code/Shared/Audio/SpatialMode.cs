/*
 * Byte-sized spatial modes numbered 0 to 4, from UI to Far.
 */
namespace Code.Shared
{
    public enum SpatialMode : byte
    {
        UI = 0,
        Ambient,
        Near,
        Medium,
        Far
    }
}
