/*
 * One BepInEx log source shared by every part of the add-on. Messages logged before Initialize
 * has run are dropped.
 */
using BepInEx.Logging;

namespace SkinwalkersCompat
{
    internal static class SkinwalkerLogger
    {
        private static ManualLogSource? logSource;

        public static void Initialize(string sourceName)
        {
            if (logSource == null)
                logSource = Logger.CreateLogSource(sourceName);
        }

        public static void Log(string message) => logSource?.LogInfo(message);

        public static void LogWarning(string message) => logSource?.LogWarning(message);
    }
}
