/*
 * Captures the local player's voice in memory, without writing files. A Harmony postfix on the
 * voice chat comms object's Start subscribes a microphone listener. The listener finds speech by
 * loudness (RMS), trims the silence around it, and queues each utterance of usable length as one
 * CapturedVoicePcm with the local player's name. The microphone feed may arrive on another thread, so utterances are handed
 * over through a concurrent queue that the persistent component drains each frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dissonance;
using Dissonance.Audio.Capture;
using HarmonyLib;
using NAudio.Wave;

namespace SkinwalkersCompat
{
    internal static class MemoryVoiceCapture
    {
        private const float SPEECH_RMS_THRESHOLD = 0.02f;
        /// <summary>Silence allowed inside one utterance before it ends.</summary>
        private const float SILENCE_HANGOVER_SECONDS = 0.4f;
        private const float MIN_UTTERANCE_SECONDS = 0.3f;
        private const float MAX_UTTERANCE_SECONDS = 10f;
        /// <summary>Utterances not yet taken by the persistent component; the oldest go first.</summary>
        private const int MAX_QUEUED_CAPTURES = 8;

        private static readonly ConcurrentQueue<CapturedVoicePcm> Captured = new ConcurrentQueue<CapturedVoicePcm>();
        private static Harmony? harmony;
        private static DissonanceComms? subscribedComms;
        private static MicrophoneListener? listener;

        public static void Install()
        {
            if (harmony != null)
                return;

            try
            {
                var start = AccessTools.Method(typeof(DissonanceComms), "Start");
                if (start == null)
                {
                    SkinwalkerLogger.LogWarning("MemoryVoiceCapture skipped: DissonanceComms.Start not found.");
                    return;
                }

                harmony = new Harmony("RENRADEX.SkinwalkersCompat.MemoryVoiceCapture");
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(MemoryVoiceCapture), nameof(CommsStartPostfix)));
                SkinwalkerLogger.Log("Installed MemoryVoiceCapture.");
            }
            catch (Exception ex)
            {
                SkinwalkerLogger.LogWarning("Failed to install MemoryVoiceCapture: " + ex.Message);
            }
        }

        public static void Uninstall()
        {
            if (subscribedComms != null && listener != null)
                subscribedComms.UnsubscribeFromRecordedAudio(listener);
            subscribedComms = null;
            listener = null;
            while (Captured.TryDequeue(out _))
            {
            }

            if (harmony == null)
                return;

            try
            {
                harmony.UnpatchSelf();
            }
            catch
            {
            }
            finally
            {
                harmony = null;
            }
        }

        public static bool TryDequeue(out CapturedVoicePcm capture) => Captured.TryDequeue(out capture);

        private static void CommsStartPostfix(DissonanceComms __instance)
        {
            if (subscribedComms != null && listener != null)
                subscribedComms.UnsubscribeFromRecordedAudio(listener);

            listener = new MicrophoneListener();
            subscribedComms = __instance;
            __instance.SubscribeToRecordedAudio(listener);
        }

        private static void Enqueue(CapturedVoicePcm capture)
        {
            Captured.Enqueue(capture);
            while (Captured.Count > MAX_QUEUED_CAPTURES && Captured.TryDequeue(out _))
            {
            }
        }

        private sealed class MicrophoneListener : IMicrophoneSubscriber
        {
            private readonly List<float> utterance = new List<float>();
            private readonly object sync = new object();
            private int generation;
            private int sampleRate;
            private int voicedSamples;
            private int silentSamples;

            public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
            {
                if (buffer.Count == 0 || format.SampleRate <= 0)
                    return;

                lock (sync)
                {
                    // A format change starts a new utterance, since samples of two rates cannot be joined.
                    if (format.SampleRate != sampleRate)
                    {
                        Clear();
                        sampleRate = format.SampleRate;
                    }

                    bool speech = Rms(buffer) >= SPEECH_RMS_THRESHOLD;
                    if (!speech && voicedSamples == 0)
                        return;

                    utterance.AddRange(buffer);
                    if (speech)
                    {
                        voicedSamples += buffer.Count + silentSamples;
                        silentSamples = 0;
                    }
                    else
                    {
                        silentSamples += buffer.Count;
                    }

                    if (silentSamples >= sampleRate * SILENCE_HANGOVER_SECONDS || voicedSamples >= sampleRate * MAX_UTTERANCE_SECONDS)
                        Finish();
                }
            }

            public void Reset()
            {
                lock (sync)
                {
                    Clear();
                    generation++;
                }
            }

            /// <summary>Keeps the samples up to the last loud frame, dropping the trailing silence.</summary>
            private void Finish()
            {
                if (voicedSamples >= sampleRate * MIN_UTTERANCE_SECONDS)
                {
                    var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    string speaker = localPlayer != null ? localPlayer.playerUsername : "";
                    Enqueue(new CapturedVoicePcm(utterance.GetRange(0, voicedSamples).ToArray(), sampleRate, generation, speaker));
                }
                Clear();
            }

            private void Clear()
            {
                utterance.Clear();
                voicedSamples = 0;
                silentSamples = 0;
            }

            private static float Rms(ArraySegment<float> buffer)
            {
                double sum = 0;
                foreach (float sample in buffer)
                    sum += sample * sample;
                return (float)Math.Sqrt(sum / buffer.Count);
            }
        }
    }
}
