/*
 * Solves a two-bone chain analytically from world positions alone: no transform is read or
 * written, and the caller applies the returned deltas and may use the final positions.
 */
using UnityEngine;

namespace Code.Shared
{
    public static class TwoBoneIK
    {
        /// <summary>
        /// Bone lengths, the target distance and the bend vector's length all count as zero below
        /// this.
        /// </summary>
        private const float Epsilon = 1e-5f;

        // Bends root-mid-tip in the plane of the target and the hint (law of cosines) so the tip reaches the
        // target, or points at it fully stretched when out of reach. Deltas are world rotations to apply
        // as delta * rotation: the root's first, then the mid's.
        public static TwoBoneIKResult SolveMath(Vector3 root, Vector3 mid, Vector3 tip, Vector3 target, Vector3 hint)
        {
            float upper = Vector3.Distance(root, mid);
            float lower = Vector3.Distance(mid, tip);
            Vector3 toTarget = target - root;
            float targetDistance = toTarget.magnitude;
            // A zero-length bone, or a target at the root, returns identity deltas and the
            // unchanged positions, with solved left false.
            if (upper < Epsilon || lower < Epsilon || targetDistance < Epsilon)
                return new TwoBoneIKResult { rootRotDelta = Quaternion.identity, midRotDelta = Quaternion.identity, finalMidPos = mid, finalTipPos = tip };

            Vector3 direction = toTarget / targetDistance;
            // Keeping reach strictly between the bones' difference and their sum keeps the
            // triangle valid; bones of 1 and 1 with the target 3 away give reach just under 2, so
            // the chain stretches almost straight toward the target.
            float reach = Mathf.Clamp(targetDistance, Mathf.Abs(upper - lower) + Epsilon, upper + lower - Epsilon);
            Vector3 bend = Vector3.ProjectOnPlane(hint - root, direction);
            // If the hint lies on the root-target line, the current mid is tried next, then world
            // up, then forward, each skipped when it projects to nothing.
            if (bend.sqrMagnitude < Epsilon * Epsilon) bend = Vector3.ProjectOnPlane(mid - root, direction);
            if (bend.sqrMagnitude < Epsilon * Epsilon) bend = Vector3.ProjectOnPlane(Vector3.up, direction);
            if (bend.sqrMagnitude < Epsilon * Epsilon) bend = Vector3.ProjectOnPlane(Vector3.forward, direction);
            bend.Normalize();

            // Law of cosines at the root: with upper 1, lower 1 and reach 1, cos is 0.5 and the
            // angle 60°, so the mid lands half a unit along direction and about 0.87 along bend.
            float cosRoot = Mathf.Clamp((upper * upper + reach * reach - lower * lower) / (2f * upper * reach), -1f, 1f);
            float rootAngle = Mathf.Acos(cosRoot);
            Vector3 finalMid = root + upper * (Mathf.Cos(rootAngle) * direction + Mathf.Sin(rootAngle) * bend);
            Vector3 finalTip = root + direction * reach;

            Quaternion rootDelta = Quaternion.FromToRotation(mid - root, finalMid - root);
            // Where the tip ends up after the root rotation alone, so midDelta holds only the
            // remaining turn about the new mid.
            Vector3 carriedTip = root + rootDelta * (tip - root);
            Quaternion midDelta = Quaternion.FromToRotation(carriedTip - finalMid, finalTip - finalMid);
            return new TwoBoneIKResult
            {
                rootRotDelta = rootDelta,
                midRotDelta = midDelta,
                finalMidPos = finalMid,
                finalTipPos = finalMid + midDelta * (carriedTip - finalMid),
                solved = true,
            };
        }
    }
}
