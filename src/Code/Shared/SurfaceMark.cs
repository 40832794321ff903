/*
 * Byte-sized surface mark kinds numbered 0 to 3; None is the default.
 */
namespace Code.Shared
{
    public enum SurfaceMark : byte
    {
        None, Blood, BulletHole, Scorch
    }
}
