/*
 * Keeps one Speaker for each (server id, player id) pair: OnVoiceFrame finds the pawn whose
 * OwnerId equals the frame's first byte in the given entity manager, creates or rebuilds that
 * pair's Speaker, decodes the rest of the frame and writes it into the speaker's looping clip at
 * its write position. Update runs every frame to apply the voice volume, to stop and rewind
 * speakers that have had no frame for over SilenceSeconds, and to destroy speakers whose pawn or
 * source is gone. The scratch buffers are shared by all speakers and sized from the first
 * speaker's codec.
 */
using System;
using System.Collections.Generic;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    // Decodes relayed voice frames ([speaker player id][opus frame] after the cookie) into a looping
    // buffer clip on the speaking pawn, and stops it once the speaker falls silent.
    public class VoiceManager : MonoBehaviour
    {
        /// <summary>
        /// The clip holds SampleRate * 2 samples, and the write position wraps modulo that length.
        /// </summary>
        private const int BufferSeconds = 2;
        /// <summary>
        /// Play is only called once this many frames have been written since the last stop or
        /// creation.
        /// </summary>
        private const int StartFrames = 3;
        /// <summary>
        /// A gap longer than this makes Update stop the speaker; it also sets the length of the
        /// silence block written ahead of each frame.
        /// </summary>
        private const float SilenceSeconds = 0.4f;
        /// <summary>
        /// Height in local units of the Voice child above the pawn's Unity object.
        /// </summary>
        private const float MouthHeight = 1.6f;

        public static VoiceManager Instance { get; private set; }

        private sealed class Speaker
        {
            public BasePlayablePawnLogic Pawn;
            public IVoiceCodec Codec;
            public byte Cookie;
            public AudioSource Source;
            public AudioClip Clip;
            public int WritePosition;
            public int BufferedFrames;
            public float LastFrameTime;
        }

        /// <summary>
        /// The server id is part of the key, so the same player id on two servers gets separate
        /// speakers.
        /// </summary>
        private readonly Dictionary<(byte serverId, byte playerId), Speaker> _speakers = new();
        /// <summary>
        /// Removals are collected here and applied after the loop, because removing from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private readonly List<(byte, byte)> _gone = new();
        private short[] _pcm;
        private float[] _samples;
        private float[] _silence;

        private void Awake()
        {
            Instance = this;
        }

        public void OnVoiceFrame(byte serverId, GameType game, byte cookie, ReadOnlySpan<byte> frame, ClientEntityManager manager)
        {
            // A frame needs the player id byte plus at least one byte of codec data.
            if (frame.Length < 2) return;
            BasePlayablePawnLogic pawn = FindPawn(manager, frame[0]);
            if (pawn == null) return;
            var key = (serverId, frame[0]);
            // Rebuilds when there is no speaker, when the player's pawn changed, or when the
            // source object was destroyed; the old source object and clip are destroyed first.
            if (!_speakers.TryGetValue(key, out Speaker speaker) || speaker.Pawn != pawn || speaker.Source == null)
            {
                if (speaker?.Source != null) Destroy(speaker.Source.gameObject);
                if (speaker != null) Destroy(speaker.Clip);
                _speakers[key] = speaker = CreateSpeaker(pawn, game, cookie);
            }
            // A different cookie swaps in a new codec, so decoder state from an earlier stream is
            // not carried into the new one.
            if (speaker.Cookie != cookie)
            {
                speaker.Codec = new OpusVoiceCodec();
                speaker.Cookie = cookie;
            }

            _pcm ??= new short[speaker.Codec.FrameSamples];
            _samples ??= new float[speaker.Codec.FrameSamples];
            // Slice(1) skips the player id byte; count is the number of samples the codec
            // produced.
            int count = speaker.Codec.Decode(frame.Slice(1), _pcm);
            // 16-bit PCM becomes float by dividing by 32768, so 16384 gives 0.5 and -32768 gives
            // -1.0; slots beyond count are filled with 0 (silence).
            for (int i = 0; i < _samples.Length; i++)
                _samples[i] = i < count ? _pcm[i] / 32768f : 0f;
            AudioClip clip = speaker.Source.clip;
            clip.SetData(_samples, speaker.WritePosition);
            // For example, with a 96000-sample clip and 960-sample frames, position 95040 advances
            // to 0.
            speaker.WritePosition = (speaker.WritePosition + _samples.Length) % clip.samples;
            // Silence ahead of the newest frame: a pause plays out no older speech from the looping buffer.
            clip.SetData(_silence ??= new float[(int)(speaker.Codec.SampleRate * SilenceSeconds)], speaker.WritePosition);
            speaker.BufferedFrames++;
            speaker.LastFrameTime = Time.time;
            // isPlaying is checked so a speaker that is already playing is not restarted on every
            // frame.
            if (!speaker.Source.isPlaying && speaker.BufferedFrames >= StartFrames)
                speaker.Source.Play();
        }

        private void Update()
        {
            _gone.Clear();
            foreach (var (key, speaker) in _speakers)
            {
                if (speaker.Source == null || speaker.Pawn.IsDestroyed)
                {
                    if (speaker.Source != null) Destroy(speaker.Source.gameObject);
                    Destroy(speaker.Clip);
                    _gone.Add(key);
                    continue;
                }
                speaker.Source.volume = AudioEventManager.VolumeOf(AudioCategory.Voice);
                // Resetting WritePosition and BufferedFrames makes the next burst start at the
                // clip's beginning and wait again for StartFrames.
                if (Time.time - speaker.LastFrameTime > SilenceSeconds && speaker.BufferedFrames > 0)
                {
                    speaker.Source.Stop();
                    speaker.WritePosition = 0;
                    speaker.BufferedFrames = 0;
                }
            }
            foreach (var key in _gone)
                _speakers.Remove(key);
        }

        /// <summary>
        /// A linear scan that returns the first pawn owned by the player, or null.
        /// </summary>
        private static BasePlayablePawnLogic FindPawn(ClientEntityManager manager, byte playerId)
        {
            foreach (BasePlayablePawnLogic pawn in manager.GetEntities<BasePlayablePawnLogic>())
                if (pawn.OwnerId == playerId)
                    return pawn;
            return null;
        }

        /// <summary>
        /// The clip is mono, not streamed, and BufferSeconds long at the codec's rate; loop is on,
        /// so the ring buffer keeps playing until Update stops it.
        /// </summary>
        private static Speaker CreateSpeaker(BasePlayablePawnLogic pawn, GameType game, byte cookie)
        {
            IVoiceCodec codec = new OpusVoiceCodec();
            GameObject mouth = new GameObject("Voice");
            mouth.transform.SetParent(pawn.UnityObject.transform, false);
            mouth.transform.localPosition = Vector3.up * MouthHeight;
            AudioSource source = mouth.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.dopplerLevel = 0f;
            // Voices use the Near spatial mode, and dopplerLevel is zeroed so pawn movement does
            // not shift their pitch.
            AudioEventManager.ApplySpatialMode(source, SpatialMode.Near);
            source.outputAudioMixerGroup = AudioEventManager.GroupFor(game, AudioCategory.Voice);
            source.volume = AudioEventManager.VolumeOf(AudioCategory.Voice);
            source.clip = AudioClip.Create("Voice", codec.SampleRate * BufferSeconds, 1, codec.SampleRate, false);
            return new Speaker { Pawn = pawn, Codec = codec, Cookie = cookie, Source = source, Clip = source.clip };
        }
    }
}
