/*
 * Pairs a two-bone IK solve result with a hand rotation.
 */
using UnityEngine;

namespace Code.Shared
{
    public struct LeftHandIKResult
    {
        public TwoBoneIKResult ikResult;
        public Quaternion      handRotation;
    }
}
