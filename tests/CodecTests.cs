/*
 * Checks the voice codec by turning test tones into clips in three forms ("legacy", "hq" and
 * Opus), writing each through a Netcode FastBufferWriter, reading it back and decoding it. A
 * decoded clip must have the expected wire rate, be mono, keep its duration and keep its RMS
 * loudness. The lossless-enough rows also match it sample by sample. Other tests build headers by
 * hand, or truncate real messages, and check that TryReadFrom refuses them. A final test gives
 * Opus data too little or corrupted frame data and checks that decoding fails.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class CodecTests
    {
        /// <summary>
        /// Root mean square, summed in double so long clips don't lose precision; an empty array
        /// gives 0/0, so the result is NaN.
        /// </summary>
        private static float Rms(float[] samples)
        {
            double sum = 0;
            foreach (float s in samples)
                sum += s * s;
            return (float)Math.Sqrt(sum / samples.Length);
        }

        /// <summary>
        /// GetData fills interleaved frames, so the buffer needs one slot per sample per channel.
        /// </summary>
        private static float[] Samples(AudioClip clip)
        {
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return data;
        }

        /// <summary>
        /// Any name other than "legacy" or "hq" takes the Opus path; "hq" asks for a 24000 Hz wire
        /// rate, matching the wireRate column of its rows.
        /// </summary>
        private static bool Encode(string codec, AudioClip clip, out EncodedVoiceClip encoded) => codec switch
        {
            "legacy" => VoiceAudioCodec.TryEncodeClipLegacy(clip, out encoded),
            "hq" => VoiceAudioCodec.TryEncodeClipHighQuality(clip, 24000, out encoded),
            _ => VoiceAudioCodec.TryEncodeClipOpus(clip, 48000, out encoded),
        };

        /// <summary>
        /// The writer starts at 64 bytes and may grow to 1 MiB (1 &lt;&lt; 20); cut trims that many
        /// trailing bytes from the reader's view, so cut 1 on a 500-byte message leaves 499
        /// readable bytes.
        /// </summary>
        private static FastBufferReader Written(in EncodedVoiceClip encoded, int cut = 0)
        {
            var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
            VoiceAudioCodec.WriteTo(ref writer, in encoded);
            byte[] bytes = writer.ToArray();
            return new FastBufferReader(bytes, Allocator.Temp, bytes.Length - cut);
        }

        /// <summary>Each form crosses a Netcode buffer and comes back as a mono clip of the same duration and loudness.</summary>
        [Theory]
        [InlineData("legacy", 12000, 1, 12000, 0.001f)]
        [InlineData("legacy", 44100, 2, 12000, 0.01f)]
        [InlineData("hq", 24000, 1, 24000, 0.001f)]
        [InlineData("hq", 44100, 2, 24000, 0.01f)]
        [InlineData("opus", 16000, 1, 48000, -1f)]
        public void RoundTripKeepsTheVoice(string codec, int sourceRate, int channels, int wireRate, float sampleTolerance)
        {
            // A 1.5 s tone; stereo rows check that decoding still yields one channel.
            AudioClip source = TestWorld.ToneClip(sourceRate, 1.5f, channels);
            Assert.True(Encode(codec, source, out EncodedVoiceClip encoded));
            var reader = Written(encoded);

            Assert.True(VoiceAudioCodec.TryReadFrom(ref reader, out EncodedVoiceClip received));
            Assert.True(VoiceAudioCodec.TryDecodeToAudioClip(in received, "voice", out AudioClip? decoded));

            Assert.Equal(wireRate, decoded!.frequency);
            Assert.Equal(1, decoded.channels);
            Assert.Equal(1.5f, decoded.length, 2);
            float[] samples = Samples(decoded);
            // The accepted loudness band is 0.1696 to 0.2544, that is 0.212 plus or minus 20%.
            Assert.InRange(Rms(samples), 0.8f * 0.212f, 1.2f * 0.212f);
            // The Opus row passes -1, so for it only rate, channels, duration and loudness are
            // checked.
            if (sampleTolerance > 0f)
            {
                float[] expected = TestWorld.Tone(wireRate, 1.5f);
                // The last two samples are left out of the per-sample comparison.
                for (int i = 0; i < expected.Length - 2; i++)
                    Assert.True(Math.Abs(expected[i] - samples[i]) < sampleTolerance, $"sample {i}");
            }
        }

        [Fact]
        public void EmptyClipOrUnusableRateIsNotEncoded()
        {
            // A null clip gives false rather than throwing.
            Assert.False(VoiceAudioCodec.TryEncodeClipLegacy(null!, out _));
            // A 4000 Hz target rate is refused by the high-quality encoder.
            Assert.False(VoiceAudioCodec.TryEncodeClipHighQuality(TestWorld.ToneClip(16000, 1f), 4000, out _));
        }

        [Theory]
        [InlineData(9, 16000, 100, 200)]       // unknown codec
        [InlineData(2, 4000, 100, 200)]        // rate too low
        [InlineData(2, 96000, 100, 200)]       // rate too high
        [InlineData(3, 16000, 960, 50)]        // Opus at another rate than 48 kHz
        [InlineData(2, 16000, 0, 0)]           // no samples
        [InlineData(2, 16000, 16000 * 31, 16000 * 62)] // longer than the longest clip
        [InlineData(2, 16000, 100, 199)]       // PCM length not two bytes a sample
        [InlineData(3, 48000, 960, 0)]         // Opus without data
        [InlineData(2, 16000, 100, int.MaxValue)] // more data than the message holds
        public void MalformedHeaderIsRefused(byte codec, int rate, int count, int dataLength)
        {
            // The header is written field by field in wire order: codec byte, rate, sample count,
            // data length, then 200 payload bytes. With these bytes, the 100-sample, 200-byte PCM
            // row would be fully backed, so each row fails only for the reason in its comment.
            using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
            writer.WriteValueSafe(codec);
            writer.WriteValueSafe(rate);
            writer.WriteValueSafe(count);
            writer.WriteValueSafe(dataLength);
            writer.WriteBytesSafe(new byte[200]);
            var reader = new FastBufferReader(writer.ToArray(), Allocator.Temp);

            Assert.False(VoiceAudioCodec.TryReadFrom(ref reader, out _));
        }

        [Theory]
        [InlineData("legacy", 1)]
        [InlineData("opus", 1)]
        [InlineData("opus", 1000)]
        public void CutMessageIsRefused(string codec, int cut)
        {
            // Half a second at 16000 Hz; cutting even one byte from the end must make the read
            // fail.
            Assert.True(Encode(codec, TestWorld.ToneClip(16000, 0.5f), out EncodedVoiceClip encoded));
            var reader = Written(encoded, cut);
            Assert.False(VoiceAudioCodec.TryReadFrom(ref reader, out _));
        }

        [Fact]
        public void OpusFramesThatEndEarlyAreNotDecoded()
        {
            Assert.True(VoiceAudioCodec.TryEncodeClipOpus(TestWorld.ToneClip(48000, 0.5f), 32000, out EncodedVoiceClip encoded));
            // Claims twice the samples over the same bytes, so the frames run out before the count
            // is reached.
            var tooLong = new EncodedVoiceClip(VoiceCodec.Opus, 48000, encoded.SampleCount * 2, encoded.Data);
            // Cloned so the valid encoded data stays untouched; only the first two bytes of the
            // copy are overwritten.
            var badLength = (byte[])encoded.Data.Clone();
            badLength[0] = 0xFF;
            badLength[1] = 0x7F;

            Assert.False(VoiceAudioCodec.TryDecodeToAudioClip(in tooLong, "voice", out _));
            Assert.False(VoiceAudioCodec.TryDecodeToAudioClip(new EncodedVoiceClip(VoiceCodec.Opus, 48000, encoded.SampleCount, badLength), "voice", out _));
        }
    }
}
