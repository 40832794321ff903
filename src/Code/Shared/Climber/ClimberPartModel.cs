/*
 * Byte-sized climber part model ids; None is zero, the default value.
 */
namespace Code.Shared.Climber
{
    public enum ClimberPartModel : byte
    {
        None         = 0,
        Knight       = 1,
        Skeleton     = 2,
        Abomination  = 3,
        XBot         = 4
    }
}
