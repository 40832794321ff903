/*
 * Exercises the client's audio paths: positional sound effects spawned under a listener, Opus
 * voice frames relayed into a VoiceManager, the escape menu's volume slider, and impact sounds
 * chosen by speed and material. Each test instance points UNITY_PERSISTENT_DATA_PATH at its own
 * temp folder and creates an AudioEventManager object in the constructor, and Dispose undoes both.
 * The Play helper depends on PlaySoundEffect attaching each new source as the listener's last
 * child. Sound lifetimes advance only through EngineLoop.Step, so the tests control time
 * themselves.
 */
using System;
using System.IO;
using System.Reflection;
using Code.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using A = Code.Shared.AddressableName;
using Object = UnityEngine.Object;
using PhysicsMaterial = Code.Shared.PhysicsMaterial;

namespace Game.Tests
{
    public class AudioTests : IDisposable
    {
        private const string DataPathVariable = "UNITY_PERSISTENT_DATA_PATH";
        /// <summary>
        /// Read at field initialisation, before the constructor overwrites the variable, so Dispose
        /// can put back the caller's value; a null restores the variable as unset.
        /// </summary>
        private readonly string _previousDataPath = Environment.GetEnvironmentVariable(DataPathVariable);
        /// <summary>
        /// The GUID in "N" format gives each test instance a separate folder, so saved settings
        /// from one test never reach another.
        /// </summary>
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "ww-audio-" + Guid.NewGuid().ToString("N"));
        private readonly GameObject _audio;
        private readonly Transform _listener;

        public AudioTests()
        {
            // Set before the AudioEventManager is added, so anything it persists from then on
            // lands in this test's folder.
            Environment.SetEnvironmentVariable(DataPathVariable, _dataPath);
            _audio = new GameObject("AudioEventManager");
            _audio.AddComponent<AudioEventManager>();
            _listener = new GameObject("Pawn").transform;
        }

        public void Dispose()
        {
            // Destroying the listener also destroys any sound sources still parented under it.
            Object.DestroyImmediate(_listener.gameObject);
            Object.DestroyImmediate(_audio);
            Environment.SetEnvironmentVariable(DataPathVariable, _previousDataPath);
            if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
        }

        private AudioSource Play(SoundEffect effect, float volume, GameType game)
        {
            AudioEventManager.PlaySoundEffect(effect, Vector3.zero, volume, _listener, game);
            // Takes the last child because each PlaySoundEffect call is expected to add exactly
            // one source object at the end of the listener's children.
            return _listener.GetChild(_listener.childCount - 1).GetComponent<AudioSource>();
        }

        [Fact]
        public void SoundEffectPlaysOneOfItsClipsInItsGamesCategoryGroupAndExpires()
        {
            AudioSource hit = Play(SoundEffect.TestWandHit, 0.8f, GameType.Koth);
            AudioClip[] wandHits =
            {
                AudioEventManager.LoadClip(A.Koth__Audio__Magic__Wand__Hit1), AudioEventManager.LoadClip(A.Koth__Audio__Magic__Wand__Hit2),
                AudioEventManager.LoadClip(A.Koth__Audio__Magic__Wand__Hit3), AudioEventManager.LoadClip(A.Koth__Audio__Magic__Wand__Hit4),
            };
            // The wand hit picks one of four clips, so the test checks membership rather than a
            // single clip.
            Assert.Contains(hit.clip, wandHits);
            Assert.True(hit.isPlaying);
            Assert.Same(AudioEventManager.GroupFor(GameType.Koth, AudioCategory.Sfx), hit.outputAudioMixerGroup);
            // The source volume is the requested volume scaled by the category volume, for example
            // 0.8 × an Sfx setting of 0.5 gives 0.4, compared to 4 decimal places.
            Assert.Equal(0.8f * AudioEventManager.VolumeOf(AudioCategory.Sfx), hit.volume, 4);
            // A spatial blend of 1 makes the source fully 3D.
            Assert.Equal(1f, hit.spatialBlend);

            AudioSource music = Play(SoundEffect.NoclipMusic, 1f, GameType.Climber);
            Assert.Same(AudioEventManager.LoadClip(A.Koth__Audio__Dreamscape), music.clip);
            Assert.Same(AudioEventManager.GroupFor(GameType.Climber, AudioCategory.Music), music.outputAudioMixerGroup);
            // The mixer group follows the game passed to Play, not the game the clip belongs to: a
            // Koth clip played for Climber goes to Climber's Music group.
            Assert.NotSame(AudioEventManager.GroupFor(GameType.Koth, AudioCategory.Music), music.outputAudioMixerGroup);

            // The longer clip's length plus 0.2 s margin, stepped at 60 Hz, so every spawned
            // source has had time to finish and remove itself.
            float lifetime = Mathf.Max(hit.clip.length, music.clip.length) + 0.2f;
            for (float t = 0f; t < lifetime; t += 1f / 60f)
                EngineLoop.Step(1f / 60f);
            Assert.Equal(0, _listener.childCount);
        }

        [Fact]
        public void VoiceFramesDecodeToPcmOfTheSameLengthAndPlayOnTheSpeakersPawnWithSilenceAhead()
        {
            IVoiceCodec capture = new OpusVoiceCodec();
            // Separate encoder and decoder instances keep decoder state independent of the
            // encoder's.
            IVoiceCodec playback = new OpusVoiceCodec();
            short[] pcm = new short[capture.FrameSamples];
            byte[] encoded = new byte[capture.MaxEncodedBytes];
            // One byte longer than the largest encoded frame, because byte 0 carries a header and
            // the Opus payload starts at offset 1.
            byte[] relayed = new byte[capture.MaxEncodedBytes + 1];
            short[] decoded = new short[playback.FrameSamples];
            double sentEnergy = 0, receivedEnergy = 0;
            for (int frame = 0; frame < 10; frame++)
            {
                for (int i = 0; i < pcm.Length; i++)
                    pcm[i] = (short)(0.3f * Mathf.Sin(2f * Mathf.PI * 440f * (frame * pcm.Length + i) / capture.SampleRate) * short.MaxValue);
                int size = capture.Encode(pcm, encoded);
                Assert.InRange(size, 1, pcm.Length);
                relayed[0] = 7;
                Buffer.BlockCopy(encoded, 0, relayed, 1, size);

                // Only the payload after the header byte reaches the decoder.
                int count = playback.Decode(relayed.AsSpan(1, size), decoded);
                Assert.Equal(pcm.Length, count);
                // Only frames 5 to 9 count toward the energy totals, leaving the decoder's first
                // frames out of the comparison.
                if (frame < 5) continue;
                for (int i = 0; i < count; i++)
                {
                    sentEnergy += pcm[i] * (double)pcm[i];
                    receivedEnergy += decoded[i] * (double)decoded[i];
                }
            }
            // A lossy codec won't return the same samples, so the test only requires the received
            // energy to stay within a factor of two of the sent energy.
            Assert.InRange(receivedEnergy / sentEnergy, 0.5, 2.0);

            // Relayed to a listener's VoiceManager, the frames play on the speaker's pawn; after a pause, the buffer past the
            // newest frame holds silence, not the earlier speech that the looping clip would play out.
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            world.RelayedController(out _).ResumeControl(PawnSpawner.Spawn(world.Server, GameType.Koth));
            world.Tick(3);
            var voices = new GameObject("Voices").AddComponent<VoiceManager>();
            void Say(int frames)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    int size = capture.Encode(pcm, encoded);
                    // The header byte carries the speaker's id, matching the id passed to
                    // OnVoiceFrame.
                    relayed[0] = (byte)world.Player.Id;
                    Buffer.BlockCopy(encoded, 0, relayed, 1, size);
                    // The full span, header included (size + 1 bytes), is handed to the
                    // VoiceManager.
                    voices.OnVoiceFrame(world.Player.Id, GameType.Koth, 1, relayed.AsSpan(0, size + 1), world.Client);
                }
            }
            try
            {
                // Sixty frames of speech, half a second of silence, then one lone frame: the span
                // after that last frame must read as silence.
                Say(60);
                EngineLoop.Step(0.5f);
                Say(1);
                AudioSource voice = Assert.Single(world.Client.GetEntities<BasePlayablePawnLogic>()).UnityObject.transform
                    .Find("Voice").GetComponent<AudioSource>();
                // A quarter second of samples, read from one frame into the clip.
                var ahead = new float[playback.SampleRate / 4];
                voice.clip.GetData(ahead, playback.FrameSamples);
                Assert.All(ahead, sample => Assert.Equal(0f, sample));
            }
            finally
            {
                // Runs even when an assertion fails; the world itself is disposed by the using
                // declaration.
                Object.DestroyImmediate(voices.gameObject);
            }
        }

        [Fact]
        public void EscapeMenuVolumeSliderSetsItsCategoryForTheNextSound()
        {
            ClientSettings settings = ClientSettings.Current;
            // ClientSettings.Current is shared across tests, so the Sfx volume is saved here and
            // restored in finally.
            float savedSfx = settings.sfxVolume;
            EscapeMenu menu = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("Koth/UI/Escape").Result).GetComponent<EscapeMenu>();
            GameObject menuObject = menu.gameObject;
            // Reads EscapeMenu's private fields by reflection, because the slider and its label
            // are not exposed.
            T Field<T>(string name) => (T)typeof(EscapeMenu).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
            try
            {
                menu.Show();
                // Music volume taken before the change shows later that the Sfx slider leaves
                // other categories alone.
                float musicBefore = Play(SoundEffect.RadioMusic, 1f, GameType.Koth).volume;

                // Setting Slider.value raises its onValueChanged event, which drives the settings
                // update, the label and the category volume checked below.
                Field<Slider>("_sfxSlider").value = 0.25f;

                Assert.Equal(0.25f, settings.sfxVolume);
                Assert.Equal("25%", Field<TMP_Text>("_sfxValue").text);
                // The next Sfx sound uses the new level: 0.5 requested × 0.25 = 0.125.
                Assert.Equal(0.5f * 0.25f, Play(SoundEffect.ImpactSoft, 0.5f, GameType.Koth).volume, 4);
                Assert.Equal(musicBefore, Play(SoundEffect.RadioMusic, 1f, GameType.Koth).volume);
            }
            finally
            {
                menu.Hide();
                Object.DestroyImmediate(menuObject);
                settings.sfxVolume = savedSfx;
                // Both the stored setting and the manager's live category volume are reset,
                // because the test changed both.
                AudioEventManager.SetCategoryVolume(AudioCategory.Sfx, savedSfx);
            }
        }

        [Fact]
        public void ImpactSoundGrowsWithSpeedFromSilenceBelowTheMaterialsThreshold()
        {
            ImpactSoundProfile wood = ImpactSoundRegistry.Get(PhysicsMaterial.Wood);
            // At 0.1 wood is below its threshold, so there is no effect and the reported volume is
            // 0.
            Assert.Equal(SoundEffect.None, wood.Classify(0.1f, out float silent));
            Assert.Equal(0f, silent);
            Assert.Equal(SoundEffect.None, wood.Classify(float.NaN, out _));
            // The None material gives no sound even at speed 100.
            Assert.Equal(SoundEffect.None, ImpactSoundRegistry.Get(PhysicsMaterial.None).Classify(100f, out _));

            SoundEffect previous = SoundEffect.None;
            float previousVolume = 0f;
            var heard = new System.Collections.Generic.List<SoundEffect>();
            // Sweeps speed from 0.1 to 20 in 0.1 steps. Silence may only come before the first
            // audible speed, volume may not fall and is at least 0.01 once heard, and an effect is
            // recorded each time it changes.
            for (float speed = 0.1f; speed < 20f; speed += 0.1f)
            {
                SoundEffect effect = wood.Classify(speed, out float volume);
                if (effect == SoundEffect.None)
                {
                    Assert.Empty(heard);
                    continue;
                }
                if (effect != previous) heard.Add(effect);
                Assert.InRange(volume, Math.Max(previousVolume, 0.01f), 1f);
                previous = effect;
                previousVolume = volume;
            }
            // Exactly soft, medium, hard in rising order; any drop back to an earlier tier would
            // add a fourth entry.
            Assert.Equal(new[] { SoundEffect.ImpactSoft, SoundEffect.ImpactMedium, SoundEffect.ImpactHard }, heard);
            // The loudest speed in the sweep has reached full volume.
            Assert.Equal(1f, previousVolume);
        }
    }
}
