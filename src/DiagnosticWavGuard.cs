/*
 * Caps and hardens the voice chat library's diagnostic audio file writer by patching its
 * WriteSamples(ArraySegment<float>) with a prefix and a finalizer. The prefix keeps a running byte
 * estimate per writer. Once that estimate passes the cap, the prefix disposes the writer and skips
 * all later writes to it. The finalizer turns I/O exceptions from a write into a closed writer
 * plus a rate-limited warning, and passes other exceptions on. Install does nothing while patches
 * are active, and Uninstall clears them so Install can run again.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;

namespace SkinwalkersCompat;

internal static class DiagnosticWavGuard
{
    /// <summary>
    /// 2,400,000 bytes is 600,000 float samples at 4 bytes each, logged as 2400 KB.
    /// </summary>
    private const long MAX_DIAGNOSTIC_WAV_BYTES = 2400 * 1000;
    private const long ERROR_LOG_COOLDOWN_TICKS = TimeSpan.TicksPerSecond * 30;
    /// <summary>
    /// The weak table keys state on the writer object without keeping it alive, so entries
    /// disappear when the writer is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<object, WriterState> States = new();
    private static Harmony? harmony;
    private static long lastErrorLogTicks;

    public static void Install()
    {
        if (harmony != null)
        {
            return;
        }

        try
        {
            Type? writerType = AccessTools.TypeByName("Dissonance.Audio.AudioFileWriter");
            if (writerType == null)
            {
                SkinwalkerLogger.LogWarning("DiagnosticWavGuard skipped: Dissonance.Audio.AudioFileWriter not found.");
                return;
            }

            var writeSegment = AccessTools.Method(writerType, "WriteSamples", new[] { typeof(ArraySegment<float>) });
            if (writeSegment == null)
            {
                SkinwalkerLogger.LogWarning("DiagnosticWavGuard skipped: AudioFileWriter.WriteSamples not found.");
                return;
            }

            harmony = new Harmony("RENRADEX.SkinwalkersCompat.DiagnosticWavGuard");
            harmony.Patch(
                writeSegment,
                prefix: new HarmonyMethod(typeof(DiagnosticWavGuard), nameof(WriteSamplesPrefix)),
                finalizer: new HarmonyMethod(typeof(DiagnosticWavGuard), nameof(WriteSamplesFinalizer)));
            SkinwalkerLogger.Log($"Installed DiagnosticWavGuard (cap={MAX_DIAGNOSTIC_WAV_BYTES / 1000} KB per session).");
        }
        catch (Exception ex)
        {
            SkinwalkerLogger.LogWarning("Failed to install DiagnosticWavGuard: " + ex.Message);
        }
    }

    public static void Uninstall()
    {
        if (harmony == null)
        {
            return;
        }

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

    /// <summary>
    /// Returning false skips the original write. Example: with 2,399,000 bytes counted, a
    /// 512-sample segment adds 2,048 bytes to reach 2,401,048. That is over the cap, so the writer
    /// is closed and the segment is dropped.
    /// </summary>
    private static bool WriteSamplesPrefix(object? __instance, ArraySegment<float> samples)
    {
        if (__instance == null)
        {
            return true;
        }

        WriterState state = States.GetOrCreateValue(__instance);
        if (Volatile.Read(ref state.Closed) != 0)
        {
            return false;
        }

        long estimatedBytes = (long)Math.Max(0, samples.Count) * sizeof(float);
        if (Interlocked.Add(ref state.BytesWritten, estimatedBytes) <= MAX_DIAGNOSTIC_WAV_BYTES)
        {
            return true;
        }

        CloseWriterSafely(__instance, state);
        return false;
    }

    private static Exception? WriteSamplesFinalizer(object? __instance, Exception? __exception)
    {
        if (__exception is IOException ioException)
        {
            if (__instance != null)
            {
                CloseWriterSafely(__instance, States.GetOrCreateValue(__instance));
            }

            long now = DateTime.UtcNow.Ticks;
            long lastLog = Volatile.Read(ref lastErrorLogTicks);
            // CompareExchange lets only one thread claim each 30-second log slot, even under
            // concurrent failures.
            if (now - lastLog >= ERROR_LOG_COOLDOWN_TICKS &&
                Interlocked.CompareExchange(ref lastErrorLogTicks, now, lastLog) == lastLog)
            {
                SkinwalkerLogger.LogWarning($"Dissonance diagnostic WAV write I/O error suppressed ({ioException.Message}); closed active recording handle safely.");
            }

            return null;
        }

        return __exception;
    }

    private static void CloseWriterSafely(object writer, WriterState state)
    {
        // Exchange makes Dispose run at most once per writer, even if the prefix and the finalizer
        // both close it.
        if (Interlocked.Exchange(ref state.Closed, 1) != 0)
        {
            return;
        }

        try
        {
            (writer as IDisposable)?.Dispose();
        }
        catch
        {
        }
    }

    private sealed class WriterState
    {
        public long BytesWritten;
        public int Closed;
    }
}
