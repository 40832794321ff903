/*
 * Keeps music in step with a shared clock. Initialize stores the source and the clock, records the
 * source's starting volume and loads one clip per track name. After that, each Update asks Locate
 * where the clock falls and starts, stops or reseeks the source to match. Until Initialize runs,
 * Update does nothing.
 */
using System;
using UnityEngine;

namespace Code.Shared
{
    public class SyncedAudioPlayback : MonoBehaviour
    {
        private const float MaxDriftSeconds = 0.25f;

        public bool Active = true;
        /// <summary>
        /// When set, the track at the returned index loops on its own and the other tracks are not
        /// played.
        /// </summary>
        public Func<int> ForcedTrack;

        private AudioSource _source;
        private AudioClip[] _tracks;
        private Func<float> _sharedTime;
        private float _baseVolume;

        public void Initialize(AudioSource source, AddressableName[] tracks, Func<float> sharedTime)
        {
            _source = source;
            _sharedTime = sharedTime;
            // The volume is captured once, so each frame scales the original level by the music
            // volume instead of compounding the scaling.
            _baseVolume = source.volume;
            _tracks = new AudioClip[tracks.Length];
            for (int i = 0; i < tracks.Length; i++)
                _tracks[i] = AudioEventManager.LoadClip(tracks[i]);
        }

        private void Update()
        {
            if (_source == null || _tracks == null) return;
            if (!Active || !Locate(_sharedTime(), out AudioClip clip, out float offset))
            {
                if (_source.isPlaying) _source.Stop();
                return;
            }
            _source.volume = _baseVolume * AudioEventManager.VolumeOf(AudioCategory.Music);
            _source.loop = ForcedTrack != null;
            // A changed clip or a stopped source restarts playback at the located offset, which is
            // also how the playlist moves on when a clip ends.
            if (_source.clip != clip || !_source.isPlaying)
            {
                _source.clip = clip;
                _source.Play();
                _source.time = offset;
            }
            else if (Mathf.Approximately(_source.pitch, 1f) && Mathf.Abs(_source.time - offset) > MaxDriftSeconds)
                _source.time = offset;
        }

        // Where the shared clock falls: the forced track loops on its own, otherwise the tracks play in turn.
        private bool Locate(float time, out AudioClip clip, out float offset)
        {
            clip = null;
            offset = 0f;
            if (_tracks.Length == 0) return false;
            if (ForcedTrack != null)
            {
                clip = _tracks[ForcedTrack() % _tracks.Length];
                if (clip == null || clip.length <= 0f) return false;
                offset = time % clip.length;
                return true;
            }
            float total = 0f;
            foreach (AudioClip track in _tracks)
                total += track != null ? track.length : 0f;
            if (total <= 0f) return false;
            // Example: clips of 120 s and 80 s give a total of 200. A time of 450 gives an offset
            // of 50, inside the first clip. A time of 330 gives 130, which is past 120, so the
            // second clip plays from 10 s.
            offset = time % total;
            foreach (AudioClip track in _tracks)
            {
                float length = track != null ? track.length : 0f;
                if (offset < length)
                {
                    clip = track;
                    return true;
                }
                offset -= length;
            }
            return false;
        }
    }
}
