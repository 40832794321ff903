/*
 * Packs a rotation into 32 bits using the smallest-three scheme. The largest-magnitude component
 * is dropped, its 2-bit index goes in bits 30–31, and the other three take 10 bits each. Because q
 * and -q are the same rotation, signs are flipped so the dropped component is positive, and
 * ToQuaternion rebuilds it as sqrt(1 - a² - b² - c²). The kept components lie within ±1/√2, which
 * Quantize maps onto 0..1023. For example, 0 becomes 511.5, which rounds to 512 and decodes to
 * about 0.0007. Slerp decodes both ends, interpolates, and re-encodes.
 */
using UnityEngine;

namespace Code.Shared
{
    public struct CompressedQuaternion
    {
        private uint _data;

        public CompressedQuaternion(Quaternion q)
        {
            q.Normalize();

            int largestIndex = 0;
            float largest = q.x;
            if (Mathf.Abs(q.y) > Mathf.Abs(largest)) { largestIndex = 1; largest = q.y; }
            if (Mathf.Abs(q.z) > Mathf.Abs(largest)) { largestIndex = 2; largest = q.z; }
            if (Mathf.Abs(q.w) > Mathf.Abs(largest)) { largestIndex = 3; largest = q.w; }

            float sign = largest < 0f ? -1f : 1f;

            float a, b, c;
            switch (largestIndex)
            {
                case 0: a = q.y * sign; b = q.z * sign; c = q.w * sign; break;
                case 1: a = q.x * sign; b = q.z * sign; c = q.w * sign; break;
                case 2: a = q.x * sign; b = q.y * sign; c = q.w * sign; break;
                default: a = q.x * sign; b = q.y * sign; c = q.z * sign; break;
            }

            uint compressedA = Quantize(a);
            uint compressedB = Quantize(b);
            uint compressedC = Quantize(c);

            _data = (uint)(largestIndex << 30) | (compressedA << 20) | (compressedB << 10) | compressedC;
        }

        public Quaternion ToQuaternion()
        {
            int largestIndex = (int)(_data >> 30);
            float a = Dequantize((_data >> 20) & 0x3FF);
            float b = Dequantize((_data >> 10) & 0x3FF);
            float c = Dequantize(_data & 0x3FF);

            // Max(0, …) stops quantization error from pushing the sum of squares past 1 and
            // producing NaN.
            float largest = Mathf.Sqrt(Mathf.Max(0f, 1f - a * a - b * b - c * c));

            switch (largestIndex)
            {
                case 0: return new Quaternion(largest, a, b, c);
                case 1: return new Quaternion(a, largest, b, c);
                case 2: return new Quaternion(a, b, largest, c);
                default: return new Quaternion(a, b, c, largest);
            }
        }

        public static implicit operator CompressedQuaternion(Quaternion q) => new CompressedQuaternion(q);

        public static CompressedQuaternion Slerp(CompressedQuaternion from, CompressedQuaternion to, float t)
            => new CompressedQuaternion(Quaternion.Slerp(from.ToQuaternion(), to.ToQuaternion(), t));

        private static uint Quantize(float v)
        {
            float scaled = (v * 1.4142135623730950488f + 1f) * 0.5f * 1023f;
            int rounded = Mathf.RoundToInt(scaled);
            return (uint)Mathf.Clamp(rounded, 0, 1023);
        }

        private static float Dequantize(uint v)
        {
            return (((float)v / 1023f) * 2f - 1f) * 0.707107f;
        }
    }
}
