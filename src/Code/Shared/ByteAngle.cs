/*
 * A rotation about one axis packed into a single byte of 256 steps, with Lerp taking the shorter
 * way around the circle.
 */
using UnityEngine;

namespace Code.Shared
{
    public struct ByteAngle
    {
        /// <summary>
        /// Each step is 360 / 256 = 1.40625 degrees.
        /// </summary>
        private const float DegreesPerStep = 360f / 256f;

        private byte _value;

        private ByteAngle(byte value) => _value = value;

        private float Degrees => _value * DegreesPerStep;

        public static ByteAngle FromLocalRotation(Quaternion localRotation, Vector3 axis)
        {
            float along = localRotation.x * axis.x + localRotation.y * axis.y + localRotation.z * axis.z;
            // For a pure rotation about axis, atan2 of the axis part against w gives half the
            // angle; a 90° rotation becomes 90 / 1.40625 = 64.
            float degrees = 2f * Mathf.Atan2(along, localRotation.w) * Mathf.Rad2Deg;
            return new ByteAngle((byte)(Mathf.RoundToInt(degrees / DegreesPerStep) & 0xFF));
        }

        public Quaternion ToLocalRotation(Vector3 axis) => Quaternion.AngleAxis(Degrees, axis);

        public static ByteAngle Lerp(ByteAngle from, ByteAngle to, float t)
        {
            // The sbyte cast picks the shortest signed difference: from 250 to 5 it gives 11, and
            // t = 0.5 yields 250 + 6 = 256, masked to 0.
            int delta = (sbyte)(byte)(to._value - from._value);
            return new ByteAngle((byte)((from._value + Mathf.RoundToInt(delta * t)) & 0xFF));
        }
    }
}
