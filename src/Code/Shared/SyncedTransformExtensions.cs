/*
 * Copies a synced entity's position, and rotation or scale when the entity also syncs them, onto a
 * Unity transform, using either interpolated or raw values.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public static class SyncedTransformExtensions
    {
        public static void ApplyInterpolated(this ISyncedPosition entity, UnityEngine.Transform target)
        {
            // Position is applied in local space, but rotation is applied in world space.
            target.localPosition = entity.InterpolatedPosition;
            if (entity is ISyncedRotation withRot) target.rotation = withRot.InterpolatedRotation;
            // Scale has no interpolated value, so the same Scale is used in both methods.
            if (entity is ISyncedScale withScale) target.localScale = withScale.Scale;
        }

        /// <summary>
        /// Uses raw synced values with no interpolation; otherwise it matches ApplyInterpolated.
        /// </summary>
        public static void ApplyRaw(this ISyncedPosition entity, UnityEngine.Transform target)
        {
            target.localPosition = entity.Position;
            if (entity is ISyncedRotation withRot) target.rotation = withRot.Rotation;
            if (entity is ISyncedScale withScale) target.localScale = withScale.Scale;
        }
    }
}
