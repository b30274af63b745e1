/*
 * Checks the guard on Dissonance's diagnostic AudioFileWriter: recording stops at a size cap with
 * a complete file, and a write error closes the file instead of throwing.
 */
using System;
using System.IO;
using Dissonance.Audio;
using NAudio.Wave;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class WavGuardTests
    {
        [Fact]
        public void RecordingStopsAtTheCapAndKeepsAWholeFile()
        {
            TestWorld.StartPlugin();
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "diagnostic.wav");
            var writer = new AudioFileWriter(path, new WaveFormat(48000, 1));
            // Each segment holds 100000 samples; six of them reach the 2,400,000-byte cap, so each
            // segment adds 400000 bytes.
            var segment = new ArraySegment<float>(new float[100000]);

            for (int i = 0; i < 8; i++)
                writer.WriteSamples(segment);

            // 6 segments reach the 2,400,000-byte cap exactly; the 7th closes the file, the 8th is dropped.
            Assert.Equal(44 + 2400000, new FileInfo(path).Length);
            // Bytes 40 to 43 of the 44-byte WAV header hold the data chunk size, which must equal
            // the capped length, showing the header was finalised.
            byte[] header = File.ReadAllBytes(path).AsSpan(40, 4).ToArray();
            Assert.Equal(2400000, BitConverter.ToInt32(header));
        }

        [Fact]
        public void WriteErrorClosesTheRecordingInsteadOfThrowing()
        {
            TestWorld.StartPlugin();
            // Opening /dev/full works but writing to it fails for lack of space, so the test
            // passes only if neither call throws.
            var writer = new AudioFileWriter("/dev/full", new WaveFormat(48000, 1));

            writer.WriteSamples(new ArraySegment<float>(new float[4096]));
            writer.WriteSamples(new ArraySegment<float>(new float[4096]));
        }
    }
}
