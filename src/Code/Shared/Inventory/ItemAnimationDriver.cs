/*
 * Callback type that receives an item's elapsed fire time and the simulation time.
 */
namespace Code.Shared
{
    public delegate void ItemAnimationDriver(float itemFireElapsed, float simulationTime);
}
