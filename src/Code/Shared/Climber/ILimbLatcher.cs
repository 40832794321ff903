using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// Shared latch-control boundary for climber bodies and centipede segments. Lets shared code
    /// ask &quot;is my limb clipped somewhere and where's the mouth?&quot; without caring
    /// whether the entity is a full Climber body or a per-link centipede limb.
    /// </summary>
    public interface ILimbLatcher
    {
        /// <summary>
        /// Held as an EntitySharedReference, not a direct entity object.
        /// </summary>
        EntitySharedReference LatchTarget { get; }
        bool                  Anchored    { get; }

        /// <summary>
        /// Returns the mouth in local space. Caller chooses the smoothed or unsmoothed view.
        /// </summary>
        Vector3 MouthLocal(bool interpolated);
    }
}
