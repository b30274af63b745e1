/*
 * Stand-in for the Dissonance voice chat library, not the library itself: per-category log
 * levels, the diagnostic AudioFileWriter (writes a real 32-bit float WAV file), and a
 * DissonanceComms whose microphone is fed by FeedMicrophone and handed to the subscribed
 * IMicrophoneSubscribers in 20 ms frames, as the capture pipeline does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace NAudio.Wave
{
    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int Channels { get; }
    }
}

namespace Dissonance
{
    public enum LogCategory { Core, Recording, Network, Playback }
    public enum LogLevel { Trace, Debug, Info, Warn, Error }

    public static class Logs
    {
        private static readonly Dictionary<LogCategory, LogLevel> Levels = new Dictionary<LogCategory, LogLevel>();

        public static void SetLogLevel(LogCategory category, LogLevel level) => Levels[category] = level;
        public static LogLevel GetLogLevel(LogCategory category) => Levels.TryGetValue(category, out LogLevel level) ? level : LogLevel.Info;
    }

    public class DissonanceComms : MonoBehaviour
    {
        private const int FRAME_MS = 20;
        private readonly List<IMicrophoneSubscriber> subscribers = new List<IMicrophoneSubscriber>();

        public string? LocalPlayerName { get; set; }

        /// <summary>Names the local player with a fresh id when the game has not named it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (string.IsNullOrEmpty(LocalPlayerName))
                LocalPlayerName = Guid.NewGuid().ToString();
        }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Add(listener);
        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Remove(listener);

        /// <summary>The microphone: mono samples at the given rate, delivered in 20 ms frames.</summary>
        public void FeedMicrophone(float[] samples, int sampleRate)
        {
            int frame = sampleRate * FRAME_MS / 1000;
            var format = new WaveFormat(sampleRate, 1);
            for (int offset = 0; offset < samples.Length; offset += frame)
            {
                var segment = new ArraySegment<float>(samples, offset, Math.Min(frame, samples.Length - offset));
                foreach (IMicrophoneSubscriber subscriber in subscribers.ToArray())
                    subscriber.ReceiveMicrophoneData(segment, format);
            }
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace Dissonance.Audio
{
    /// <summary>Writes float samples to a WAV file; the header's sizes are filled in on Dispose.</summary>
    public class AudioFileWriter : IDisposable
    {
        private readonly BinaryWriter writer;
        private int dataBytes;
        private bool disposed;

        public AudioFileWriter(string filename, WaveFormat format)
        {
            writer = new BinaryWriter(File.Create(filename));
            writer.Write("RIFF"u8);
            writer.Write(0);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)3);
            writer.Write((short)format.Channels);
            writer.Write(format.SampleRate);
            writer.Write(format.SampleRate * format.Channels * 4);
            writer.Write((short)(format.Channels * 4));
            writer.Write((short)32);
            writer.Write("data"u8);
            writer.Write(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteSamples(ArraySegment<float> samples)
        {
            foreach (float sample in samples)
                writer.Write(sample);
            dataBytes += samples.Count * 4;
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write(36 + dataBytes);
            writer.Seek(40, SeekOrigin.Begin);
            writer.Write(dataBytes);
            writer.Dispose();
        }
    }
}
