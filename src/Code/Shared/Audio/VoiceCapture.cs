/*
 * Captures microphone audio for voice chat and keeps a rolling history of recent samples.
 * StartMicrophone, first called from Awake with the saved device, builds a fresh codec and frame
 * buffers and restarts a looping one-second recording. Update reads whole codec frames out of that
 * recording, and SendFrame copies each frame into the history ring and converts it to 16-bit PCM.
 * SendFrame encodes and sends the frame only while push-to-talk is held and the primary world is
 * connected. CopyRecentSamples lets other code read the newest history.
 */
using System;
using UnityEngine;

namespace Code.Shared
{
    // Reads the microphone in codec frames and, while push-to-talk is held, sends them to the primary world's server as
    // [encoder cookie][opus frame]; the server relays them as [cookie][speaker player id][opus frame].
    public class VoiceCapture : MonoBehaviour
    {
        private const int RecentSampleCount = 16384;

        public static VoiceCapture Instance { get; private set; }

        private IVoiceCodec _codec;
        private readonly float[] _recent = new float[RecentSampleCount];
        private int _recentHead;
        private float[] _frame;
        private short[] _pcm;
        private byte[] _encoded;
        private byte[] _packet;
        private AudioClip _microphone;
        private string _device;
        private int _readPosition;
        /// <summary>
        /// Incremented on every microphone restart, wrapping after 255, so packets from a new
        /// encoder carry a different first byte than the old encoder's.
        /// </summary>
        private byte _cookie;

        private void Awake()
        {
            Instance = this;
            StartMicrophone(ClientSettings.Current.microphoneDevice);
        }

        public void StartMicrophone(string device)
        {
            if (_microphone != null) Microphone.End(_device);
            _codec = new OpusVoiceCodec();
            _frame = new float[_codec.FrameSamples];
            _pcm = new short[_codec.FrameSamples];
            _encoded = new byte[_codec.MaxEncodedBytes];
            _packet = new byte[_codec.MaxEncodedBytes + 1];
            _cookie++;
            _readPosition = 0;
            // An empty name becomes null, which Unity's Microphone API treats as the default
            // device.
            _device = string.IsNullOrEmpty(device) ? null : device;
            _microphone = Microphone.devices.Length > 0 ? Microphone.Start(_device, true, 1, _codec.SampleRate) : null;
        }

        public void CopyRecentSamples(float[] destination)
        {
            // The newest samples land at the end of destination, and any excess beyond the history
            // length is zeroed at the front. Example: a 20000-long destination gets 3616 zeros,
            // then 16384 samples.
            int count = Math.Min(destination.Length, RecentSampleCount);
            int skipped = destination.Length - count;
            Array.Clear(destination, 0, skipped);
            // Walks back count samples from _recentHead; adding RecentSampleCount before the
            // modulo keeps the index non-negative.
            for (int i = 0; i < count; i++)
                destination[skipped + i] = _recent[(_recentHead - count + i + RecentSampleCount) % RecentSampleCount];
        }

        private void Update()
        {
            if (_microphone == null) return;
            int length = _microphone.samples;
            // Counts the samples written since the last read, across the wrap. Example: a
            // 48000-sample clip with the write position at 100 and the read position at 47000
            // gives 1100.
            int available = (Microphone.GetPosition(_device) - _readPosition + length) % length;
            // Only whole frames are consumed; a partial frame waits for a later Update.
            while (available >= _frame.Length)
            {
                _microphone.GetData(_frame, _readPosition);
                _readPosition = (_readPosition + _frame.Length) % length;
                available -= _frame.Length;
                SendFrame();
            }
        }

        private void SendFrame()
        {
            for (int i = 0; i < _frame.Length; i++)
            {
                float sample = _frame[i];
                _recent[_recentHead] = sample;
                _recentHead = (_recentHead + 1) % RecentSampleCount;
                // The sample is clamped before scaling so that a loud sample cannot overflow the
                // short.
                _pcm[i] = (short)(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue);
            }

            // The history above is filled whether or not anything is sent.
            WorldClient world = ClientLogic.Primary;
            if (!InputReader.PushToTalkHeld || world == null || !world.IsConnected) return;
            int size = _codec.Encode(_pcm, _encoded);
            _packet[0] = _cookie;
            // The encoded frame follows the cookie byte, which is why _packet is one byte longer
            // than MaxEncodedBytes.
            Buffer.BlockCopy(_encoded, 0, _packet, 1, size);
            world.SendVoice(_packet, size + 1);
        }

        private void OnDestroy()
        {
            if (_microphone != null) Microphone.End(_device);
            if (Instance == this) Instance = null;
        }
    }
}
