/*
 * Wraps Concentus Opus behind IVoiceCodec; each session is created on its first use, so an
 * instance that only decodes never builds an encoder.
 */
using System;
using Concentus;
using Concentus.Enums;

namespace Code.Shared
{
    // One encoder session and one decoder session: 20 ms mono frames at 48 kHz.
    public sealed class OpusVoiceCodec : IVoiceCodec
    {
        private const int Bitrate = 24000;

        private IOpusEncoder _encoder;
        private IOpusDecoder _decoder;

        public int FrameSamples => 960;
        public int SampleRate => 48000;
        /// <summary>
        /// 1275 bytes is the largest packet Opus produces for one frame.
        /// </summary>
        public int MaxEncodedBytes => 1275;

        public int Encode(short[] pcm, byte[] dst)
        {
            if (_encoder == null)
            {
                _encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                _encoder.Bitrate = Bitrate;
            }
            // Exactly FrameSamples are read, so pcm must hold at least 960 samples.
            return _encoder.Encode(pcm, FrameSamples, dst, dst.Length);
        }

        public int Decode(ReadOnlySpan<byte> src, short[] dst)
        {
            _decoder ??= OpusCodecFactory.CreateDecoder(SampleRate, 1);
            // dst needs room for 960 samples.
            return _decoder.Decode(src, dst, FrameSamples);
        }
    }
}
