/*
 * Byte-sized head states numbered 0 to 3; Staring is the default.
 */
namespace Code.Shared.Climber
{
    public enum ObserverHead : byte
    {
        Staring   = 0,
        Stalking  = 1,
        Insane    = 2,
        Dead      = 3
    }
}
