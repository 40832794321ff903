using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;

namespace Code.Shared.Climber
{
    // Shared servo buzz for driven climber joints. One shared clip (loaded on demand, with a
    // procedural fallback), one looping spatial AudioSource per driven joint, and DriveServo called
    // per tick to set volume and pitch from the measured angular speed.
    public static class ClimberServoAudio
    {
        private const float ServoMinSpeed = 80f;
        private const float ServoFullSpeed = 480f;
        private const float ServoVolume = 0.45f;
        private const float ServoPitchMin = 0.56f;
        private const float ServoPitchMax = 0.78f;
        private const float ServoPitchSmoothingPerSecond = 8f;
        public const float OuterPitchShift = 1.3f;
        public const float HeadPitchShift = 1.15f;

        // Loaded through Addressables; a procedural tone is the fallback when the clip fails to load.
        private static AudioClip _servoClip;
        private static AudioClip ServoClip()
        {
            // One clip is shared by every servo source. A destroyed clip compares equal to null in
            // Unity, so it would be loaded again.
            if (_servoClip != null)
                return _servoClip;
            // WaitForCompletion blocks until the load finishes, so the first source made pays for
            // the load.
            _servoClip = Addressables.LoadAssetAsync<AudioClip>(AddressableNames.ToPath(AddressableName.Climber__Audio__Servo)).WaitForCompletion();
            if (_servoClip != null)
                return _servoClip;
            Debug.LogWarning("[ClimberServoAudio] servo clip failed to load; using procedural fallback");
            const int rate = 44100;
            // One second of mono at 44100 Hz. Every partial has a whole number of cycles per
            // second, so the looped clip joins without a click.
            float[] samples = new float[rate];
            (int frequency, float amp)[] tones = { (137, 0.4f), (274, 0.2f), (413, 0.12f), (551, 0.08f), (1253, 0.05f), (2417, 0.03f) };
            // The partial amplitudes sum to 0.88, so the mix stays inside [-1, 1].
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate;
                float value = 0f;
                foreach ((int frequency, float amp) in tones)
                    value += Mathf.Sin(2f * Mathf.PI * frequency * t) * amp;
                samples[i] = value;
            }
            _servoClip = AudioClip.Create("ClimberServo", samples.Length, 1, rate, false);
            _servoClip.SetData(samples, 0);
            return _servoClip;
        }

        // The looping servo buzz on a driven joint. Fully spatial; starts silent, driven by
        // DriveServo. Routed to the SFX group.
        public static AudioSource MakeServoSource(Transform bone, GameType game)
        {
            AudioSource source = bone.gameObject.AddComponent<AudioSource>();
            source.clip = ServoClip();
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.minDistance = 1f;
            source.maxDistance = 15f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = AudioEventManager.GroupFor(game, AudioCategory.Sfx);
            source.volume = 0f;
            source.pitch = ServoPitchMin;
            // Playing from the start at zero volume keeps the loop running; DriveServo only
            // changes volume and pitch and never restarts it.
            source.Play();
            return source;
        }

        // Angular speed over the interval drives volume/pitch on the per-joint source;
        // audible=false fades the source to silence.
        public static void DriveServo(AudioSource source, ref Quaternion previous, Quaternion current, float dt, float pitchShift, bool audible, GameType game)
        {
            // dt must be positive. previous advances even when the source is gone, so the next
            // interval measures only its own rotation.
            float speed = Quaternion.Angle(previous, current) / dt;
            previous = current;
            if (source == null)
                return;
            if (source.outputAudioMixerGroup == null)
                source.outputAudioMixerGroup = AudioEventManager.GroupFor(game, AudioCategory.Sfx);
            // Strain is 0 at or below 80 deg/s and 1 at 480 deg/s; 280 deg/s gives 0.5 and a
            // volume target of 0.25 × 0.45 ≈ 0.11.
            float strain = Mathf.Clamp01((speed - ServoMinSpeed) / (ServoFullSpeed - ServoMinSpeed));
            // Exponential follow that does not depend on tick rate: at dt = 1/60 the volume closes
            // about 21% of the gap per call.
            float volumeFollow = 1f - Mathf.Exp(-14f * dt);
            source.volume = Mathf.Lerp(source.volume, audible ? strain * strain * ServoVolume : 0f, volumeFollow);
            float pitchFollow = 1f - Mathf.Exp(-ServoPitchSmoothingPerSecond * dt);
            // The target pitch spans 0.56–0.78 times pitchShift; with OuterPitchShift that is
            // 0.728–1.014.
            source.pitch = Mathf.Lerp(source.pitch, pitchShift * Mathf.Lerp(ServoPitchMin, ServoPitchMax, strain), pitchFollow);
        }
    }
}
