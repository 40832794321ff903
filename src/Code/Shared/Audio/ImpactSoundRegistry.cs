/*
 * Turns a collision speed into an impact sound tier and a volume for each physics material; a
 * material without a profile gets Silent, whose infinite thresholds never sound.
 */
using UnityEngine;

namespace Code.Shared
{
    public readonly struct ImpactSoundProfile
    {
        private const float MinVolume = 0.2f;

        private readonly float _softSpeed;
        private readonly float _mediumSpeed;
        private readonly float _hardSpeed;
        private readonly float _fullVolumeSpeed;

        public ImpactSoundProfile(float softSpeed, float mediumSpeed, float hardSpeed, float fullVolumeSpeed)
        {
            _softSpeed = softSpeed;
            _mediumSpeed = mediumSpeed;
            _hardSpeed = hardSpeed;
            _fullVolumeSpeed = fullVolumeSpeed;
        }

        public SoundEffect Classify(float speed, out float volume)
        {
            // The negated comparison also rejects a NaN speed.
            if (!(speed >= _softSpeed))
            {
                volume = 0f;
                return SoundEffect.None;
            }
            // Volume rises linearly from 0.2 at the soft threshold to 1 at full-volume speed, and
            // holds at 1 beyond it. For Generic at speed 4.5, InverseLerp gives 0.5 and the volume
            // is 0.6; the tier is Medium, since 3 ≤ 4.5 < 6.
            volume = Mathf.Lerp(MinVolume, 1f, Mathf.InverseLerp(_softSpeed, _fullVolumeSpeed, speed));
            if (speed >= _hardSpeed) return SoundEffect.ImpactHard;
            return speed >= _mediumSpeed ? SoundEffect.ImpactMedium : SoundEffect.ImpactSoft;
        }
    }

    public static class ImpactSoundRegistry
    {
        private static readonly ImpactSoundProfile Silent = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        private static readonly ImpactSoundProfile Generic = new(1.0f, 3.0f, 6.0f, 8.0f);
        private static readonly ImpactSoundProfile Wood = new(0.8f, 2.5f, 5.0f, 7.0f);
        private static readonly ImpactSoundProfile Metal = new(0.6f, 2.0f, 4.0f, 6.0f);

        public static ImpactSoundProfile Get(PhysicsMaterial material) => material switch
        {
            PhysicsMaterial.Generic => Generic,
            PhysicsMaterial.Wood => Wood,
            PhysicsMaterial.Metal => Metal,
            _ => Silent,
        };
    }
}
