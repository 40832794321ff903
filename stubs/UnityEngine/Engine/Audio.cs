// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): sources and clips hold their values; nothing is heard; the
// microphone records a WAV file named by WW_MICROPHONE_WAV.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        internal float[] _data = Array.Empty<float>();
        internal Action _reading;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        // Past the clip's end the write wraps around to its start, as Unity's does.
        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
                _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            _reading?.Invoke();
            // A read that runs past the clip's end copies only up to the end and leaves the rest
            // of the buffer as it was, unlike Unity, whose GetData wraps around to the clip's
            // start.
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        public void Play()
        {
            // isPlaying stays true until Stop and time is never advanced, unlike Unity, where a
            // non-looping clip stops playing by itself when it ends.
            isPlaying = clip != null;
            time = 0f;
        }

        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class AudioListener : Behaviour { }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    // One device when WW_MICROPHONE_WAV names a WAV file: a recording loops the file's samples (mono, at the requested rate)
    // into its clip's ring as the player loop's time passes.
    public static class Microphone
    {
        static AudioClip _clip;
        static float[] _source;
        static float _startTime;
        static long _written;

        static string WavPath => Environment.GetEnvironmentVariable("WW_MICROPHONE_WAV");

        public static string[] devices => string.IsNullOrEmpty(WavPath) ? Array.Empty<string>() : new[] { Path.GetFileName(WavPath) };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0 || deviceName != null && deviceName != devices[0]) return null;
            End(deviceName);
            _source = ReadWav(WavPath, frequency);
            // The loop argument is ignored, so recording always wraps around the clip's ring,
            // unlike Unity, which stops a non-looping recording once the clip is full.
            _clip = AudioClip.Create(devices[0], lengthSec * frequency, 1, frequency, false);
            _clip._reading = Record;
            _startTime = Time.time;
            _written = 0;
            return _clip;
        }

        public static void End(string deviceName)
        {
            if (_clip != null) _clip._reading = null;
            _clip = null;
        }

        public static int GetPosition(string deviceName)
        {
            if (_clip == null) return 0;
            Record();
            return (int)(_written % _clip.samples);
        }

        static void Record()
        {
            long now = (long)((Time.time - _startTime) * _clip.frequency);
            for (long i = Math.Max(_written, now - _clip.samples); i < now; i++)
                _clip._data[i % _clip.samples] = _source[i % _source.Length];
            _written = now;
        }

        // A RIFF WAV of 8- or 16-bit PCM or 32-bit float, its channels mixed to mono and resampled linearly to the rate.
        static float[] ReadWav(string path, int frequency)
        {
            byte[] bytes = File.ReadAllBytes(path);
            int format = 0, channels = 0, rate = 0, bits = 0, size = 0;
            for (int offset = 12; offset + 8 <= bytes.Length; offset += 8 + size + (size & 1))
            {
                string id = Encoding.ASCII.GetString(bytes, offset, 4);
                size = BitConverter.ToInt32(bytes, offset + 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(bytes, offset + 8);
                    channels = BitConverter.ToUInt16(bytes, offset + 10);
                    rate = BitConverter.ToInt32(bytes, offset + 12);
                    bits = BitConverter.ToUInt16(bytes, offset + 22);
                    if (format == 0xFFFE) format = BitConverter.ToUInt16(bytes, offset + 32);
                }
                if (id != "data") continue;
                if (format == 3 ? bits != 32 : format != 1 || bits != 8 && bits != 16)
                    throw new NotSupportedException($"{path}: WAV format {format} with {bits} bits");
                int width = bits / 8;
                var mono = new float[Math.Min(size, bytes.Length - offset - 8) / (width * channels)];
                for (int i = 0; i < mono.Length * channels; i++)
                {
                    int at = offset + 8 + i * width;
                    mono[i / channels] += (format == 3 ? BitConverter.ToSingle(bytes, at)
                        : bits == 8 ? (bytes[at] - 128) / 128f : BitConverter.ToInt16(bytes, at) / 32768f) / channels;
                }
                var samples = new float[(int)((long)mono.Length * frequency / rate)];
                for (int i = 0; i < samples.Length; i++)
                {
                    double at = (double)i * rate / frequency;
                    int k = (int)at;
                    samples[i] = Mathf.Lerp(mono[k], mono[Math.Min(k + 1, mono.Length - 1)], (float)(at - k));
                }
                return samples;
            }
            throw new InvalidDataException($"{path}: no WAV data");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
