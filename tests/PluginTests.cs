/*
 * Runs the plug-in through its lifecycle using TestWorld. Each test starts it on a fresh config
 * folder and then checks one area: the config file it writes and reads back, the Harmony patch
 * groups it installs and removes, the voice-chat log levels it sets, or the managers it creates or
 * keeps across scene loads. FramePump.Step advances one frame so that start-up and destruction
 * take effect before the assertions run. The tests share static singletons and Harmony state, so
 * each one depends on StartPlugin clearing the world first.
 */
using System.IO;
using BepInEx;
using Dissonance;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// These are the three Harmony ids the lifecycle test checks: each must be patched while
        /// the plug-in lives and unpatched once it is destroyed.
        /// </summary>
        private static readonly string[] PatchIds =
        {
            "RENRADEX.SkinwalkersCompat.MaskedCosmeticMimicry", "RENRADEX.SkinwalkersCompat.MemoryVoiceCapture",
            "RENRADEX.SkinwalkersCompat.DiagnosticWavGuard"
        };

        [Fact]
        public void StartWritesEverySettingAndReadsBackChangedValues()
        {
            // The config text overrides one value in each of three sections, so every other key
            // must still appear in the file with its default.
            TestWorld.StartPlugin("[Voice Settings]\nVoiceLineFrequency = 3\n[Monster Voices]\nJesterAI = false\n[Masked]\nMaskedVoiceHeadScaleMax = 1.5\n");

            string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, TestWorld.ConfigFileName));
            // Each key is searched with a leading newline and a trailing " = ", so
            // MaskedVoiceHeadScale cannot be satisfied by the MaskedVoiceHeadScaleMax line.
            foreach (string key in new[] { "VoiceLineFrequency", "SyncWithHost", "SyncVoicePlayback", "UseOpusSyncCodec", "SyncOpusBitrate",
                         "SyncAudioSampleRate", "InsideModdedEnemies", "OutsideModdedEnemies", "DayTimeModdedEnemies", "NightTimeModdedEnemies",
                         "UnspecifiedModdedEnemies", "ModdedEnemiesWhitelist", "ModdedEnemiesBlacklist", "EnableRealisticMasked",
                         "MaskedMimicMatchSuit", "MaskedMimicPlayerCosmetics", "MaskedVoiceHeadScale", "MaskedVoiceHeadScaleMax",
                         "MaskedVoiceHeadScaleStrength", "ShowMaskedPlayerNames", "DressGirlAI", "MaskedPlayerEnemy", "SpringManAI" })
                Assert.Contains("\n" + key + " = ", file);

            Assert.Equal(3f, SkinwalkerConfig.VoiceLineFrequency.Value);
            Assert.Equal(1.5f, SkinwalkerConfig.MaskedVoiceHeadScaleMax.Value);
            // JesterAI is set to false in the seeded file, while BlobAI is absent from it and
            // keeps its enabled default.
            Assert.False(SkinwalkerConfig.EnemyEntries[typeof(JesterAI)].configEntry.Value);
            Assert.Equal(typeof(JesterAI), SkinwalkerConfig.EnemyEntries[typeof(JesterAI)].EnemyType);
            Assert.True(SkinwalkerConfig.EnemyEntries[typeof(BlobAI)].configEntry.Value);
        }

        [Fact]
        public void SecondInstanceDestroysItselfAndDestroyUninstallsPatches()
        {
            var first = TestWorld.StartPlugin();
            // A second plug-in component on another object must remove itself within one frame,
            // leaving the first as Instance.
            var second = new GameObject("Duplicate").AddComponent<SkinwalkersCompatPlugin>();
            FramePump.Step();

            // Unity's overloaded == reports a destroyed component as null, so this checks
            // destruction and not a null reference.
            Assert.True(second == null);
            Assert.Same(first, SkinwalkersCompatPlugin.Instance);
            foreach (string id in PatchIds)
                Assert.True(Harmony.HasAnyPatches(id), id);

            Object.Destroy(first);
            FramePump.Step();
            foreach (string id in PatchIds)
                Assert.False(Harmony.HasAnyPatches(id), id);
            // Loading the game scene after the plug-in is gone must not create a network manager.
            SceneManager.LoadScene("SampleSceneRelay");
            Assert.Null(SkinwalkerNetworkManager.Instance);
        }

        [Fact]
        public void ZeroFrequencySkipsTheVoicePartButKeepsMaskedMimicry()
        {
            // A frequency of 0 turns voice lines off, so the persistent object, the network
            // manager and the memory-capture patch are never set up, while the cosmetic mimicry
            // patch still is.
            TestWorld.StartPlugin("[Voice Settings]\nVoiceLineFrequency = 0\n");
            TestWorld.LoadGameScene();

            Assert.Null(SkinwalkerModPersistent.Instance);
            Assert.Null(SkinwalkerNetworkManager.Instance);
            Assert.False(Harmony.HasAnyPatches("RENRADEX.SkinwalkersCompat.MemoryVoiceCapture"));
            Assert.True(Harmony.HasAnyPatches("RENRADEX.SkinwalkersCompat.MaskedCosmeticMimicry"));
        }

        [Fact]
        public void StartLeavesVoiceChatLoggingErrorsOnlyExceptTheFirstCategory()
        {
            // Core is raised to Info beforehand so the test can see that start-up leaves this
            // category alone while setting Network and Playback to Error.
            Logs.SetLogLevel(LogCategory.Core, LogLevel.Info);
            TestWorld.StartPlugin();

            Assert.Equal(LogLevel.Info, Logs.GetLogLevel(LogCategory.Core));
            Assert.Equal(LogLevel.Error, Logs.GetLogLevel(LogCategory.Network));
            Assert.Equal(LogLevel.Error, Logs.GetLogLevel(LogCategory.Playback));
        }

        [Theory]
        [InlineData("Giant, Kidnapper Fox", new[] { "giant", "KIDNAPPER FOX" })]
        [InlineData(" ,, Lizard ,\t, ", new[] { "lizard" })]
        [InlineData("", new string[0])]
        [InlineData("   ", new string[0])]
        public void EnemyNameListIsTrimmedCaseInsensitiveAndSkipsBlanks(string text, string[] expected)
        {
            var names = SkinwalkerConfig.ParseEnemyNameList(text);
            Assert.Equal(expected.Length, names.Count);
            foreach (string name in expected)
                Assert.Contains(name, names);
        }

        [Fact]
        public void GameSceneMakesOneLastingManagerAndMainMenuClearsTheCache()
        {
            TestWorld.StartPlugin();
            TestWorld.LoadGameScene();
            var manager = SkinwalkerNetworkManager.Instance;
            Assert.NotNull(manager);
            // A one-second 16 kHz clip is put in the persistent cache so the test can see when the
            // cache destroys it.
            AudioClip clip = TestWorld.ToneClip(16000, 1f);
            SkinwalkerModPersistent.Instance!.AddSyncedRecordedClip(clip);

            // Reloading the game scene must reuse the existing manager instead of adding a second
            // one, and it must keep cached clips alive.
            TestWorld.LoadGameScene();
            FramePump.Step();
            Assert.Same(manager, SkinwalkerNetworkManager.Instance);
            Assert.Single(Object.FindObjectsOfType<SkinwalkerNetworkManager>());
            Assert.False(clip == null);

            // Going to the main menu keeps the manager but destroys the cached clip, which Unity's
            // == then reports as null.
            SceneManager.LoadScene("MainMenu");
            FramePump.Step();
            Assert.Same(manager, SkinwalkerNetworkManager.Instance);
            Assert.True(clip == null);
        }
    }
}
