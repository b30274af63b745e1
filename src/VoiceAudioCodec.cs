/*
 * Turns recorded voice clips into network payloads and back. Three forms exist: legacy 16-bit
 * PCM at a fixed 12 kHz (understood by every protocol-2 peer), 16-bit PCM at a chosen rate, and
 * Opus at 48 kHz in 20 ms frames (Concentus). Clips are mixed down to mono first. Payloads are
 * checked on read so a malformed message is dropped instead of allocating or decoding garbage.
 */
using System;
using Concentus;
using Concentus.Enums;
using Unity.Netcode;
using UnityEngine;

namespace SkinwalkersCompat
{
    /// <summary>
    /// Each value is the codec byte written on the wire by WriteTo, and TryReadFrom rejects any
    /// byte that is not a member, so renumbering a member would make peers drop each other's clips.
    /// </summary>
    internal enum VoiceCodec : byte
    {
        LegacyPcm16 = 1,
        Pcm16 = 2,
        Opus = 3
    }

    /// <summary>
    /// SampleRate and SampleCount describe the mono samples after mixing and resampling. Data holds
    /// either 2 little-endian bytes per sample (both PCM forms) or a series of
    /// 2-byte-length-prefixed Opus packets. The struct holds a reference to Data, so copies of it
    /// share one array.
    /// </summary>
    internal readonly struct EncodedVoiceClip
    {
        public readonly VoiceCodec Codec;
        public readonly int SampleRate;
        public readonly int SampleCount;
        public readonly byte[] Data;

        public EncodedVoiceClip(VoiceCodec codec, int sampleRate, int sampleCount, byte[] data)
        {
            Codec = codec;
            SampleRate = sampleRate;
            SampleCount = sampleCount;
            Data = data;
        }
    }

    /// <summary>
    /// A sender calls one TryEncode method and then WriteTo; a receiver calls TryReadFrom and then
    /// TryDecodeToAudioClip. EncodedVoiceClip is the only thing passed between these stages, and
    /// the class keeps no state between calls.
    /// </summary>
    internal static class VoiceAudioCodec
    {
        private const int LEGACY_SAMPLE_RATE = 12000;
        private const int OPUS_SAMPLE_RATE = 48000;
        /// <summary>
        /// 960 samples is 20 ms at 48000 Hz (48000 × 0.02).
        /// </summary>
        private const int OPUS_FRAME_SAMPLES = 960;
        private const int MAX_OPUS_PACKET_BYTES = 1275;
        private const int MIN_SAMPLE_RATE = 8000;
        private const int MAX_SAMPLE_RATE = 48000;
        /// <summary>Longest clip accepted from the network, in seconds.</summary>
        private const int MAX_CLIP_SECONDS = 30;
        /// <summary>Codec byte, sample rate, sample count and data length.</summary>
        private const int HEADER_BYTES = 1 + 4 + 4 + 4;

        /// <summary>
        /// Always produces 12000 Hz mono with codec byte 1, whatever the source clip's rate or
        /// channel count.
        /// </summary>
        public static bool TryEncodeClipLegacy(AudioClip clip, out EncodedVoiceClip encoded)
            => TryEncodePcm(clip, LEGACY_SAMPLE_RATE, VoiceCodec.LegacyPcm16, out encoded);

        public static bool TryEncodeClipHighQuality(AudioClip clip, int sampleRate, out EncodedVoiceClip encoded)
        {
            encoded = default;
            // Applies the same 8000–48000 range that TryReadFrom enforces, so anything encoded
            // here is accepted on read.
            if (sampleRate < MIN_SAMPLE_RATE || sampleRate > MAX_SAMPLE_RATE)
                return false;
            return TryEncodePcm(clip, sampleRate, VoiceCodec.Pcm16, out encoded);
        }

        public static bool TryEncodeClipOpus(AudioClip clip, int bitrate, out EncodedVoiceClip encoded)
        {
            encoded = default;
            // Opus input is always resampled to 48000 Hz, whatever the source rate.
            float[]? samples = ReadMono(clip, OPUS_SAMPLE_RATE);
            if (samples == null)
                return false;

            try
            {
                IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(OPUS_SAMPLE_RATE, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                // Out-of-range bitrates are pulled into range rather than rejected; for example,
                // 500 becomes 6000.
                encoder.Bitrate = Math.Clamp(bitrate, 6000, 510000);

                // Each frame is written as a 2-byte length followed by the packet; the last frame
                // is padded with silence.
                var output = new System.IO.MemoryStream();
                var frame = new float[OPUS_FRAME_SAMPLES];
                var packet = new byte[MAX_OPUS_PACKET_BYTES];
                // The loop encodes fixed 960-sample frames. For 1000 samples, the first frame is
                // samples 0–959 and the second is 40 real samples followed by 920 zeros.
                for (int offset = 0; offset < samples.Length; offset += OPUS_FRAME_SAMPLES)
                {
                    int count = Math.Min(OPUS_FRAME_SAMPLES, samples.Length - offset);
                    // Clearing is needed because the short final frame would otherwise keep
                    // samples left over from the previous frame.
                    Array.Clear(frame);
                    Array.Copy(samples, offset, frame, 0, count);
                    int length = encoder.Encode(frame, OPUS_FRAME_SAMPLES, packet, packet.Length);
                    // A non-positive length ends encoding with false, and the partial output is
                    // discarded.
                    if (length <= 0)
                        return false;
                    // The length is written low byte first, the order that DecodeOpus reads it
                    // back in.
                    output.WriteByte((byte)(length & 0xFF));
                    output.WriteByte((byte)(length >> 8));
                    output.Write(packet, 0, length);
                }

                // SampleCount is the unpadded count (1000 in the example above), which lets
                // DecodeOpus stop and trim the padding off the final frame.
                encoded = new EncodedVoiceClip(VoiceCodec.Opus, OPUS_SAMPLE_RATE, samples.Length, output.ToArray());
                return true;
            }
            catch (Exception e)
            {
                SkinwalkerLogger.LogWarning("Opus encoding failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the 13-byte header in the order TryReadFrom reads it. A null Data is written as
        /// length 0, which TryReadFrom rejects for every codec.
        /// </summary>
        public static void WriteTo(ref FastBufferWriter writer, in EncodedVoiceClip clip)
        {
            byte[] data = clip.Data ?? Array.Empty<byte>();
            writer.WriteValueSafe((byte)clip.Codec);
            writer.WriteValueSafe(clip.SampleRate);
            writer.WriteValueSafe(clip.SampleCount);
            writer.WriteValueSafe(data.Length);
            writer.WriteBytesSafe(data, data.Length);
        }

        /// <summary>
        /// Returns false, without throwing, for a truncated payload, an unknown codec, a rate or
        /// length out of range, or a PCM length that does not match the sample count.
        /// </summary>
        public static bool TryReadFrom(ref FastBufferReader reader, out EncodedVoiceClip clip)
        {
            clip = default;
            try
            {
                // Confirms that all 13 header bytes are present before any of the field reads.
                if (!reader.TryBeginRead(HEADER_BYTES))
                    return false;

                reader.ReadValueSafe(out byte codecByte);
                reader.ReadValueSafe(out int sampleRate);
                reader.ReadValueSafe(out int sampleCount);
                reader.ReadValueSafe(out int dataLength);

                var codec = (VoiceCodec)codecByte;
                // Enum.IsDefined rejects codec bytes 0 and 4–255.
                if (!Enum.IsDefined(codec) || sampleRate < MIN_SAMPLE_RATE || sampleRate > MAX_SAMPLE_RATE)
                    return false;
                if (codec == VoiceCodec.Opus && sampleRate != OPUS_SAMPLE_RATE)
                    return false;
                // Caps the duration at 30 seconds of the stated rate, so the limit is 1,440,000
                // samples at 48000 Hz and 360,000 at 12000 Hz.
                if (sampleCount <= 0 || sampleCount > sampleRate * MAX_CLIP_SECONDS)
                    return false;
                // PCM must carry exactly 2 bytes per sample; for example, 12000 samples need 24000
                // bytes. Opus may carry from 1 byte up to 2 bytes per sample plus 4096, so 960
                // samples allow at most 6016 bytes. Either way the allocation below is bounded by
                // the claimed duration.
                if (codec == VoiceCodec.Opus ? dataLength <= 0 || dataLength > sampleCount * 2 + 4096 : dataLength != sampleCount * 2)
                    return false;
                // Checks that the payload bytes are actually present before the array is
                // allocated.
                if (!reader.TryBeginRead(dataLength))
                    return false;

                var data = new byte[dataLength];
                reader.ReadBytesSafe(ref data, dataLength);
                clip = new EncodedVoiceClip(codec, sampleRate, sampleCount, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Creates a new mono AudioClip; the caller owns and destroys it.</summary>
        public static bool TryDecodeToAudioClip(in EncodedVoiceClip clip, string name, out AudioClip? audioClip)
        {
            audioClip = null;
            if (clip.Data == null || clip.SampleCount <= 0 || clip.SampleRate <= 0)
                return false;

            try
            {
                // Every non-Opus codec, legacy or not, is decoded as 16-bit PCM.
                float[]? samples = clip.Codec == VoiceCodec.Opus ? DecodeOpus(clip) : DecodePcm16(clip);
                if (samples == null)
                    return false;

                // The clip is created at the payload's own rate without resampling, so a legacy
                // clip plays back at 12000 Hz.
                audioClip = AudioClip.Create(name, samples.Length, 1, clip.SampleRate, false);
                audioClip.SetData(samples, 0);
                return true;
            }
            catch (Exception e)
            {
                SkinwalkerLogger.LogWarning("Voice clip decoding failed: " + e.Message);
                audioClip = null;
                return false;
            }
        }

        private static bool TryEncodePcm(AudioClip clip, int sampleRate, VoiceCodec codec, out EncodedVoiceClip encoded)
        {
            encoded = default;
            float[]? samples = ReadMono(clip, sampleRate);
            if (samples == null)
                return false;

            var data = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Samples are clamped and then scaled by 32767. For example, 0.5 gives
                // Math.Round(16383.5), which is 16384, and -1 gives -32767, so -32768 is never
                // produced.
                short value = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
                data[i * 2] = (byte)(value & 0xFF);
                data[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
            }

            encoded = new EncodedVoiceClip(codec, sampleRate, samples.Length, data);
            return true;
        }

        private static float[]? DecodePcm16(in EncodedVoiceClip clip)
        {
            // Repeats the length check from TryReadFrom for clips built in memory rather than read
            // from the network.
            if (clip.Data.Length != clip.SampleCount * 2)
                return null;

            var samples = new float[clip.SampleCount];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)(clip.Data[i * 2] | (clip.Data[i * 2 + 1] << 8)) / (float)short.MaxValue;
            return samples;
        }

        private static float[]? DecodeOpus(in EncodedVoiceClip clip)
        {
            // A fresh decoder is used per clip, and packets must be decoded in their written order
            // because the decoder carries state from one frame to the next.
            IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(OPUS_SAMPLE_RATE, 1);
            var samples = new float[clip.SampleCount];
            var frame = new float[OPUS_FRAME_SAMPLES];
            int written = 0;
            int position = 0;
            byte[] data = clip.Data;
            // The loop stops once SampleCount samples are filled, and any packets left after that
            // are ignored.
            while (written < samples.Length)
            {
                if (position + 2 > data.Length)
                    return null;
                int length = data[position] | (data[position + 1] << 8);
                position += 2;
                // A zero length, or a packet running past the end of Data, rejects the whole clip.
                if (length <= 0 || position + length > data.Length)
                    return null;

                int decoded = decoder.Decode(data.AsSpan(position, length), frame, OPUS_FRAME_SAMPLES, false);
                position += length;
                if (decoded <= 0)
                    return null;
                // Trims the padded final frame. With 1000 samples, the second frame decodes 960
                // samples but only 40 are copied.
                int count = Math.Min(decoded, samples.Length - written);
                Array.Copy(frame, 0, samples, written, count);
                written += count;
            }
            return samples;
        }

        /// <summary>
        /// Reads the clip, averages its channels and resamples linearly to the target rate.
        /// Returns null for a missing or empty clip.
        /// </summary>
        private static float[]? ReadMono(AudioClip clip, int targetRate)
        {
            if (clip == null || clip.samples <= 0 || clip.channels <= 0 || clip.frequency <= 0)
                return null;

            int channels = clip.channels;
            // clip.samples counts samples per channel, so the interleaved buffer is that count
            // times the number of channels.
            var interleaved = new float[clip.samples * channels];
            if (!clip.GetData(interleaved, 0))
                return null;

            var mono = new float[clip.samples];
            for (int i = 0; i < mono.Length; i++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                    sum += interleaved[i * channels + c];
                // Channels are averaged; for example, a stereo pair of 0.4 and 0.2 becomes 0.3.
                mono[i] = sum / channels;
            }

            if (clip.frequency == targetRate)
                return mono;

            // The long multiplication keeps the product from overflowing int. For example, 44100
            // samples at 44100 Hz resampled to 12000 Hz gives 12000 samples, and the result is
            // never below 1.
            int outLength = Math.Max(1, (int)((long)mono.Length * targetRate / clip.frequency));
            var resampled = new float[outLength];
            // Each output sample reads the source at position i × step, interpolating linearly.
            // From 44100 Hz to 12000 Hz the step is 3.675, so output 2 reads position 7.35:
            // mono[7] plus 0.35 of the difference to mono[8].
            double step = (double)clip.frequency / targetRate;
            for (int i = 0; i < outLength; i++)
            {
                double source = i * step;
                int index = (int)source;
                float fraction = (float)(source - index);
                // Clamping both indices to the last sample keeps positions near the end of the
                // clip from reading past it.
                float a = mono[Math.Min(index, mono.Length - 1)];
                float b = mono[Math.Min(index + 1, mono.Length - 1)];
                resampled[i] = a + (b - a) * fraction;
            }
            return resampled;
        }
    }
}
