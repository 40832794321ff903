/*
 * In each LateUpdate, keeps one ghost AudioSource per live portal within the source's max
 * distance. Each ghost sits at the point the portal maps the source to, copies the source's
 * settings and follows its playback. A ghost whose portal went out of range or lost its link is
 * destroyed. _touched records the portals handled this frame; _stale gathers the rest, because the
 * dictionary cannot be changed while it is being enumerated. AttachTo sets both references; with
 * no source left, every ghost is torn down on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    // Mirrors a playing source on the far side of every linked portal within its range, muffled with distance.
    public class PortalAudioGhosts : MonoBehaviour
    {
        /// <summary>
        /// Filter cutoffs at the portal's own position (practically open) and at the source's max
        /// distance.
        /// </summary>
        private const float OpenCutoff = 22000f;
        private const float MuffledCutoff = 1200f;

        private AudioSource _source;
        private SyncedAudioPlayback _playback;
        private readonly Dictionary<PortalRenderer, GhostSource> _ghosts = new();
        private readonly HashSet<PortalRenderer> _touched = new();
        private readonly List<PortalRenderer> _stale = new();

        public static void AttachTo(AudioSource source, SyncedAudioPlayback playback)
        {
            PortalAudioGhosts ghosts = source.gameObject.AddComponent<PortalAudioGhosts>();
            ghosts._source = source;
            ghosts._playback = playback;
        }

        private void LateUpdate()
        {
            _touched.Clear();
            if (_source != null)
            {
                Vector3 at = _source.transform.position;
                foreach (PortalRenderer portal in PortalRenderer.All)
                {
                    if (portal == null || !portal.LinkAlive) continue;
                    float distance = Vector3.Distance(at, portal.transform.position);
                    // Measured from the source to the portal, against the source's own range.
                    if (distance > _source.maxDistance) continue;
                    if (!_ghosts.TryGetValue(portal, out GhostSource ghost))
                        _ghosts[portal] = ghost = Create(portal);
                    _touched.Add(portal);
                    // The ghost plays from where the source appears through the portal.
                    Mirror(ghost, portal.MapPointToDest(at), distance);
                }
            }
            _stale.Clear();
            // Portals not touched this frame are gathered here and removed after the loop.
            foreach (PortalRenderer portal in _ghosts.Keys)
                if (!_touched.Contains(portal)) _stale.Add(portal);
            foreach (PortalRenderer portal in _stale)
            {
                // Ghosts are not parented to the source, so they must be destroyed explicitly,
                // here and in OnDestroy.
                if (_ghosts[portal].Source != null) Destroy(_ghosts[portal].Source.gameObject);
                _ghosts.Remove(portal);
            }
        }

        private void OnDestroy()
        {
            foreach (GhostSource ghost in _ghosts.Values)
                if (ghost.Source != null) Destroy(ghost.Source.gameObject);
            _ghosts.Clear();
        }

        private GhostSource Create(PortalRenderer portal)
        {
            // Left unparented: Mirror places it every frame at the mapped point.
            GameObject go = new GameObject($"{name}_PortalAudio");
            return new GhostSource
            {
                Source = go.AddComponent<AudioSource>(),
                Filter = go.AddComponent<AudioLowPassFilter>(),
                Owner = portal,
            };
        }

        private void Mirror(GhostSource ghost, Vector3 position, float distance)
        {
            AudioSource copy = ghost.Source;
            copy.transform.position = position;
            copy.playOnAwake = false;
            copy.dopplerLevel = 0f;
            copy.loop = _source.loop;
            copy.volume = _source.volume;
            copy.pitch = _source.pitch;
            copy.spatialBlend = _source.spatialBlend;
            copy.minDistance = _source.minDistance;
            // The ghost gets whatever range is left after reaching the portal: a source with max
            // 40 and a portal 10 away gives 30, and never less than minDistance.
            copy.maxDistance = Mathf.Max(_source.minDistance, _source.maxDistance - distance);
            copy.rolloffMode = _source.rolloffMode;
            copy.outputAudioMixerGroup = _source.outputAudioMixerGroup;
            // Muffling is linear in distance: a portal at half the max distance gives a cutoff of
            // 11600 Hz.
            ghost.Filter.cutoffFrequency = Mathf.Lerp(OpenCutoff, MuffledCutoff, distance / _source.maxDistance);
            // When a SyncedAudioPlayback is given, the ghost plays only while it is Active.
            bool playing = _source.isPlaying && (_playback == null || _playback.Active);
            if (!playing)
            {
                if (copy.isPlaying) copy.Stop();
                return;
            }
            // The ghost restarts when the clip changes or it has stopped; time is set after Play
            // so the ghost starts at the source's position in the clip.
            if (copy.clip != _source.clip || !copy.isPlaying)
            {
                copy.clip = _source.clip;
                copy.Play();
                copy.time = _source.time;
            }
        }
    }
}
