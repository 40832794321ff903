/*
 * Plays one-shot sound effects as short-lived GameObjects, each with its own AudioSource. Each
 * source goes to a mixer group chosen by game and category, with its volume scaled by a
 * per-category level. Only the first instance survives and persists across scenes, and
 * PlaySoundEffect does nothing until an instance has woken. Clips and groups are cached in static
 * dictionaries that are never cleared. Category volumes are seeded from ClientSettings when the
 * instance wakes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;

namespace Code.Shared
{
    public class AudioEventManager : MonoBehaviour
    {
        private static AudioEventManager _instance;
        /// <summary>
        /// Indexed by the category's integer value: three slots, each starting at full volume.
        /// </summary>
        private static readonly float[] _categoryVolumes = { 1f, 1f, 1f };
        private static readonly Dictionary<(GameType, AudioCategory), AudioMixerGroup> _groups = new();
        private static readonly Dictionary<AddressableName, AudioClip> _clips = new();

        private void Awake()
        {
            // A later duplicate destroys itself before it reads any settings, so the first
            // instance's state stands.
            if (_instance != null)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            ClientSettings settings = ClientSettings.Current;
            SetCategoryVolume(AudioCategory.Music, settings.musicVolume);
            SetCategoryVolume(AudioCategory.Sfx, settings.sfxVolume);
            SetCategoryVolume(AudioCategory.Voice, settings.voiceVolume);
        }

        public static void PlaySoundEffect(SoundEffect effect, Vector3 position, float volume, Transform followTarget, GameType game)
        {
            SoundEffectDefinition definition = SoundEffectRegistry.Get(effect);
            // The registry lookup comes first, so an effect with no registry entry throws even
            // when no instance exists; an effect with no clips is silent.
            if (_instance == null || definition.Addressables.Length == 0) return;
            // The integer Random.Range excludes its upper bound, so each listed clip is equally
            // likely.
            AudioClip clip = LoadClip(definition.Addressables[Random.Range(0, definition.Addressables.Length)]);
            if (clip == null) return;

            GameObject shot = new GameObject($"Sfx_{effect}");
            // With a follow target, the shot sits at the target's origin and moves with it, and
            // position is ignored.
            if (followTarget != null) shot.transform.SetParent(followTarget, false);
            else shot.transform.position = position;
            AudioSource source = shot.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.dopplerLevel = 0f;
            ApplySpatialMode(source, definition.SpatialMode);
            source.outputAudioMixerGroup = GroupFor(game, definition.Category);
            source.volume = volume * VolumeOf(definition.Category);
            source.clip = clip;
            source.Play();
            // The shot cleans itself up a tenth of a second after the clip ends, so nothing has to
            // track it.
            Destroy(shot, clip.length + 0.1f);
        }

        public static AudioMixerGroup GroupFor(GameType game, AudioCategory category)
        {
            // Groups are created on first use, one per (game, category) pair, named like
            // "Koth/Sfx".
            if (!_groups.TryGetValue((game, category), out AudioMixerGroup group))
                _groups[(game, category)] = group = new AudioMixerGroup { name = $"{game}/{category}" };
            return group;
        }

        public static void ApplySpatialMode(AudioSource source, SpatialMode mode)
        {
            (float blend, float min, float max) = mode switch
            {
                SpatialMode.UI => (0f, 1f, 500f),
                SpatialMode.Ambient => (0.5f, 5f, 60f),
                SpatialMode.Near => (1f, 1f, 15f),
                SpatialMode.Medium => (1f, 2f, 40f),
                _ => (1f, 5f, 120f),
            };
            // UI plays fully 2D and Ambient half-blended; any mode not listed, Far included, gets
            // the 5–120 range. Linear rolloff makes the sound silent at maxDistance.
            source.spatialBlend = blend;
            source.minDistance = min;
            source.maxDistance = max;
            source.rolloffMode = AudioRolloffMode.Linear;
        }

        public static void SetCategoryVolume(AudioCategory category, float volume) => _categoryVolumes[(int)category] = Mathf.Clamp01(volume);

        public static float VolumeOf(AudioCategory category) => _categoryVolumes[(int)category];

        public static AudioClip LoadClip(AddressableName name)
        {
            if (!_clips.TryGetValue(name, out AudioClip clip))
                _clips[name] = clip = Addressables.LoadAssetAsync<AudioClip>(AddressableNames.ToPath(name)).WaitForCompletion();
            return clip;
        }
    }
}
